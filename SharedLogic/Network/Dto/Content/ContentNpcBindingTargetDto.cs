/*
 * Binds content to one NPC in a scene, with an interaction distance and a metric name.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentNpcBindingTargetDto
{
    public int SceneId { get; set; }
    public int NpcId { get; set; }
    public double InteractionDistanceWorld { get; set; }
    public string? DistanceMetric { get; set; }
}
