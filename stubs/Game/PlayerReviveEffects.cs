/*
 * Stand-in for a player's revive effects: the swirl of particles that plays on a revive.
 */
using UnityEngine;

public class PlayerReviveEffects : MonoBehaviour
{
    public ParticleSystem swirlParticle;
}
