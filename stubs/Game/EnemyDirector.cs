/*
 * Stand-in for the enemy director: the one instance and the level's list of enemy kinds.
 */
using System.Collections.Generic;
using UnityEngine;

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    List<EnemySetup> enemyList = new();

    void Awake() => instance = this;
}
