/*
 * Besides the scene and position it returns display and cost texts, an error message for failures
 * and an optional quest snapshot.
 */
namespace Lordemex.SharedLogic.Network.Dto.Quest;

/// <summary>天眼定位结果：官方坐标（格）+ 地图高（px）。</summary>
public class QuestTianyanLocateResponseDto
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int SceneId { get; set; }
    public int OfficialX { get; set; }
    public int OfficialY { get; set; }
    public int MapHeight { get; set; }
    public string? DisplayText { get; set; }
    public string? CostNote { get; set; }
    public QuestSyncDto? Sync { get; set; }
}
