/*
 * The screen corner the lobby info box is pinned to. The config stores the member's name and the
 * settings menu shows it as a slider over the names, so the order here is the slider's order.
 */
namespace Landafen.OpenLobby;

internal enum InfoCorner
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}
