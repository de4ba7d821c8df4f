/*
 * Describes one content NPC as it should be shown: scene, owner and NPC ids, projection revision,
 * visibility and interaction flags, name and title, model and animation, appearance, head effect,
 * quest marker and placement. Many members are nullable, so each part can be left out
 * independently.
 */
using Lordemex.SharedLogic.ContentProcess;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Quest;

namespace Lordemex.SharedLogic.Network.Dto.Content;

/// <summary>内容 NPC 的权威视图（投影或推送）。</summary>
public class ContentNpcStateDto
{
    public int SceneId { get; set; }
    public long InstanceOwnerId { get; set; }
    public int NpcId { get; set; }
    public string? SpawnId { get; set; }
    public long ProjectionRevision { get; set; }
    /// <summary>
    /// Visible, Interactable and MinimapTransfer are plain booleans, so an omitted flag reads as
    /// false.
    /// </summary>
    public bool Visible { get; set; }
    public bool Interactable { get; set; }
    public bool MinimapTransfer { get; set; }
    public string Name { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Model { get; set; }
    public string? Action { get; set; }
    /// <summary>
    /// Frame counts, frame rates, direction and heading are nullable, so null means not sent rather
    /// than zero.
    /// </summary>
    public int? ActionFrameCount { get; set; }
    public int? ActionFrameRate { get; set; }
    public int? Direction { get; set; }
    public int? Heading { get; set; }
    public int? EmojiFrameCount { get; set; }
    public int? EmojiFrameRate { get; set; }
    public ModelEntityViewDto? ModelView { get; set; }
    public List<ModelBindingDto>? ModelBindings { get; set; }
    public ContentCharacterAppearanceDto? RoleAppearance { get; set; }
    public ContentHeadEffect? HeadEffect { get; set; }
    public NpcQuestMarkerTier? QuestMarkerTier { get; set; }
    public ContentNpcSpaceDto? Space { get; set; }
}
