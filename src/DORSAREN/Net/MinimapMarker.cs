/*
 * A plain settable data holder with no behaviour; Name starts empty rather than null.
 */
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Net;

/// <summary>经典小地图标记：NPC 或传送门出口，WorldPos 为世界像素坐标。</summary>
public sealed class MinimapMarker
{
    public MinimapMarkerType Type { get; set; }
    public Vector2 WorldPos { get; set; }
    public string Name { get; set; } = "";
    public MinimapNpcCategory Category { get; set; }
}
