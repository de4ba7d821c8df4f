/*
 * Ties one batch to its RunId and BatchId, with optional RunEpoch, FlowId and BattleId. Items
 * defaults to an empty list, while ActorViews (keyed by string) and ModelBindings may be absent.
 */
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.SharedLogic.Network.Dto.Content;

/// <summary>内容演出批次：按序播放的表现项 + 本批的模型视图。</summary>
public class ContentPresentBatchDto
{
    public string RunId { get; set; } = "";
    public string? RunEpoch { get; set; }
    public string BatchId { get; set; } = "";
    public string? FlowId { get; set; }
    public string? BattleId { get; set; }
    public List<PresentItemDto> Items { get; set; } = new();
    public Dictionary<string, ModelEntityViewDto>? ActorViews { get; set; }
    public List<ModelBindingDto>? ModelBindings { get; set; }
}
