/*
 * Platform state for one map, sent inside movement replies, where the lists start empty and View
 * is optional.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>地图移动平台状态：部件、骑乘者与渲染层。</summary>
public class MapPlatformStateDto
{
    public int MapId { get; set; }
    /// <summary>
    /// Phase and RemainingMs describe the current step, and RemainingMs is in milliseconds.
    /// </summary>
    public int Phase { get; set; }
    public double WorldX { get; set; }
    public double WorldY { get; set; }
    public double RemainingMs { get; set; }
    public List<MapPlatformPartDto> Parts { get; set; } = new();
    public List<MapPlatformRiderDto> Riders { get; set; } = new();
    public List<MapPlatformCellPatchDto> CellPatches { get; set; } = new();
    public MapPlatformRenderDto? View { get; set; }
}
