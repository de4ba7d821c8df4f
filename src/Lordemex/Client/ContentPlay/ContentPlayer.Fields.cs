/*
 * Declares the state that the content player's partial class shares across its files. Actor
 * playback, run tracking, queued present batches and receipt maps are per-instance, keyed mostly
 * by string ids. NPC binding, input, revision and minimap tables are static, so every instance
 * sees the same data. A fixed table of dialogue lines is also declared here. HideNoticeBanner
 * hides the two banner nodes when they still exist.
 */
using Godot;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Content;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Lordemex.Client.ContentPlay;

public partial class ContentPlayer : Node
{
    private readonly Dictionary<string, ActorPlayback> _actorPlayback = new();
    /// <summary>
    /// Each key maps to a pair of long values, Start and End.
    /// </summary>
    private readonly Dictionary<string, (long Start, long End)> _actorCommands = new();
    private string _actorScope = "";
    private readonly WorldViewPublishThrottle _worldViewThrottle = new(120, 24);

    string _currentRunId = "";
    string _currentRunEpoch = "";
    /// <summary>
    /// The comparer is ordinal, so keys that differ only in case stay separate.
    /// </summary>
    readonly Dictionary<string, string> _latestRunEpochByRunId = new(StringComparer.Ordinal);

    readonly Queue<ContentPresentBatchDto> _queue = new();
    readonly HashSet<string> _presenting = new();
    readonly HashSet<string> _abortedRunIds = new();
    readonly Dictionary<string, ContentPresentAckRequestDto> _presentReceipts = new();
    readonly HashSet<string> _prefetchedSeenFlows = new(StringComparer.Ordinal);
    readonly Dictionary<string, ContentNpcViewAckRequestDto> _npcViewReceipts = new();
    string _panelSession = "";
    string _panelRun = "";
    string _panelRunEpoch = "";
    private readonly HashSet<string> _travelPlaying = new();
    private readonly Dictionary<string, ContentTravelAckRequestDto> _travelReceipts = new();
    /// <summary>
    /// Speakers repeat, with slot 1 and slot 5 appearing more than once, so WorldSlot does not
    /// identify a single entry.
    /// </summary>
    private static readonly (int WorldSlot, string Caption, string ShowBubbleWord)[] OfficialOpening2025DlgNpcLines =
    [
        (1, "少侠", "可恶......"),
        (3, "阴曹地府弟子", "大家都没事吧？"),
        (1, "少侠", "还好，大家都没怎么受伤。只是没想到蚩尤竟然引入化外混沌之力。"),
        (4, "龙宫弟子", "哼，没想蚩尤宁愿冒着三界崩塌的风险，也要做出这么下作的手段。"),
        (2, "化生寺弟子", "我们要如何击败他呢？从刚才的交手看来，我们几乎毫无胜算。"),
        (5, "女儿村弟子", "如今看来只有那唯一一种办法了。"),
        (5, "女儿村弟子", "玄黄无极阵，将我们十二人的本源聚合为一。这样邪魔必定能够得到封印，只是......"),
        (1, "少侠", "容不得片刻的犹豫了！邪魔每存在一刻，便会不停地汲取这三界的灵气。我辈为匡扶三界，纵使粉身碎骨，又有何妨！"),
        (1, "少侠", "诸位，一起上吧！"),
    ];
    /// <summary>
    /// This field is static and not readonly, so it can be replaced as a whole, and any replacement
    /// is shared by all instances.
    /// </summary>
    static Dictionary<(int SceneId, int NpcId), ContentNpcBindingTargetDto> _npcBindings = new();
    private static readonly Dictionary<(int Map, int Slot), bool> NpcInputState = new();
    private static readonly Dictionary<(int Map, int Slot), long> NpcProjectionRevisions = new();
    private static readonly Dictionary<(int SceneId, int NpcId), (Vector2 Position, string Name)> NpcMinimapTransfers = new();
    /// <summary>
    /// Starts as an empty array rather than null, so it can be read before anything assigns it.
    /// </summary>
    static IReadOnlyList<ContentSceneMinimapTransferDto> _sceneMinimapTransfers = Array.Empty<ContentSceneMinimapTransferDto>();
    private void HideNoticeBanner()
    {
        // The null check covers a banner that was never created. IsInstanceValid covers a node
        // that was already freed, which Godot does not allow to be touched. Each node is checked
        // on its own, so a missing shell still lets the layer be hidden.
        if (_noticeBannerShell is not null && GodotObject.IsInstanceValid(_noticeBannerShell))
        {
            _noticeBannerShell.Visible = false;
        }
        if (_noticeBannerLayer is not null && GodotObject.IsInstanceValid(_noticeBannerLayer))
        {
            _noticeBannerLayer.Visible = false;
        }
    }
    /// <summary>
    /// OrdinalIgnoreCase makes lookups ignore letter case.
    /// </summary>
    private static readonly HashSet<string> Retired4399PanelRefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "candle_scroll_inspect", "tavern_toast_probe", "tavern_persuade",
        "eavesdrop_wall_listen", "wall_eavesdrop", "bronze_ring_rubbing",
        "stele_rubbing", "clue_board", "stealth_escape", "feed_meter",
        "seal_lock_box", "blind_bid",
    };

    /// <summary>
    /// Holds the mutable per-actor state. Trajectory and Entity are required and must be set when
    /// the object is created. The numeric and flag fields start at zero or false.
    /// </summary>
    private sealed class ActorPlayback
    {
        public required WorldTrajectoryDto Trajectory;
        public required NpcManager.NpcEntity Entity;
        public double X;
        public double Y;
        public double Opacity;
        public int Next;
        public int JumpCount;
        public bool Moving;
        public bool Acknowledged;
    }
}
