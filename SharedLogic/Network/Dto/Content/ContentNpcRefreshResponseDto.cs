/*
 * Answers an NPC refresh request with an ok flag, error text and projection revision.
 */
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.SharedLogic.Network.Dto.Content;

/// <summary>场景 NPC 权威投影：视图、模型绑定与小地图传送点同批下发。</summary>
public class ContentNpcRefreshResponseDto
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public long ProjectionRevision { get; set; }
    /// <summary>
    /// The three lists start empty rather than null, so readers can iterate them when the sender
    /// omits them.
    /// </summary>
    public List<ModelBindingDto> ModelBindings { get; set; } = new();
    public List<ContentNpcStateDto> Views { get; set; } = new();
    public List<ContentSceneMinimapTransferDto> SceneMinimapTransfers { get; set; } = new();
}
