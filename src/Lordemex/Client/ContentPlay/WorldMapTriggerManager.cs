/*
 * Keeps the current scene's map triggers, pushed by the server, and the silent bubbles that
 * content registers. Pushes are deferred onto the main loop and applied by ApplyTriggers. Every
 * public entry point and each frame first calls SyncScene, which wipes triggers, approach state,
 * bubbles and hover whenever the scene id changes. Hotspot triggers drive the cursor through
 * UpdateHoverAt and send a fire request through TryClickHotspotAt. Approach triggers fire from
 * _Process, once per entry into their area. Bubbles replay in _Process when the leader comes back
 * within range. FireAsync allows only one request in flight at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Godot;

namespace Lordemex.Client.ContentPlay;

/// <summary>场景触发点：hotspot 为悬停/点击的热区，approach 为队长走入半径时自动触发（先刹停）。</summary>
public sealed class WorldMapTriggerDto
{
    /// <summary>
    /// ApplyTriggers drops triggers with an empty Id, so every stored trigger has one.
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>
    /// Only "hotspot" and "approach" are acted on; triggers of any other kind are stored but never
    /// match.
    /// </summary>
    public string Kind { get; set; } = "hotspot";
    public float X { get; set; }
    public float Y { get; set; }
    /// <summary>
    /// Width and Height are used only when Radius is not positive.
    /// </summary>
    public float Width { get; set; }
    public float Height { get; set; }
    /// <summary>
    /// A positive radius makes the trigger a circle around (X,Y) instead of a rectangle.
    /// </summary>
    public float Radius { get; set; }
    public string Label { get; set; } = "";
}

public sealed class WorldMapTriggersPushDto
{
    public int SceneId { get; set; }
    /// <summary>
    /// Each push replaces the whole trigger set for its scene.
    /// </summary>
    public List<WorldMapTriggerDto> Triggers { get; set; } = new();
}

public sealed class WorldMapTriggerFireRequestDto
{
    public int SceneId { get; set; }
    public string TriggerId { get; set; } = "";
}

public sealed class WorldMapTriggerFireResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
}

/// <summary>
/// 大地图场景触发点（服务端按场景下发）：热区悬停换手形光标、点击上报触发；接近型触发点在队长走入半径时
/// 刹停并上报一次，离开后重新布防。另管剧情注册的「无声气泡」：队长走近目标演员时重放气泡。换图即清空。
/// </summary>
public partial class WorldMapTriggerManager : Node
{
    /// <summary>
    /// Set in _EnterTree and cleared in _ExitTree, but only if it still points at this node.
    /// </summary>
    public static WorldMapTriggerManager? Instance { get; private set; }

    private sealed class SilentBubble
    {
        public string Target = "", Text = "", Tone = "";
        public int RadiusPx, DurationMs, CooldownMs;
        /// <summary>
        /// Starts true at registration, so a bubble does not replay until the leader first leaves
        /// the radius and then comes back.
        /// </summary>
        public bool Inside;
        /// <summary>
        /// Set to the registration time, so the cooldown also counts from registration.
        /// </summary>
        public ulong LastShownMs;
    }

    private readonly List<WorldMapTriggerDto> _triggers = new();
    /// <summary>
    /// Ids of approach triggers the leader is standing in now; entering adds the id and fires,
    /// leaving removes it so the trigger can fire again.
    /// </summary>
    private readonly HashSet<string> _insideApproach = new(StringComparer.Ordinal);
    private readonly List<SilentBubble> _bubbles = new();
    /// <summary>
    /// The scene the stored state belongs to; 0 when there is no SceneManager.
    /// </summary>
    private int _sceneId;
    private string? _hoveredId;
    /// <summary>
    /// While a request is in flight, later fire attempts are dropped, not queued.
    /// </summary>
    private bool _firing;

    /// <summary>在 bridge 下建立唯一实例。</summary>
    public static void EnsureInitialized(GameplayLiveClientBridge bridge)
    {
        // Reuses a live instance, so repeated calls never add a second manager under the bridge.
        if (Instance != null && IsInstanceValid(Instance)) return;
        bridge.AddChild(new WorldMapTriggerManager { Name = "WorldMapTriggerManager" });
    }

    public override void _EnterTree() => Instance = this;

    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
    }

    public void RegisterNetworkHandlers()
    {
        // CallDeferred moves ApplyTriggers out of the network callback and into the main loop's
        // idle time.
        NetworkAutoload.Instance?.RegisterPushHandler<WorldMapTriggersPushDto>("world_map_triggers_push",
            dto => Callable.From(() => ApplyTriggers(dto)).CallDeferred());
    }

    private void ApplyTriggers(WorldMapTriggersPushDto dto)
    {
        // The node may have been freed between the push and the deferred call.
        if (!IsInstanceValid(this)) return;
        SyncScene();
        // SyncScene runs first so _sceneId is current; a push for any other scene is ignored.
        if (dto.SceneId != _sceneId) return;
        _triggers.Clear();
        _triggers.AddRange(dto.Triggers.Where(t => t != null && !string.IsNullOrEmpty(t.Id)));
        // Clearing the approach set means that an approach trigger the leader already stands in
        // fires on the next _Process.
        _insideApproach.Clear();
        ClearHover();
    }

    /// <summary>换图时丢弃上一场景的触发点与气泡。</summary>
    private void SyncScene()
    {
        int scene = SceneManager.Instance?.CurrentSceneId ?? 0;
        if (scene == _sceneId) return;
        _sceneId = scene;
        _triggers.Clear();
        _insideApproach.Clear();
        _bubbles.Clear();
        ClearHover();
    }

    /// <summary>
    /// The circle test is inclusive; the rectangle is half-open, so with X=10 and Width=5, x=10 is
    /// inside and x=15 is not.
    /// </summary>
    private static bool Contains(WorldMapTriggerDto t, Vector2 p) => t.Radius > 0
        ? p.DistanceTo(new Vector2(t.X, t.Y)) <= t.Radius
        : p.X >= t.X && p.Y >= t.Y && p.X < t.X + t.Width && p.Y < t.Y + t.Height;

    private WorldMapTriggerDto? HotspotAt(Vector2 worldPos)
        => _triggers.LastOrDefault(t => t.Kind == "hotspot" && Contains(t, worldPos));

    public void UpdateHoverAt(Vector2 worldPos)
    {
        SyncScene();
        var hit = HotspotAt(worldPos);
        // With no change, including the case of no hotspot before and after, the cursor is left as
        // it is.
        if (hit?.Id == _hoveredId) return;
        _hoveredId = hit?.Id;
        Input.SetDefaultCursorShape(hit != null ? Input.CursorShape.PointingHand : Input.CursorShape.Arrow);
    }

    public void ClearHover()
    {
        if (_hoveredId == null) return;
        _hoveredId = null;
        Input.SetDefaultCursorShape(Input.CursorShape.Arrow);
    }

    /// <summary>点中热区时上报触发并返回 true。</summary>
    public bool TryClickHotspotAt(Vector2 worldPos)
    {
        SyncScene();
        var hit = HotspotAt(worldPos);
        if (hit == null) return false;
        // Returns true whenever a hotspot was hit, even if FireAsync then drops the request
        // because one is already in flight or the connection is closed.
        _ = FireAsync(hit);
        return true;
    }

    private async Task FireAsync(WorldMapTriggerDto trigger)
    {
        var net = NetworkAutoload.Instance;
        // A closed connection or a request already in flight returns without sending anything.
        if (_firing || net?.IsOpen != true) return;
        _firing = true;
        try
        {
            var resp = await net.SendRequestAsync<WorldMapTriggerFireRequestDto, WorldMapTriggerFireResponseDto>(
                "world_map_trigger_fire_request", new WorldMapTriggerFireRequestDto { SceneId = _sceneId, TriggerId = trigger.Id });
            // A toast appears only on an explicit failure that carries a reason; the trigger's
            // label is the title, or "场景" when it has none.
            if (resp is { Success: false } && !string.IsNullOrEmpty(resp.Reason))
                ToastManager.Instance?.ShowToast(string.IsNullOrEmpty(trigger.Label) ? "场景" : trigger.Label, resp.Reason);
        }
        finally
        {
            // The finally block releases the flag even if the request throws, so later triggers
            // can still fire.
            _firing = false;
        }
    }

    /// <summary>
    /// 注册无声气泡：队长进入目标 radiusPx 内时重放 durationMs 的气泡；cooldownMs&gt;0 时两次重放至少相隔该时长。
    /// </summary>
    public void RegisterSilentBubble(string target, string text, string tone, int radiusPx, int durationMs, int cooldownMs)
    {
        SyncScene();
        if (string.IsNullOrEmpty(target) || string.IsNullOrWhiteSpace(text)) return;
        // Keeps one bubble per target; registering again replaces the old one.
        _bubbles.RemoveAll(b => b.Target == target);
        _bubbles.Add(new SilentBubble
        {
            Target = target, Text = text, Tone = tone, RadiusPx = radiusPx, DurationMs = durationMs,
            CooldownMs = cooldownMs, Inside = true, LastShownMs = Time.GetTicksMsec(),
        });
    }

    private static NpcManager.NpcEntity? ResolveTarget(string target)
    {
        // "npc:<scene>_<npc>" looks up an NPC, so "npc:12_5" means scene 12, NPC 5; "spawn:<key>"
        // looks up a content spawn; any other form gives null.
        if (target.StartsWith("npc:"))
        {
            var parts = target.Substring(4).Split('_');
            if (parts.Length >= 2 && int.TryParse(parts[0], out var sceneId) && int.TryParse(parts[1], out var npcId))
                return NpcManager.Instance?.FindEntity(sceneId, npcId);
        }
        return target.StartsWith("spawn:") ? ContentSpawnManager.Instance?.FindEntity(target.Substring(6)) : null;
    }

    public override void _Process(double delta)
    {
        SyncScene();
        var leader = PartyLeader.Instance;
        // Triggers and bubbles are not processed during battle or while there is no valid leader.
        if (leader == null || !IsInstanceValid(leader) || SceneManager.Instance?.IsInBattle == true) return;
        var pos = leader.GlobalPosition;
        foreach (var trigger in _triggers)
        {
            if (trigger.Kind != "approach") continue;
            bool inside = Contains(trigger, pos);
            // HashSet.Add is false while the leader stays inside, so firing happens only on entry;
            // navigation and movement stop before the request is sent.
            if (inside && _insideApproach.Add(trigger.Id))
            {
                NavPlanExecutor.Cancel();
                leader.StopMove();
                _ = FireAsync(trigger);
            }
            else if (!inside)
            {
                _insideApproach.Remove(trigger.Id);
            }
        }
        ulong now = Time.GetTicksMsec();
        foreach (var bubble in _bubbles)
        {
            var entity = ResolveTarget(bubble.Target);
            // When a target cannot be resolved, the bubble is skipped and its Inside flag is left
            // unchanged.
            if (entity?.Node == null || !IsInstanceValid(entity.Node)) continue;
            bool inside = pos.DistanceTo(entity.Node.GlobalPosition) <= bubble.RadiusPx;
            // Replays only on an outside-to-inside edge once the cooldown has passed; with a 5000
            // ms cooldown, last shown at 10000 and now at 13000, it is skipped, and Inside still
            // becomes true, so the leader must leave and return again.
            if (inside && !bubble.Inside && now - bubble.LastShownMs >= (ulong)Math.Max(bubble.CooldownMs, 0))
            {
                BubbleManager.Instance?.ShowSilentAftermath(entity.Node, bubble.Text, bubble.Tone,
                    bubble.DurationMs / 1000f, entity.GetStableBubbleHeadTopOffsetY(), false);
                bubble.LastShownMs = now;
            }
            // Updated on every frame the target resolves, whether or not the bubble was shown.
            bubble.Inside = inside;
        }
    }
}
