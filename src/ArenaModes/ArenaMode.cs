/*
 * The arena's rules. Off leaves the arena to the game, Random stands for one of the six others
 * picked anew for each arena, and Classic plays the game's own rules like Off does, but can be
 * picked. Both Mode settings and the lobby arena test choose from these.
 */
namespace Landafen.ArenaModes;

internal enum ArenaMode
{
    Off,
    Random,
    Sumo,
    HotPotato,
    ColorDrop,
    Shootout,
    BatterUp,
    Classic
}
