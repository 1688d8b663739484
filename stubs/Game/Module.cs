/*
 * Stand-in for the game's level piece (a room, hallway or passage): its kind and whether it is the
 * room the players start in.
 */
using UnityEngine;

public class Module : MonoBehaviour
{
    public enum Type { Normal, Passage, Hallway, Medium, Big }

    public Type type;
    bool StartRoom;
}
