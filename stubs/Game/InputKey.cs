/*
 * Stand-in for the game's input actions.
 */
public enum InputKey { Interact }
