/*
 * Keeps speech bubbles above speaking nodes, with one list of SpeechBubble nodes per target
 * Node2D, oldest first. The Show overloads work out a frame choice and a self flag, dismiss old
 * bubbles faster so at most three stay normal, create the new bubble, and attach it to one of two
 * CanvasLayers that are created on first use. Each bubble's Measured event pushes the earlier
 * bubbles of its target upward, and its TreeExited event removes it from its list. The screenSpace
 * flag picks the battle layer instead of the map layer, and the two clear methods split bubbles by
 * that same flag. The chat entry points find the speaking node in battle or on the map before
 * calling Show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORSAREN.Autoload;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Wardrobe;

/// <summary>
/// 全局气泡管理器——负责管理所有角色的对话气泡。
/// 
/// 核心功能：
/// 1. 支持多行叠加气泡（"上推"逻辑）——同一角色连续说话时，旧气泡向上推移
/// 2. 近3行硬上限——超过3行时自动加速消散最老的行
/// 3. 地图/战斗气泡隔离——不同场景使用独立的 CanvasLayer
/// 
/// 使用方式：
///   BubbleManager.Instance.Show(target, "你好啊~");
/// </summary>
public partial class BubbleManager : Node
{
    /// <summary>
    /// Limits how many bubbles per target may stay without accelerated dismissal; movie mode skips
    /// this limit.
    /// </summary>
    private const int MAX_STACK_PER_ACTOR = 3;
    /// <summary>
    /// Bubbles that belong to the local player draw above everyone else's (20 versus 10).
    /// </summary>
    private const int SELF_Z_INDEX = 20;
    private const int OTHER_Z_INDEX = 10;

    /// <summary>
    /// Lists are in creation order, so index 0 is the oldest bubble. TreeExited removes entries,
    /// and the readers below also prune dead ones.
    /// </summary>
    private readonly Dictionary<Node2D, List<SpeechBubble>> _activeStacks = new();
    /// <summary>
    /// Holds bubbles whose screenSpace is false; made by GetOrCreateLayer.
    /// </summary>
    private CanvasLayer? _mapLayer;
    /// <summary>
    /// Holds bubbles whose screenSpace is true; made by GetOrCreateLayer.
    /// </summary>
    private CanvasLayer? _battleLayer;

    public static BubbleManager? Instance { get; private set; }

    public override void _Ready()
    {
        // Instance stays null until this node has entered the tree, so callers must check it.
        Instance = this;
    }

    public override void _ExitTree()
    {
        // Bubbles are cleared and the dictionary emptied before the layers are freed, so
        // TreeExited handlers find no lists left to change.
        ClearAllMapBubbles();
        ClearAllBattleBubbles();
        _activeStacks.Clear();

        if (_mapLayer != null && GodotObject.IsInstanceValid(_mapLayer))
            _mapLayer.QueueFree();
        _mapLayer = null;

        if (_battleLayer != null && GodotObject.IsInstanceValid(_battleLayer))
            _battleLayer.QueueFree();
        _battleLayer = null;

        // Only clears Instance when it still points here, so a newer manager that has already
        // registered keeps its place.
        if (Instance == this)
            Instance = null;
    }

    /// <summary>
    /// 显示一个气泡。支持同一角色多行叠加（最多保留3行，新行在下，旧行向上推）。
    /// </summary>
    /// <remarks>气泡框由 <see cref="ResolveTargetBubbleChoice"/> 按目标身份解析，
    /// 是否为本地自己由目标节点判断。
    /// 明确要锁某个官方框的场合请改用带 bubbleChoice 的重载。</remarks>
    public void Show(
        Node2D target,
        string text,
        float headOffsetY = -90f,
        bool screenSpace = false,
        bool movieMode = false)
    {
        // Frame and self flag come from the target itself; a null hold lets the bubble use its own
        // duration.
        Show(
            target,
            text,
            bubbleChoice: ResolveTargetBubbleChoice(target),
            headOffsetY: headOffsetY,
            screenSpace: screenSpace,
            isSelf: IsSelfNode(target),
            holdSeconds: null,
            tone: "normal",
            movieMode: movieMode);
    }

    /// <summary>
    /// Always draws without a frame, with the lower z index and a fixed duration, and keeps the
    /// three-bubble limit.
    /// </summary>
    public void ShowSilentAftermath(
        Node2D target,
        string text,
        string tone = "aftermath_gray",
        float durationSec = 4.2f,
        float headOffsetY = -92f,
        bool screenSpace = false)
    {
        Show(
            target,
            text,
            OfficialBubbleFrameSelection.Empty,
            headOffsetY,
            screenSpace,
            false,
            durationSec,
            tone);
    }

    /// <summary>
    /// 带官方气泡框挑选结果的显示入口。<paramref name="bubbleChoice"/> 决定本条气泡画哪张框。
    /// </summary>
    public void Show(
        Node2D target,
        string text,
        OfficialBubbleFrameSelection.Choice bubbleChoice,
        float headOffsetY = -90f,
        bool screenSpace = false,
        bool isSelf = false,
        float? holdSeconds = null,
        string tone = "normal",
        bool movieMode = false)
    {
        // An invalid target is ignored, and no stack entry is created for it.
        if (target == null || !GodotObject.IsInstanceValid(target)) return;

        if (!_activeStacks.TryGetValue(target, out var stack))
        {
            stack = new List<SpeechBubble>();
            _activeStacks[target] = stack;
        }

        // Freed or pending-delete bubbles are pruned first, so they don't count toward the limit.
        stack.RemoveAll(b => b == null || !GodotObject.IsInstanceValid(b) || b.IsQueuedForDeletion());

        if (!movieMode)
        {
            // Example: four entries, one already accelerating, gives visibleCount 3. The oldest
            // non-accelerating bubble is dismissed, the count drops to 2 and the loop stops, so
            // the new bubble brings it back to 3.
            int visibleCount = stack.Count(b => !b.IsAcceleratingDismiss);
            foreach (var oldBubble in stack)
            {
                if (visibleCount < MAX_STACK_PER_ACTOR) break;
                if (!oldBubble.IsAcceleratingDismiss)
                {
                    oldBubble.AccelerateDismiss();
                    visibleCount--;
                }
            }
        }

        var bubble = SpeechBubble.Create(target, text, headOffsetY, screenSpace, bubbleChoice, holdSeconds, tone, movieMode);
        bubble.ZIndex = isSelf ? SELF_Z_INDEX : OTHER_Z_INDEX;
        // When a bubble knows its size, every earlier bubble of the same target moves up by that
        // height plus a 4 px gap. For example, index 2 with height 30 moves entries 0 and 1 each
        // by 34. Index 0, or -1 when the bubble is missing, moves nothing.
        bubble.Measured += measuredBubble =>
        {
            // The key may already be gone after ClearForTarget or one of the clear-all methods.
            if (!_activeStacks.TryGetValue(target, out var list)) return;
            int index = list.IndexOf(measuredBubble);
            if (index <= 0) return;

            float shiftDistance = measuredBubble.TotalVisualHeight + 4f;
            for (int i = 0; i < index; i++)
            {
                var oldBubble = list[i];
                if (oldBubble != null && GodotObject.IsInstanceValid(oldBubble) && !oldBubble.IsQueuedForDeletion())
                    oldBubble.PushUp(shiftDistance);
            }
        };
        // Dropping an emptied key keeps the dictionary from holding on to targets that no longer
        // speak.
        bubble.TreeExited += () =>
        {
            if (_activeStacks.TryGetValue(target, out var list))
            {
                list.Remove(bubble);
                if (list.Count == 0)
                    _activeStacks.Remove(target);
            }
        };

        // Added to the list before AddChild, so the bubble is already indexed if Measured fires
        // while it enters the tree.
        stack.Add(bubble);

        var layer = GetOrCreateLayer(screenSpace);
        layer.AddChild(bubble);
    }

    /// <summary>
    /// Prunes dead entries in the stored list as a side effect of counting.
    /// </summary>
    public int GetActiveBubbleCount(Node2D? target)
    {
        if (target == null || !_activeStacks.TryGetValue(target, out var stack))
            return 0;
        stack.RemoveAll(b => b == null || !GodotObject.IsInstanceValid(b) || b.IsQueuedForDeletion());
        return stack.Count;
    }

    public IReadOnlyList<SpeechBubble> GetActiveBubblesForTarget(Node2D? target)
    {
        if (target == null || !_activeStacks.TryGetValue(target, out var stack))
            return Array.Empty<SpeechBubble>();

        stack.RemoveAll(b => b == null || !GodotObject.IsInstanceValid(b) || b.IsQueuedForDeletion());
        // Returns a copy, so callers can't change the internal list.
        return stack.ToArray();
    }

    public void ClearForTarget(Node2D target)
    {
        if (target == null) return;
        if (!_activeStacks.TryGetValue(target, out var list)) return;

        // The key is removed before the children are detached, so the TreeExited handler fired by
        // RemoveChild finds no list.
        var bubbles = list.ToArray();
        _activeStacks.Remove(target);
        foreach (var b in bubbles)
        {
            if (b != null && GodotObject.IsInstanceValid(b))
            {
                // Detaching hides the bubble right away; QueueFree then frees it at the end of the
                // frame.
                b.GetParent()?.RemoveChild(b);
                b.QueueFree();
            }
        }
    }

    /// <summary>
    /// 清空所有地图气泡（非 ScreenSpace）。
    /// </summary>
    public void ClearAllMapBubbles()
    {
        // Removals are collected first because the dictionary can't change while foreach walks it.
        var keysToRemove = new List<Node2D>();
        var orphanBubbles = new List<SpeechBubble>();
        foreach (var kvp in _activeStacks)
        {
            // For a freed target, only its map bubbles are collected, yet the whole key is
            // dropped, so its screen-space bubbles leave tracking here.
            if (kvp.Key == null || !GodotObject.IsInstanceValid(kvp.Key))
            {
                foreach (var bubble in kvp.Value)
                {
                    if (bubble != null && GodotObject.IsInstanceValid(bubble) && !bubble.ScreenSpace)
                        orphanBubbles.Add(bubble);
                }
                keysToRemove.Add(kvp.Key!);
                continue;
            }

            var bubbleList = kvp.Value;
            // Walking backward keeps RemoveAt from skipping the next element.
            for (int i = bubbleList.Count - 1; i >= 0; i--)
            {
                var bubble = bubbleList[i];
                if (bubble == null || !GodotObject.IsInstanceValid(bubble))
                {
                    bubbleList.RemoveAt(i);
                    continue;
                }
                // Screen-space bubbles stay in the list, so battle bubbles survive a map clear.
                if (!bubble.ScreenSpace)
                {
                    orphanBubbles.Add(bubble);
                    bubbleList.RemoveAt(i);
                }
            }
            if (bubbleList.Count == 0)
                keysToRemove.Add(kvp.Key);
        }
        foreach (var key in keysToRemove)
            _activeStacks.Remove(key);

        // Also catches map-layer bubbles that no longer appear in any list, for example those of
        // dropped keys.
        if (_mapLayer != null && GodotObject.IsInstanceValid(_mapLayer))
        {
            foreach (var child in _mapLayer.GetChildren())
            {
                if (child is SpeechBubble bubble &&
                    GodotObject.IsInstanceValid(bubble) &&
                    !orphanBubbles.Contains(bubble))
                {
                    orphanBubbles.Add(bubble);
                }
            }
        }

        foreach (var bubble in orphanBubbles)
        {
            // RemoveChild fires TreeExited; the handler's Remove does nothing because the bubble
            // or its key is already gone.
            if (bubble != null && GodotObject.IsInstanceValid(bubble))
            {
                bubble.GetParent()?.RemoveChild(bubble);
                bubble.QueueFree();
            }
        }
    }

    /// <summary>
    /// Mirrors ClearAllMapBubbles: takes screen-space bubbles, plus every bubble of a freed target
    /// whatever its flag.
    /// </summary>
    public void ClearAllBattleBubbles()
    {
        var keysToRemove = new List<Node2D>();
        var orphanBubbles = new List<SpeechBubble>();
        foreach (var kvp in _activeStacks)
        {
            bool keyInvalid = kvp.Key == null || !GodotObject.IsInstanceValid(kvp.Key);
            var bubbleList = kvp.Value;
            for (int i = bubbleList.Count - 1; i >= 0; i--)
            {
                var bubble = bubbleList[i];
                if (bubble == null || !GodotObject.IsInstanceValid(bubble))
                {
                    bubbleList.RemoveAt(i);
                    continue;
                }

                if (bubble.ScreenSpace || keyInvalid)
                {
                    orphanBubbles.Add(bubble);
                    bubbleList.RemoveAt(i);
                }
            }
            // Keys of freed targets are always dropped, even if invalid-entry pruning emptied
            // nothing else.
            if (keyInvalid || bubbleList.Count == 0)
                keysToRemove.Add(kvp.Key);
        }
        foreach (var key in keysToRemove)
            _activeStacks.Remove(key);

        // Sweeps the battle layer for bubbles that are not tracked.
        if (_battleLayer != null && GodotObject.IsInstanceValid(_battleLayer))
        {
            foreach (var child in _battleLayer.GetChildren())
            {
                if (child is SpeechBubble bubble &&
                    GodotObject.IsInstanceValid(bubble) &&
                    !orphanBubbles.Contains(bubble))
                {
                    orphanBubbles.Add(bubble);
                }
            }
        }

        foreach (var bubble in orphanBubbles)
        {
            if (bubble != null && GodotObject.IsInstanceValid(bubble))
            {
                bubble.GetParent()?.RemoveChild(bubble);
                bubble.QueueFree();
            }
        }
    }

    public void ShowPlayerChat(ChatPushDto dto)
    {
        if (dto == null || string.IsNullOrWhiteSpace(dto.Text)) return;

        // A sender id of zero or below is never treated as self.
        bool isSelf = dto.SenderId > 0
            && ClientStore.Instance?.AccountId == dto.SenderId;

        Node2D target;
        bool isBattle;

        // In battle the speaker is found among the battle units; otherwise it is a remote player's
        // avatar.
        if (BattleScene.IsInActiveBattle)
        {
            target = BattleScene.TryFindSpeakerUnit(dto.SenderCharacterId, dto.SenderId);
            isBattle = true;
            if (target == null || !GodotObject.IsInstanceValid(target)) return;
        }
        else
        {
            target = RemotePlayerManager.Instance?.GetAvatarNode(dto.SenderId);
            isBattle = false;
            if (target == null || !GodotObject.IsInstanceValid(target)) return;
        }

        // 如果服务端下发了官方框结算快照，直接用它（别人喊话不需要再读本地 ClientStore.Characters）；
        // 服务端暂时没返回的话再走本地 fallback resolver
        var bubbleChoice = dto.HasBubbleSnapshot
            ? (dto.SenderBubbleEid > 0
                ? new OfficialBubbleFrameSelection.Choice(dto.SenderBubbleEid, dto.SenderBubbleHue)
                : OfficialBubbleFrameSelection.Empty)
            : ResolveTargetBubbleChoice(target);

        // A snapshot with an eid of zero or below means no frame, even though a snapshot exists.
        // screenSpace follows the battle state, which picks the layer.
        Show(target, dto.Text, bubbleChoice, headOffsetY: -90f, screenSpace: isBattle, isSelf: isSelf);
    }

    /// <summary>
    /// 显示本地玩家自己的聊天气泡。不走服务器推送，直接显示。
    /// 战斗中挂到战斗单位上，非战斗挂到地图上的玩家节点。
    /// </summary>
    public void ShowLocalPlayerChat(string text)
    {
        // Text that is empty or only whitespace shows nothing.
        if (string.IsNullOrWhiteSpace(text)) return;

        Node2D? target;
        bool isBattle = false;

        if (BattleScene.IsInActiveBattle)
        {
            // The first stored character and the account id identify the speaker, with 0 used when
            // the store is missing.
            target = BattleScene.TryFindSpeakerUnit(ClientStore.Instance?.Characters.FirstOrDefault()?.Id ?? 0L, ClientStore.Instance?.AccountId ?? 0L);
            isBattle = true;
            if (target == null || !GodotObject.IsInstanceValid(target)) return;
        }
        else
        {
            target = Player.Instance;
            if (target == null || !GodotObject.IsInstanceValid(target)) return;
        }

        var bubbleChoice = ResolveTargetBubbleChoice(target);
        // isSelf is always true here, so the bubble gets the higher z index.
        Show(target, text, bubbleChoice, headOffsetY: -90f, screenSpace: isBattle, isSelf: true);
    }

    /// <summary>
    /// Self means the player node, a hero movie actor, or a non-enemy battle unit whose CharacterId
    /// matches a stored character.
    /// </summary>
    private static bool IsSelfNode(Node2D target)
    {
        if (target == Player.Instance) return true;

        if (target is MovieActorNode movieActor)
            return movieActor.IsHero;

        if (target is BattleUnitEntity unit && !unit.IsEnemy)
        {
            return ClientStore.Instance?.Characters?.Any(c => c.Id == unit.CharacterId) == true;
        }

        return false;
    }

    /// <summary>
    /// 根据渲染目标身份解析出要用的官方气泡框选择：
    /// MovieActorNode：有装扮数据时解析，否则返回 Empty；
    /// BattleUnitEntity：先解析单位自带的官方装扮，没有明确条目时从 ClientStore.Characters 查对应角色；
    /// CharacterEntity：解析当前装扮，本地玩家缺失时退回 ClientStore 中的角色；
    /// 其他：返回 Empty。
    /// </summary>
    public static OfficialBubbleFrameSelection.Choice ResolveTargetBubbleChoice(Node2D target)
    {
        if (target is MovieActorNode movieActor)
        {
            // A literal "{}" counts as no wardrobe data and returns Empty.
            if (!string.IsNullOrWhiteSpace(movieActor.WardrobeJson) && movieActor.WardrobeJson != "{}")
                return OfficialBubbleFrameSelection.ParseFromWardrobeJson(movieActor.WardrobeJson);
            return OfficialBubbleFrameSelection.Empty;
        }

        if (target is BattleUnitEntity unit)
        {
            var parsed = OfficialBubbleFrameSelection.ParseFromWardrobeJson(unit.OfficialWardrobeJson);
            // Falls back only when parsing gave the default and the JSON has no explicit entry, so
            // an explicit default choice is kept.
            if (!parsed.IsDefault || OfficialBubbleFrameSelection.HasExplicitEntry(unit.OfficialWardrobeJson))
                return parsed;

            // When no stored character has the unit's CharacterId, the parsed default is returned.
            var owner = ClientStore.Instance?.Characters.FirstOrDefault(c => c.Id == unit.CharacterId);
            if (owner != null)
                return OfficialBubbleFrameSelection.ParseFromWardrobeJson(owner.OfficialWardrobeJson);
            return parsed;
        }

        if (target is CharacterEntity character)
        {
            var parsed = OfficialBubbleFrameSelection.ParseFromWardrobeJson(character.CurrentWardrobeJson);
            if (!parsed.IsDefault || OfficialBubbleFrameSelection.HasExplicitEntry(character.CurrentWardrobeJson))
                return parsed;

            // 脏数据/快照缺失时，本地玩家头顶仍必须能恢复玩家自己选定的官方框。
            if (ReferenceEquals(target, Player.Instance))
            {
                // The first stored character is taken as the local player's.
                var selfOwner = ClientStore.Instance?.Characters.FirstOrDefault();
                return OfficialBubbleFrameSelection.ParseFromWardrobeJson(selfOwner?.OfficialWardrobeJson);
            }

            return parsed;
        }

        return OfficialBubbleFrameSelection.Empty;
    }

    /// <summary>
    /// Creates a layer again if the old one was freed. Battle layer 9 draws above map layer 5.
    /// Layers hang under the scene root, not this node, so _ExitTree frees them itself.
    /// </summary>
    private CanvasLayer GetOrCreateLayer(bool battleLayer)
    {
        if (battleLayer)
        {
            if (_battleLayer != null && GodotObject.IsInstanceValid(_battleLayer)) return _battleLayer;
            _battleLayer = new CanvasLayer { Name = "BattleBubbleLayer", Layer = 9 };
            var root = GetTree().Root;
            root.AddChild(_battleLayer);
            return _battleLayer;
        }
        else
        {
            if (_mapLayer != null && GodotObject.IsInstanceValid(_mapLayer)) return _mapLayer;
            _mapLayer = new CanvasLayer { Name = "MapBubbleLayer", Layer = 5 };
            var root = GetTree().Root;
            root.AddChild(_mapLayer);
            return _mapLayer;
        }
    }
}
