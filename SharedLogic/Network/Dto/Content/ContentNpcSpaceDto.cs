/*
 * Places an NPC by coordinate scene, command id and frame at an X, Y point.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

/// <summary>NPC 在内容空间中的落点、渲染优先级与透明度。</summary>
public class ContentNpcSpaceDto
{
    public int CoordinateSceneId { get; set; }
    public long CommandId { get; set; }
    public long Frame { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public int PriorityType { get; set; }
    public double Opacity { get; set; }
    /// <summary>
    /// Transparent is nullable, so unset stays distinct from false.
    /// </summary>
    public bool? Transparent { get; set; }
}
