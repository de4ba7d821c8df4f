/*
 * Runs an in-world sealed-bid auction show on the current map. RunAsync checks the scene is idle,
 * reads the schema and salute effect from the item's parameters, waits briefly for NPC models,
 * then spawns an auctioneer and up to six buyers around a stage point near the party leader, adds
 * a chip HUD and plays the choreography. _Process advances the _elapsed clock that every wait,
 * step animation and ground drawing reads. Chip clicks only record a pending bid, which the
 * choreography loop picks up between steps. _userClosed and _cleanedUp are the shared stop flags,
 * and Cleanup (from finally or _ExitTree) frees every spawned node.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.Client.Battle.Visual;
using Lordemex.SharedLogic.Network.Dto.Content;

namespace Lordemex.Client.ContentPlay;

/// <summary>
/// 场景内暗拍演出 — 唯一官方表现：主拍 + 围观路人实体 NPC（LayeredWasStack 分层站立/行走），弹幕配台词。
/// 不做角色头像画中画。
/// </summary>
public sealed partial class ContentWorldAuctionDirector : Node
{
    /// <summary>
    /// Mutable per-actor state shared by SpawnStageNpc, the choreography and UpdateActorMotion; the
    /// auctioneer uses the same type with SeatPos equal to ForwardPos, so it never visibly moves.
    /// </summary>
    private sealed class BuyerActor
    {
        /// <summary>
        /// Compared ordinally with _highestBidder in DrawGroundStage to pick which seat link is
        /// drawn highlighted.
        /// </summary>
        public string Name = "";
        public string Title = "";
        public string Model = "";
        public string Mood = "加注";
        /// <summary>
        /// Added to _currentBid on each of this buyer's turns when positive; zero or negative makes
        /// the turn a spoken line with no raise.
        /// </summary>
        public int BidDelta;
        /// <summary>
        /// Cycled in order by PickBuyerLine through LineCursor; an empty array makes the buyer use
        /// a fixed hesitation line.
        /// </summary>
        public string[] Lines = System.Array.Empty<string>();
        /// <summary>
        /// Root sits in the Y-sort layer at the seat or step position; SpriteHolder is its child
        /// carrying the vertical sprite offset, and Body draws the layered frames into it.
        /// </summary>
        public Node2D Root = default!;
        public Node2D SpriteHolder = default!;
        public LayeredWasStack Body = default!;
        /// <summary>
        /// Swapped into Body when a step starts or ends; when WalkLayers is empty the actor slides
        /// with idle frames instead.
        /// </summary>
        public List<WasReader> IdleLayers = new();
        public List<WasReader> WalkLayers = new();
        public Vector2 SeatPos;
        public Vector2 ForwardPos;
        /// <summary>
        /// 0 means at SeatPos, 1 at ForwardPos; it moves 2.8 per second, so a full step takes about
        /// 0.36 s, just under the 0.38 s step wait in the choreography.
        /// </summary>
        public float MoveProgress;
        public int LineCursor;
        /// <summary>
        /// Direction index from CharacterEntity.VectorToDir; the default only lasts until
        /// SpawnStageNpc sets the facing toward its target.
        /// </summary>
        public int Dir = 6;
        /// <summary>
        /// Current frame and the time since it was shown; UpdateActorMotion wraps Frame by the
        /// body's frame count.
        /// </summary>
        public int Frame;
        public float FrameTimer;
        /// <summary>
        /// True while the walk layers are meant to be shown; it also selects the faster frame
        /// interval.
        /// </summary>
        public bool IsStepping;
        /// <summary>
        /// Motion target: true eases the actor toward ForwardPos, false back to SeatPos.
        /// </summary>
        public bool HoldForward;
        /// <summary>
        /// Speech bubble height above Root; SpawnStageNpc passes -106 for the auctioneer and -94
        /// for buyers.
        /// </summary>
        public float BubbleOffsetY = -94f;
    }

    /// <summary>
    /// Script of one auction: these initializers are the base values that ParseSchema overrides
    /// field by field, while DefaultSchema replaces the auctioneer model and the buyer list.
    /// </summary>
    private sealed class AuctionSchema
    {
        public string Title = "鬼市残卷实景暗拍";
        public string LotName = "《无字冥契残卷》";
        /// <summary>
        /// StartPrice seeds _currentBid; ReservePrice is what a non-all-in player bid must reach
        /// for the lot to be won.
        /// </summary>
        public long StartPrice = 5000;
        public long ReservePrice = 9500;
        public string AuctioneerName = "鬼市行首·陆判";
        public string AuctioneerTitle = "执槌主拍";
        public string AuctioneerModel = "钱庄老板";
        public string OpeningLine = "诸位请看！《无字冥契残卷》起拍价五千两，价高者得！";
        /// <summary>
        /// Leader's bubble text, used only when the all-in chip made the bid.
        /// </summary>
        public string PlayerCallout = "此物我收了！一万二千两！谁敢再加？";
        public List<BuyerSpec> Buyers = new();
    }

    /// <summary>
    /// One parsed buyer entry; SpawnStageNpc copies it into a BuyerActor, and only the first six
    /// entries get seats.
    /// </summary>
    private sealed class BuyerSpec
    {
        public string Name = "";
        public string Title = "";
        public string Model = "";
        public string Mood = "加注";
        public int BidDelta;
        public string[] Lines = System.Array.Empty<string>();
    }

    /// <summary>地面链络环与光柵，绘制在阴影层之上、Y-Sort 实体之下。</summary>
    private sealed partial class AuctionGroundOverlay : Node2D
    {
        /// <summary>
        /// The overlay owns no state; drawing is delegated so it reads the director's stage
        /// position, clock and buyer list directly.
        /// </summary>
        private readonly ContentWorldAuctionDirector _owner;

        public AuctionGroundOverlay(ContentWorldAuctionDirector owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Runs after each QueueRedraw, which _Process issues every frame so the pulse and rotating
        /// grate animate.
        /// </summary>
        public override void _Draw() => _owner.DrawGroundStage(this);
    }

    /// <summary>场景 NPC 模型池项。</summary>
    private sealed record FallbackModelSlot(
        string ModelName,
        List<WasReader> Idle,
        List<WasReader> Walk);

    // 舞台投影离队员脚底要远一些，需要更大的位移才能避开队员。
    private const float PedestalYOffset = -118f;
    /// <summary>
    /// Pixels a buyer moves from its seat toward the stage centre when stepping up to bid.
    /// </summary>
    private const float BuyerStepForwardPx = 26f;

    /// <summary>
    /// Optional effect played on the leader when the player bids; a uid of 0 or an empty pack makes
    /// PlayPlayerCommandingBidAsync fall back to a named effect.
    /// </summary>
    private string _salutePack;
    private uint _saluteUid;
    private int _saluteOx;
    private int _saluteOy;
    /// <summary>
    /// Looked up under the game root in RunAsync: actors go into the Y-sort layer, the ground
    /// overlay into the shadow layer.
    /// </summary>
    private Node2D _ySort;
    private Node2D _shadowLayer;
    private AuctionGroundOverlay _groundOverlay;
    private BuyerActor _auctioneer;
    private readonly List<BuyerActor> _buyers = new();
    private CanvasLayer _hudLayer;
    private OfficialRichText _topStatusLabel;
    private OfficialRichText _chipHintLabel;
    private readonly List<OfficialButton> _chipButtons = new();
    private AuctionSchema _schema = new();
    /// <summary>
    /// Stage centre from PickOpenStageOrigin; seats, the overlay and all facing toward the stage
    /// are measured from it.
    /// </summary>
    private Vector2 _stagePos;
    private long _currentBid;
    /// <summary>
    /// Shown in the top strip and matched against buyer names for the link highlight; RunAsync,
    /// buyer raises and the player's bid overwrite it.
    /// </summary>
    private string _highestBidder = "暂无出价";
    /// <summary>
    /// Set once by Cleanup; it stops processing, drawing and every wait loop, and makes later
    /// Cleanup calls no-ops.
    /// </summary>
    private bool _cleanedUp;
    /// <summary>
    /// Close request from Escape, the leave chip, a scene change, battle or scene switching;
    /// nothing resets it.
    /// </summary>
    private bool _userClosed;
    private bool _playerWon;
    /// <summary>
    /// Pending click flag: set by OnPlayerBidDelta, cleared by the choreography loop when it plays
    /// the bid, and it cuts interruptible waits short.
    /// </summary>
    private bool _playerClickedBid;
    /// <summary>
    /// True while a player bid is being played; it blocks chips and Escape until the bid is
    /// resolved.
    /// </summary>
    private bool _isConcluding;
    /// <summary>
    /// Advanced only in _Process, so both wait helpers and the drawing animation run on this clock
    /// and stall if processing stops.
    /// </summary>
    private float _elapsed;
    /// <summary>
    /// Amount and all-in mode captured at click time, read by PlayPlayerCommandingBidAsync.
    /// </summary>
    private long _pendingPlayerBidAmount;
    private bool _pendingPlayerAllIn;

    /// <summary>主拍台候选偏移（Y 负为上，优先在队长前方左右相邻位置）。</summary>
    private static readonly (int X, int Y, int Penalty)[] CandidateOffsets =
    {
        (0, 0, 2),
        (24, 0, 2),
        (-24, 0, 2),
        (0, -28, 2),
        (0, 28, 2),
        (36, -24, 2),
        (-36, -24, 2),
    };

    /// <summary>
    /// Picked by buyer position modulo the array length during the player's bid, so seat i always
    /// gets line i % 6.
    /// </summary>
    private static readonly string[] CrowdShockLines =
    {
        "嘶……一掷千金，这气场惹不起！",
        "好胆识！这一槌算少侠镇住场子了！",
        "罢了罢了，在下摸摸荷包还是退让罢！",
        "好霸道的竞价……我等甘拜下风！",
        "少侠豪气干云，这残卷归您便是！",
        "啧……差点闪了老夫的腰，不跟了！",
    };

    /// <summary>当前可发起实景暗拍（非战斗、非切场，场景与队长就绪）。</summary>
    public static bool CanActivateWorldAuction()
    {
        var sm = SceneManager.Instance;
        var leader = PartyLeader.Instance;
        var gameRoot = SceneManager.GetGameRoot();
        // RunAsync checks all of these first; _Process keeps re-checking the battle and switching
        // parts for the whole show.
        return sm != null
            && !sm.IsInBattle
            && !sm.IsSwitching
            && sm.CurrentSceneId > 0
            && leader != null
            && gameRoot != null;
    }

    /// <summary>演出通常返回 applied；准备模型期间被关闭、战斗锁或场景切换时为 cancelled，无法发起或场景层缺失时为 missing。</summary>
    public async Task<string> RunAsync(PresentItemDto item)
    {
        // Returns before touching any state or subscribing, so no cleanup is needed on this path.
        if (!CanActivateWorldAuction())
            return "missing";

        // ParseSchema always returns a usable schema, falling back to defaults, and the bid starts
        // at the schema's start price.
        _schema = ParseSchema(item);
        _currentBid = _schema.StartPrice;
        _highestBidder = "起拍底价";

        _salutePack = item.Params.TryGetValue("_salute_pack", out var sp) ? sp : null;
        // Missing or non-integer salute values become 0 instead of failing; a uid of 0 later
        // disables the pack effect.
        _saluteUid = item.Params.TryGetValue("_salute_uid", out var su)
                     && uint.TryParse(su, NumberStyles.Integer, CultureInfo.InvariantCulture, out var suk)
            ? suk
            : 0u;
        _saluteOx = item.Params.TryGetValue("_salute_ox", out var sox)
                    && int.TryParse(sox, NumberStyles.Integer, CultureInfo.InvariantCulture, out var soxV)
            ? soxV
            : 0;
        _saluteOy = item.Params.TryGetValue("_salute_oy", out var soy)
                    && int.TryParse(soy, NumberStyles.Integer, CultureInfo.InvariantCulture, out var soyV)
            ? soyV
            : 0;

        var gameRoot = SceneManager.GetGameRoot();
        _ySort = gameRoot?.GetNodeOrNull<Node2D>("YSortLayer");
        _shadowLayer = gameRoot?.GetNodeOrNull<Node2D>("ShadowLayer");

        // Without both layers nothing can be placed; this returns before the SceneChanged
        // subscription, so Cleanup has nothing to undo.
        if (_ySort == null || _shadowLayer == null)
        {
            return "missing";
        }

        // Subscribed before the try so the finally block's Cleanup always unsubscribes it.
        if (SceneManager.Instance != null)
            SceneManager.Instance.SceneChanged += OnSceneChanged;

        try
        {
            // Model preparation spans frames, during which Escape, a scene change or removal of
            // this node may end the show, so it is checked again before anything is spawned.
            await EnsureStageModelsReadyAsync();
            if (!IsInstanceValid(this) || _cleanedUp || _userClosed)
                return "cancelled";

            BuildStageActors();
            BuildHudBar();
            await RunChoreographyAsync();
            return "applied";
        }
        finally
        {
            // Frees actors, overlay and HUD on every outcome, including cancellation and
            // exceptions thrown by the choreography.
            Cleanup();
        }
    }

    public override void _Process(double delta)
    {
        if (_cleanedUp)
            return;

        var dt = (float)delta;
        _elapsed += dt;

        var sm = SceneManager.Instance;
        // Battle or scene switching counts as a close request; the wait helpers see _userClosed
        // and the choreography unwinds to Cleanup.
        if (sm == null || sm.IsInBattle || sm.IsSwitching)
        {
            _userClosed = true;
            return;
        }

        // The auctioneer may be null before BuildStageActors; UpdateActorMotion ignores null or
        // freed actors.
        UpdateActorMotion(_auctioneer, dt);
        foreach (var buyer in _buyers)
            UpdateActorMotion(buyer, dt);
        _groundOverlay?.QueueRedraw();
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Escape is ignored while a player bid is being played, so it cannot cut the win sequence
        // short.
        if (_cleanedUp || _isConcluding)
            return;

        if (@event is InputEventKey key && key.Pressed && !key.Echo
            && key.Keycode == Key.Escape)
        {
            // Marking the event handled keeps other input handlers from acting on the same Escape
            // press.
            _userClosed = true;
            GetViewport()?.SetInputAsHandled();
        }
    }

    /// <summary>
    /// Cleanup is idempotent, so running it here and from RunAsync's finally is harmless.
    /// </summary>
    public override void _ExitTree() => Cleanup();

    private void OnSceneChanged(int _)
    {
        _userClosed = true;
    }

    /// <summary>
    /// Collects every model the show may use, requests stand and walk animations for those not yet
    /// loadable, then polls each frame for up to 1.5 s until the auctioneer and all buyers have
    /// idle frames.
    /// </summary>
    private async Task EnsureStageModelsReadyAsync()
    {
        var requestedModels = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Trims the name and drops blanks and ordinal duplicates, so each model is requested once.
        void QueueModel(string? model)
        {
            if (string.IsNullOrWhiteSpace(model))
                return;
            var key = model.Trim();
            if (!seen.Add(key))
                return;
            requestedModels.Add(key);
        }

        QueueModel(_schema.AuctioneerModel);
        foreach (var buyer in _schema.Buyers)
            QueueModel(buyer.Model);
        // A fixed set of NPC models is also queued so the fallback pool in
        // BuildSceneFallbackModelPool can find them.
        foreach (var npcKey in new[]
                 {
                     "官服NPC_陈员外",
                     "官服NPC_杂货店老板",
                     "官服NPC_罗道人",
                     "官服NPC_驿站老板",
                     "官服NPC_马副将",
                     "官服NPC_威震天",
                     "官服NPC_万圣公主",
                     "官服NPC_魏征",
                 })
        {
            QueueModel(npcKey);
        }

        // The counter counts NPCs, not keys, so up to 12 NPCs add up to 24 model names before
        // deduplication.
        var sceneNpcs = NpcManager.Instance?.Entities;
        if (sceneNpcs is { Count: > 0 })
        {
            var queued = 0;
            foreach (var npc in sceneNpcs)
            {
                if (npc == null || string.IsNullOrWhiteSpace(npc.Data?.Model))
                    continue;
                QueueModel(npc.CurrentModel);
                QueueModel(npc.Data.Model);
                if (++queued >= 12)
                    break;
            }
        }

        var missing = new List<string>();
        var resolveKeys = new List<string>();
        foreach (var raw in requestedModels)
        {
            // Only a model with both idle and walk layers is skipped; one with idle frames alone
            // is still requested.
            var layers = ResolveValidNpcLayers(raw, allowFallback: false);
            if (layers.Idle.Count > 0 && layers.Walk.Count > 0)
                continue;

            // Drops the three-character "_普通" suffix, so "foo_普通" becomes "foo"; other names pass
            // through unchanged.
            var stem = raw.EndsWith("_普通", StringComparison.Ordinal)
                ? raw[..^3]
                : raw;
            var keys = new[]
            {
                $"npc:{stem}",
                stem,
                $"pet_codex:{stem}",
                $"hero:{stem}",
            };
            var anyResolved = false;
            foreach (var key in keys)
            {
                // Each resolvable key gets its own request, while its token is added once to the
                // batch passed to ResolveAsync.
                if (!ModelBindingClient.TryResolveToken(key, out var token))
                    continue;
                if (!resolveKeys.Contains(token))
                    resolveKeys.Add(token);
                ModelBindingClient.Request(
                    key,
                    new[] { "stand", "walk" });
                anyResolved = true;
            }

            // When no key variant resolves to a token, the npc-prefixed key is still requested
            // directly.
            if (!anyResolved)
                ModelBindingClient.Request(
                    $"npc:{stem}",
                    new[] { "stand", "walk" });
            // Every model reaching this point counts as missing, even when a token was found for
            // it.
            missing.Add(raw);
        }

        // Nothing was requested, so there is nothing to wait for.
        if (missing.Count == 0 && resolveKeys.Count == 0)
            return;

        var resolveTask = resolveKeys.Count > 0
            ? ModelBindingClient.ResolveAsync(resolveKeys, new[] { "stand", "walk" }, 1400)
            : null;

        // 线上首次下发可能慢于本帧构图；用短轮询兜底。
        var deadlineMs = Time.GetTicksMsec() + 1500UL;
        while (Time.GetTicksMsec() < deadlineMs && IsInstanceValid(this)
               && !_cleanedUp && !_userClosed)
        {
            // Readiness only needs idle frames, because walk frames are optional in
            // UpdateActorMotion.
            var auctioneerReady = ResolveValidNpcLayers(_schema.AuctioneerModel,
                allowFallback: false).Idle.Count > 0;
            var buyersReady = true;
            foreach (var buyer in _schema.Buyers)
            {
                if (ResolveValidNpcLayers(buyer.Model, allowFallback: false).Idle.Count == 0)
                {
                    buyersReady = false;
                    break;
                }
            }

            if (auctioneerReady && buyersReady)
                break;
            // Once the batch resolve has finished, only the auctioneer must be ready; buyers still
            // missing will take models from the fallback pool in SpawnStageNpc.
            if (resolveTask is { IsCompleted: true } && auctioneerReady)
                break;

            // A null tree means this node left the scene, so polling stops and RunAsync's checks
            // handle the rest.
            var tree = GetTree();
            if (tree == null)
                break;
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        }
    }

    /// <summary>从当前场景 NPC 与已有角色里收集“已经出现过”的不同模型，供缺失时复用。</summary>
    private static List<FallbackModelSlot> BuildSceneFallbackModelPool(Vector2 leaderPos)
    {
        // Slots are added in priority order: scene NPCs, then the fixed model list, then party
        // characters.
        var pool = new List<FallbackModelSlot>();
        var seenModels = new HashSet<string>(StringComparer.Ordinal);

        // Only models with idle frames are kept, and each trimmed name appears once; the walk list
        // may be empty.
        void TryAdd(string? modelKey)
        {
            if (string.IsNullOrWhiteSpace(modelKey))
                return;
            var trimmed = modelKey.Trim();
            if (!seenModels.Add(trimmed))
                return;

            var layers = ResolveValidNpcLayers(trimmed, allowFallback: false);
            if (layers.Idle.Count <= 0)
                return;
            pool.Add(new FallbackModelSlot(
                ModelName: trimmed,
                Idle: layers.Idle,
                Walk: layers.Walk));
        }

        var sceneNpcs = NpcManager.Instance?.Entities;
        if (sceneNpcs is { Count: > 0 })
        {
            // 当前场景已加载的 NPC 优先：可见者在前，再按离队长远近排序。
            var ordered = new List<NpcManager.NpcEntity>(sceneNpcs.Count);
            foreach (var npc in sceneNpcs)
            {
                if (npc == null || string.IsNullOrWhiteSpace(npc.Data?.Model))
                    continue;
                ordered.Add(npc);
            }

            // Visible NPCs sort first, then nearer ones by squared distance to the leader; e.g. a
            // hidden NPC 10 px away still comes after a visible one 300 px away.
            ordered.Sort((a, b) =>
            {
                var aSeen = !a.VisualDeferred && IsInstanceValid(a.Node) && a.Node.Visible;
                var bSeen = !b.VisualDeferred && IsInstanceValid(b.Node) && b.Node.Visible;
                if (aSeen != bSeen)
                    return aSeen ? -1 : 1;

                var aDist = a.CurrentWorldPosition.DistanceSquaredTo(leaderPos);
                var bDist = b.CurrentWorldPosition.DistanceSquaredTo(leaderPos);
                return aDist.CompareTo(bDist);
            });

            foreach (var npc in ordered)
            {
                TryAdd(npc.CurrentModel);
                TryAdd(npc.Data.Model);
            }
        }

        // A longer fixed list than EnsureStageModelsReadyAsync queues; entries that never loaded
        // are dropped by TryAdd.
        foreach (var npcKey in new[]
                 {
                     "官服NPC_陈员外",
                     "官服NPC_杂货店老板",
                     "官服NPC_罗道人",
                     "官服NPC_驿站老板",
                     "官服NPC_马副将",
                     "官服NPC_威震天",
                     "官服NPC_万圣公主",
                     "官服NPC_魏征",
                     "官服NPC_接引使者",
                     "仓库保管员",
                     "长乐灵仙",
                     "官服NPC_造型_3032",
                     "官服NPC_海老先生",
                     "官服NPC_雷黑子",
                 })
        {
            TryAdd(npcKey);
        }

        // Each character model is tried with the hero prefix and as a bare key; at most one slot
        // per distinct resolved name survives deduplication.
        var characters = ClientStore.Instance?.Characters;
        if (characters is { Count: > 0 })
        {
            foreach (var hero in characters)
            {
                if (string.IsNullOrWhiteSpace(hero.Model))
                    continue;
                // 角色模型本身不适合作拍卖群演的唯一来源，但它能在 NPC 清单少时补足“场景里确实存在的角色形象”。
                TryAdd($"hero:{hero.Model}");
                TryAdd(hero.Model);
            }
        }

        return pool;
    }

    private void BuildStageActors()
    {
        // Leader presence was checked by CanActivateWorldAuction at the start of RunAsync.
        var leader = PartyLeader.Instance!;
        // 官方拍卖是叫停队伍后的镇场演出；跟随状态会让舞台跟着队员移动。
        leader.CancelFollow();
        leader.StopMove();
        var hostOrigin = leader.GlobalPosition;
        _stagePos = PickOpenStageOrigin(hostOrigin);
        // The leader turns to face the chosen stage point.
        leader.SetFacing(CharacterEntity.VectorToDir(_stagePos - hostOrigin));

        // ZIndex 4 puts the overlay above other shadow-layer content, which sits under the
        // Y-sorted actors.
        _groundOverlay = new AuctionGroundOverlay(this)
        {
            Name = "AuctionGroundOverlay",
            ZIndex = 4,
        };
        _shadowLayer.AddChild(_groundOverlay);
        // The pool is ordered from the leader's position before any actor spawns, so every actor
        // draws from the same list.
        var fallbackModelPool = BuildSceneFallbackModelPool(hostOrigin);

        // Seat and forward position are the same point, so the auctioneer never steps; it is
        // raised 12 px, takes pool slot 0 and has a higher bubble than buyers.
        _auctioneer = SpawnStageNpc(
            _schema.AuctioneerName,
            _schema.AuctioneerTitle,
            _schema.AuctioneerModel,
            _stagePos + new Vector2(0f, -10f),
            _stagePos + new Vector2(0f, -10f),
            -12f,
            hostOrigin,
            "主持",
            0,
            new[] { _schema.OpeningLine },
            fallbackModelPool,
            0,
            -106f);

        // Six seats in an arc around the stage, three on each side; positive Y places them below
        // the stage, toward the leader.
        var seatOffsets = new[]
        {
            new Vector2(-132f, 22f),
            new Vector2(-88f, 68f),
            new Vector2(-48f, 108f),
            new Vector2(54f, 106f),
            new Vector2(96f, 66f),
            new Vector2(136f, 20f),
        };
        // Extra buyers beyond six are not spawned and take no turns.
        var seatCount = Math.Min(_schema.Buyers.Count, seatOffsets.Length);
        for (var i = 0; i < seatCount; i++)
        {
            var spec = _schema.Buyers[i];
            var seat = _stagePos + seatOffsets[i];
            // The seat is clamped inside the map margins; the scaled offset from the leader is
            // used only if clamping produces NaN.
            seat = ClampToWalkableMap(seat, hostOrigin + seatOffsets[i] * 0.6f);
            var toStage = _stagePos - seat;
            // Buyers step toward the stage centre by BuyerStepForwardPx; a seat within 1 px of the
            // centre has no direction, so it steps 26 px up instead.
            var forward = toStage.LengthSquared() > 1f
                // 买手只向中心主商方向探头，避免走回队员身下。
                ? seat + toStage.Normalized() * BuyerStepForwardPx
                : seat + new Vector2(0f, -26f);
            // Buyers face the stage and take pool slots 1 upward, so they tend to get different
            // fallback models from the auctioneer.
            var actor = SpawnStageNpc(
                spec.Name,
                spec.Title,
                spec.Model,
                seat,
                forward,
                0f,
                _stagePos,
                spec.Mood,
                spec.BidDelta,
                spec.Lines,
                fallbackModelPool,
                i + 1,
                -94f);
            _buyers.Add(actor);
        }

        _groundOverlay.QueueRedraw();
    }

    private BuyerActor SpawnStageNpc(
        string name,
        string title,
        string model,
        Vector2 seatPos,
        Vector2 forwardPos,
        float elevatedOffsetY,
        Vector2 faceTarget,
        string mood,
        int bidDelta,
        string[] lines,
        List<FallbackModelSlot> fallbackPool,
        int fallbackIndex,
        float bubbleOffsetY)
    {
        // Model fallback runs in three levels: the requested model alone, then a model already
        // seen in the scene, then the local NPC list, and finally a placeholder reader.
        var (idle, walk) = ResolveValidNpcLayers(model, allowFallback: false);
        if (idle.Count == 0 && fallbackPool.Count > 0)
        {
            // 拍卖现场允许复用“已经出现在当前场景”的模型池，而不是直接退回 WHITE 占位。
            var slot = fallbackPool[fallbackIndex % fallbackPool.Count];
            // Copies the slot's lists so each actor owns its own layer lists.
            idle = new List<WasReader>(slot.Idle);
            walk = new List<WasReader>(slot.Walk);
            GameLog.D($"[WorldAuction] 模型 {model} 尚未下发，复用当前场景官服NPC模型 {slot.ModelName}");
        }

        if (idle.Count == 0)
        {
            // 最后一层兜底：本地严格资源回退，避免线上缺一帧就直接退化成纯占位方块。
            var strictResolved = ResolveValidNpcLayers(model, allowFallback: true);
            idle = strictResolved.Idle;
            walk = strictResolved.Walk;
        }

        if (idle.Count == 0)
        {
            // Guarantees Body always has at least one layer, so frame display and counting work.
            idle = new List<WasReader> { PlaceholderSpriteFactory.GetOrCreatePlaceholderReader() };
        }

        var root = new Node2D
        {
            Name = $"AuctionActor_{name}",
            Position = seatPos,
        };
        _ySort.AddChild(root);

        // Shadow sprite is optional; the actor is built without it when none is returned.
        var shadow = ShadowResource.MakeShadowSprite(Vector2.Zero);
        if (shadow != null)
            root.AddChild(shadow);

        var spriteHolder = new Node2D
        {
            Name = "SpriteHolder",
            Position = new Vector2(0f, elevatedOffsetY),
        };
        root.AddChild(spriteHolder);

        var body = new LayeredWasStack(spriteHolder, "Body");
        body.SetLayers(idle);
        // Initial facing toward faceTarget; the choreography later overwrites Dir when the actor
        // turns.
        var dir = CharacterEntity.VectorToDir(faceTarget - seatPos);
        body.ShowFrame(dir, 0);

        if (!string.IsNullOrWhiteSpace(name))
        {
            // Name and title labels are centred horizontally under the feet, at 2 px and 18 px
            // below the root.
            var nameRich = CharacterEntity.MakeHeadRich();
            root.AddChild(nameRich);
            nameRich.SetText($"#I{name}");
            nameRich.Position = new Vector2(-nameRich.ContentWidth / 2f, 2f);
        }

        if (!string.IsNullOrWhiteSpace(title))
        {
            var titleRich = CharacterEntity.MakeHeadRich();
            root.AddChild(titleRich);
            titleRich.SetText($"#S{title}");
            titleRich.Position = new Vector2(-titleRich.ContentWidth / 2f, 18f);
        }

        return new BuyerActor
        {
            Name = name,
            Title = title,
            Model = model,
            Mood = mood,
            BidDelta = bidDelta,
            Lines = lines,
            Root = root,
            SpriteHolder = spriteHolder,
            Body = body,
            IdleLayers = idle,
            WalkLayers = walk,
            SeatPos = seatPos,
            ForwardPos = forwardPos,
            Dir = dir,
            BubbleOffsetY = bubbleOffsetY,
        };
    }

    private void BuildHudBar()
    {
        // CanvasLayer 88 draws the HUD above the world canvas regardless of camera position.
        _hudLayer = new CanvasLayer { Name = "WorldAuctionHudLayer", Layer = 88 };
        AddChild(_hudLayer);

        // Falls back to 1280×720 when the UI size isn't set yet.
        var gw = UIManager.GAME_W > 0 ? UIManager.GAME_W : 1280;
        var gh = UIManager.GAME_H > 0 ? UIManager.GAME_H : 720;

        // 顶栏仅显示拍品名 / 竞价
        var topW = 540f;
        const float topH = 44f;
        // Centres the 540 px strip; at 1280 wide it starts at x = 370.
        var topX = Mathf.Round((gw - topW) * 0.5f);
        var topY = 10f;
        var topBar = OfficialModalHelper.CreateSolidContainer(
            _hudLayer, "AuctionTopStrip", topX, topY, topW, topH,
            OfficialSolidContainerStyle.DarkDialog, false);
        _topStatusLabel = OfficialModalHelper.CreateRichLabel(
            topBar, "TopStatusText", 12, 8, topW - 24, 28,
            FormatTopStatusText(), 16, 1, true, 0xFFD966, 1);

        // 底栏为加价筹码：挂在游戏画幅下边沿上方（非屏幕底缘）
        var chipW = 740f;
        const float chipH = 68f;
        var chipX = Mathf.Round((gw - chipW) * 0.5f);
        var chipBottomMargin = 14f;
        // Bar sits 14 px above the game frame's bottom edge; at 720 high that is y = 720 - 68 - 14
        // = 638.
        var chipY = gh - chipH - chipBottomMargin;
        var chipBar = OfficialModalHelper.CreateSolidContainer(
            _hudLayer, "AuctionBottomChipBar", chipX, chipY, chipW, chipH,
            OfficialSolidContainerStyle.DarkDialog, true);

        _chipHintLabel = OfficialModalHelper.CreateRichLabel(
            chipBar, "ChipHintText", 14, 4, chipW - 28, 24,
            $"【{_schema.Title}】 点选筹码直接举牌镇场（Esc 收手）",
            16, 1, true, 0xB8C6E0, 1);

        const float btnH = 28f;
        const float btnY = 30f;
        const float btnGap = 8f;
        var curX = 16f;

        // Lays buttons left to right from x = 16 with an 8 px gap; the six widths plus gaps end at
        // x = 702, inside the 740 px bar.
        void AddChip(string name, string caption, float w, Action onClick, bool primaryRed = false)
        {
            var b = OfficialModalHelper.CreatePresetButton(
                chipBar, name, caption, curX, btnY, w, btnH, onClick, primaryRed);
            _chipButtons.Add(b);
            curX += w + btnGap;
        }

        AddChip("Chip500", "+500两", 98, () => OnPlayerBidDelta(500));
        AddChip("Chip1000", "+1,000两", 112, () => OnPlayerBidDelta(1000));
        AddChip("Chip2500", "+2,500两", 112, () => OnPlayerBidDelta(2500));
        // All-in adds at least 3000 and otherwise reaches 1500 over the reserve; with defaults
        // (5000 current, 9500 reserve) the delta is 6000, giving an 11000 bid.
        AddChip("ChipAllIn", "一口压场", 124,
            () => OnPlayerBidDelta(Math.Max(3000L, _schema.ReservePrice - _currentBid + 1500), allIn: true),
            primaryRed: true);
        AddChip("ChipPass", "先观望", 96, () => OnPlayerPass());
        // Leaving only sets the close flag; the choreography and Cleanup do the rest.
        AddChip("ChipLeave", "收手离场", 104, () => _userClosed = true);
    }

    private string FormatTopStatusText()
    {
        // Builds the top strip text from the current bid, lot name and highest bidder;
        // RefreshTopStatus pushes it after each change.
        var lotCur = OfficialSkinPresets.FormatXyqCurrency(_currentBid, true, true, false);
        var lotName = OfficialSkinPresets.WrapColor(0xFFD966, _schema.LotName, "#D");
        var bidder = OfficialSkinPresets.WrapColor(0xF5EED8, _highestBidder, "#D");
        return $"{lotName}  ·  最高 {lotCur}两  ·  {bidder}";
    }

    private void RefreshTopStatus()
    {
        _topStatusLabel?.SetContent(FormatTopStatusText());
    }

    /// <summary>官方体验：无计时器，主拍推进；玩家随时点筹码可介入。</summary>
    private async Task RunChoreographyAsync()
    {
        // Without an auctioneer there is nothing to stage, and RunAsync goes straight to Cleanup.
        if (_auctioneer == null)
            return;

        SfxManager.Instance?.PlayOfficialEvent("ui/ui/open");
        PopSpeech(_auctioneer, _schema.OpeningLine);
        // A false result means the show was closed or cleaned up, so the loop is skipped entirely.
        if (!await WaitSecondsInterruptibleAsync(1.55f))
            return;

        // 每个阶段开始前都先看队长是否正在主动出价；这是官方不计时拍卖里最重要的抢话权。
        var turnIdx = 0;
        // Turn cap is twice the buyer count with a floor of 10; six buyers give 12 turns, i.e. two
        // rounds.
        var maxAutoTurns = Math.Max(_buyers.Count * 2, 10);
        while (!_cleanedUp && !_userClosed && !_playerWon && turnIdx < maxAutoTurns)
        {
            // A pending player bid is always played before the next buyer step, so the player's
            // bid takes precedence over buyer turns.
            if (_playerClickedBid)
            {
                _playerClickedBid = false;
                // False means the show was closed during the bid, so the loop returns without the
                // closing line.
                if (!await PlayPlayerCommandingBidAsync())
                    return;
                if (_playerWon || _userClosed)
                    break;
            }

            if (_buyers.Count == 0)
                break;
            // Buyers take turns round-robin by seat order.
            var buyer = _buyers[turnIdx % _buyers.Count];
            turnIdx++;

            buyer.Dir = CharacterEntity.VectorToDir(_stagePos - buyer.SeatPos);
            buyer.IsStepping = true;
            buyer.HoldForward = true;
            // Interruptible waits return true when cut short by a click, so a click during the
            // step reaches the check below.
            if (!await WaitSecondsInterruptibleAsync(0.38f))
                break;

            // The click abandons this buyer's turn: the buyer eases back to its seat, and the next
            // iteration plays the player's bid; turnIdx has already advanced, so this buyer's turn
            // is not retried.
            if (_playerClickedBid)
            {
                buyer.HoldForward = false;
                continue;
            }

            var line = PickBuyerLine(buyer);
            // A positive delta raises the bid and makes this buyer the highest bidder; otherwise
            // only the line and a plain click sound play.
            if (buyer.BidDelta > 0)
            {
                _currentBid += buyer.BidDelta;
                _highestBidder = buyer.Name;
                RefreshTopStatus();
                SfxManager.Instance?.PlayOfficialEvent("ui_new/ui_new/ui_common_click_tick");
            }
            else
            {
                SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_click");
            }

            PopSpeech(buyer, line);
            if (!await WaitSecondsInterruptibleAsync(1.25f))
                break;

            // Releasing HoldForward makes UpdateActorMotion ease the buyer back to the seat.
            buyer.HoldForward = false;
            // 第二段停顿给队长准备下一口价。
            if (!await WaitSecondsInterruptibleAsync(0.28f))
                break;
        }

        // 买手阶段结束后再消化一次最后点击，避免玩家在“接近自动演出结束”的窗口里出价却没有反馈。
        if (_playerClickedBid && !_userClosed && !_playerWon)
        {
            _playerClickedBid = false;
            await PlayPlayerCommandingBidAsync();
        }

        // 买手阶段结束：若未被玩家收尾，主拍记账收场（仅观感收尾）
        if (!_cleanedUp && !_userClosed && !_playerWon)
        {
            // Closing line for the case where buyer turns ran out without a win or a close.
            PopSpeech(_auctioneer, "诸位既不再加价，本场便且记入账册，多谢捧场！");
            await WaitSecondsSafeAsync(1.2f);
        }
    }

    /// <summary>玩家随时点筹码：记下待出价，交由演出循环接手。</summary>
    private void OnPlayerBidDelta(long delta, bool allIn = false)
    {
        // Clicks are ignored while one is pending, so a second click before the loop reacts is
        // dropped rather than added.
        if (_cleanedUp || _isConcluding || _playerClickedBid)
            return;

        // The bid is based on the price at click time with a 500 minimum raise; e.g. 7100 current
        // plus the +1000 chip gives 8100.
        _pendingPlayerBidAmount = _currentBid + Math.Max(500L, delta);
        _pendingPlayerAllIn = allIn;
        _playerClickedBid = true;
        SfxManager.Instance?.PlayOfficialEvent("ui/ui/right_numbers");
    }

    private static float GetLeaderHeadOffsetY(PartyLeader leader)
    {
        // Reads the head height from Player.Instance, falling back to -92 when there is no player
        // body.
        var body = Player.Instance;
        if (body == null)
            return -92f;
        return body.GetBubbleHeadTopOffsetY();
    }

    /// <summary>玩家观望：队长自己开口气泡。</summary>
    private void OnPlayerPass()
    {
        // Passing only shows a leader bubble; it does not change the bid or the loop.
        if (_cleanedUp || _isConcluding)
            return;
        SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_click");
        var leader = PartyLeader.Instance;
        if (leader != null)
            BubbleManager.Instance?.Show(
                leader,
                "先瞧瞧这帮人的底气再说……",
                GetLeaderHeadOffsetY(leader) - 8f,
                false,
                false);
    }

    /// <summary>玩家出价：队长转身致意并喊价，众买手依次惊叹；达到保留价或一口压场即成交。</summary>
    private async Task<bool> PlayPlayerCommandingBidAsync()
    {
        // Disabling chips and setting _isConcluding blocks new clicks and Escape while this
        // sequence runs.
        _isConcluding = true;
        SetChipsInteractable(false);

        // The player's bid replaces the current bid outright rather than adding to it.
        var bidValue = _pendingPlayerBidAmount;
        _currentBid = bidValue;
        _highestBidder = "少侠（你）";
        RefreshTopStatus();

        var leader = PartyLeader.Instance;
        if (leader != null)
        {
            leader.CancelFollow();
            leader.StopMove();

            // The leader first glances at buyer 0, or a fixed direction when there are none, then
            // turns to the stage.
            var toFirstBuyer = _buyers.Count > 0
                ? CharacterEntity.VectorToDir(_buyers[0].Root.GlobalPosition - leader.GlobalPosition)
                : 7;
            leader.SetFacing(toFirstBuyer);
            await WaitSecondsSafeAsync(0.16f);
            if (_cleanedUp || _userClosed)
                return false;

            var toStage = CharacterEntity.VectorToDir(_stagePos - leader.GlobalPosition);
            leader.SetFacing(toStage);

            // The pack effect is used only with a nonzero uid and a non-empty pack; otherwise a
            // named effect plays if the visual registry has it, else none.
            if (_saluteUid != 0 && !string.IsNullOrEmpty(_salutePack))
                BattleEffectPlayer.SpawnPackUidEffect(leader, leader.GlobalPosition, _salutePack, _saluteUid,
                    "AuctionSaluteFx", BattleEffectType.Magic, false, _saluteOx, _saluteOy, null);
            else if (BattleVisualRegistry.Has("气疗术"))
                BattleEffectPlayer.SpawnEffectByName(leader, leader.GlobalPosition, "气疗术",
                    "AuctionSaluteFx", BattleEffectType.Magic);

            // 头顶表情高度随队长当前模型动态取值
            ClassicPanelTemplate.PlayBalloon(leader, 3, () => GetLeaderHeadOffsetY(leader));
            var amounCur = OfficialSkinPresets.FormatXyqCurrency(bidValue, true, false, false);
            // All-in uses the schema callout; a normal bid names the formatted amount.
            var bubble = _pendingPlayerAllIn
                ? _schema.PlayerCallout
                : $"我出 {amounCur}两！此物我志在必得，还有哪位想加？";
            BubbleManager.Instance?.Show(leader, bubble,
                GetLeaderHeadOffsetY(leader) - 12f, false, false);
        }

        if (!await WaitSecondsSafeAsync(0.32f))
            return false;

        // 所有买手退回原位并转向队长：偶数位先开口，奇数位随后接上。
        var leaderPos = leader?.GlobalPosition ?? (_stagePos + new Vector2(0f, 120f));
        // Every buyer is pulled back from stepping, shown in idle frames facing the leader, and
        // even seats speak in turn with 0.18 s gaps.
        for (var i = 0; i < _buyers.Count; i++)
        {
            var buyer = _buyers[i];
            buyer.HoldForward = false;
            buyer.Dir = CharacterEntity.VectorToDir(leaderPos - buyer.Root.GlobalPosition);
            buyer.Body.SetLayers(buyer.IdleLayers);
            buyer.Body.ShowFrame(buyer.Dir, 0);
            if (i % 2 == 0)
            {
                PopSpeech(buyer, CrowdShockLines[i % CrowdShockLines.Length]);
                await WaitSecondsSafeAsync(0.18f);
                if (_cleanedUp || _userClosed)
                    return false;
            }
        }

        // Odd seats follow with 0.14 s gaps, so speech alternates sides of the arc.
        for (var i = 1; i < _buyers.Count; i += 2)
        {
            PopSpeech(_buyers[i], CrowdShockLines[i % CrowdShockLines.Length]);
            await WaitSecondsSafeAsync(0.14f);
            if (_cleanedUp || _userClosed)
                return false;
        }

        // Win on reaching the reserve or on any all-in; e.g. 8100 against a 9500 reserve is not
        // enough, but 9600 is.
        var reached = bidValue >= _schema.ReservePrice
                      || _pendingPlayerAllIn;
        if (reached)
        {
            // Setting _playerWon ends the choreography loop and skips its closing line.
            _playerWon = true;
            if (_auctioneer != null)
            {
                _auctioneer.Dir = CharacterEntity.VectorToDir(leaderPos - _auctioneer.Root.GlobalPosition);
                _auctioneer.Body.ShowFrame(_auctioneer.Dir, 0);
                SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_check");
                var lotCur = OfficialSkinPresets.FormatXyqCurrency(bidValue, true, false, false);
                PopSpeech(_auctioneer, $"好气魄！{lotCur}两一次、两次、成交！此卷归少侠所有！");
            }

            if (_chipHintLabel != null)
                _chipHintLabel.SetContent(OfficialSkinPresets.WrapColor(
                    0xFFD966,
                    "一锤定音！全场买手已被少侠气势震服",
                    "#D"));

            await WaitSecondsSafeAsync(1.85f);
            return true;
        }

        // 不足以镇场：解锁 UI，提示再战
        _isConcluding = false;
        SetChipsInteractable(true);
        if (_auctioneer != null)
        {
            PopSpeech(_auctioneer,
                "少侠气势不凡！诸位还有要压过这一手么？");
        }

        await WaitSecondsSafeAsync(0.6f);
        // True lets the choreography continue; false means the show closed during the reply.
        return !_cleanedUp && !_userClosed;
    }

    /// <summary>
    /// Skips buttons already freed, e.g. after Cleanup has freed the HUD layer.
    /// </summary>
    private void SetChipsInteractable(bool enabled)
    {
        foreach (var b in _chipButtons)
        {
            if (IsInstanceValid(b))
                b.SetDisabledState(!enabled);
        }
    }

    /// <summary>
    /// Waits on _elapsed, one frame at a time, and ends early on close, cleanup or a pending click;
    /// a click still yields true so the caller can react to it.
    /// </summary>
    private async Task<bool> WaitSecondsInterruptibleAsync(float seconds)
    {
        var end = _elapsed + seconds;
        while (!_cleanedUp && !_userClosed && !_playerClickedBid && _elapsed < end)
        {
            var tree = GetTree();
            if (tree == null)
                return false;
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        }

        return !_cleanedUp && !_userClosed;
    }

    /// <summary>
    /// Same as the interruptible wait but ignores clicks, so scripted beats like the bid reaction
    /// play in full.
    /// </summary>
    private async Task<bool> WaitSecondsSafeAsync(float seconds)
    {
        var end = _elapsed + seconds;
        while (!_cleanedUp && !_userClosed && _elapsed < end)
        {
            var tree = GetTree();
            if (tree == null)
                return false;
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        }

        return !_cleanedUp && !_userClosed;
    }

    /// <summary>
    /// Advances the cursor only when a line is used, so each buyer works through its own lines in
    /// order and wraps.
    /// </summary>
    private static string PickBuyerLine(BuyerActor buyer)
    {
        if (buyer.Lines.Length == 0)
            return "容我再看看成色……";
        var line = buyer.Lines[buyer.LineCursor % buyer.Lines.Length];
        buyer.LineCursor++;
        return line;
    }

    /// <summary>
    /// Freed actors are skipped so bubbles never attach to a dead node.
    /// </summary>
    private static void PopSpeech(BuyerActor actor, string text)
    {
        if (!GodotObject.IsInstanceValid(actor.Root))
            return;
        BubbleManager.Instance?.Show(actor.Root, text,
            actor.BubbleOffsetY, false, false);
    }

    /// <summary>
    /// 地面舞台：主拍台外圈链络环与旋转光栅弧，各买手席位以细链连向拍台；当前最高出价者的链路提亮为朱色。
    /// </summary>
    private void DrawGroundStage(Node2D canvas)
    {
        // Nothing is drawn after Cleanup, since the overlay may still get a draw call before it is
        // freed.
        if (_cleanedUp)
            return;
        var center = _stagePos;
        // pulse runs 0 to 1 at 3.2 radians per second; the fill alpha therefore ranges 26 to 44,
        // the grate alpha 150 to 230.
        float pulse = 0.5f + 0.5f * Mathf.Sin(_elapsed * 3.2f);
        canvas.DrawCircle(center, 58f, OfficialKitAssets.Rgb(0xFFD966, 26 + (int)(18f * pulse)));
        canvas.DrawArc(center, 58f, 0f, Mathf.Tau, 48, OfficialKitAssets.Rgb(0xFFD966, 200), 2f, true);
        canvas.DrawArc(center, 46f, 0f, Mathf.Tau, 40, OfficialKitAssets.Rgb(0xC8A96E, 160), 1.2f, true);
        var grate = OfficialKitAssets.Rgb(0xFFE9A8, 150 + (int)(80f * pulse));
        float rot = _elapsed * 0.9f;
        // Six 0.5-radian arcs spaced evenly around the ring, turning together at 0.9 radians per
        // second.
        for (var i = 0; i < 6; i++)
        {
            float start = rot + i * Mathf.Tau / 6f;
            canvas.DrawArc(center, 52f, start, start + 0.5f, 8, grate, 3f, true);
        }
        foreach (var buyer in _buyers)
        {
            if (buyer?.Root == null || !IsInstanceValid(buyer.Root))
                continue;
            // Only a buyer whose name matches the highest bidder gets the red, thicker link; the
            // player label matches none.
            bool leading = string.Equals(buyer.Name, _highestBidder, StringComparison.Ordinal);
            var link = leading ? OfficialKitAssets.Rgb(0xFF4D4D, 200) : OfficialKitAssets.Rgb(0xC8A96E, 110);
            canvas.DrawLine(buyer.SeatPos, center, link, leading ? 2.4f : 1.2f, true);
            canvas.DrawArc(buyer.SeatPos, 18f, 0f, Mathf.Tau, 24, link, 1.5f, true);
        }
    }

    /// <summary>
    /// Eases the actor between seat and step position, switching to walk layers while moving and
    /// back to idle on arrival, then advances the frame.
    /// </summary>
    private void UpdateActorMotion(BuyerActor? actor, float dt)
    {
        if (actor == null || !GodotObject.IsInstanceValid(actor.Root))
            return;

        var target = actor.HoldForward ? 1f : 0f;
        // Within 0.02 of the target counts as arrived, which avoids swapping layers on tiny
        // residual movement.
        if (Mathf.Abs(actor.MoveProgress - target) > 0.02f)
        {
            actor.MoveProgress = Mathf.MoveToward(actor.MoveProgress, target, dt * 2.8f);
            actor.Root.Position = actor.SeatPos.Lerp(actor.ForwardPos, actor.MoveProgress);
            if (!actor.IsStepping && actor.WalkLayers.Count > 0)
            {
                actor.Body.SetLayers(actor.WalkLayers);
                actor.IsStepping = true;
                actor.Frame = 0;
            }
        }
        else
        {
            // On arrival the position snaps exactly to the seat or step point.
            actor.Root.Position = actor.HoldForward ? actor.ForwardPos : actor.SeatPos;
            if (actor.IsStepping)
            {
                actor.Body.SetLayers(actor.IdleLayers);
                actor.IsStepping = false;
                actor.Frame = 0;
            }
        }

        actor.FrameTimer += dt;
        // Walk frames advance every 0.095 s, idle frames every 0.145 s.
        var interval = actor.IsStepping ? 0.095f : 0.145f;
        if (actor.FrameTimer >= interval)
        {
            actor.FrameTimer = 0f;
            // Frame count is kept at least 1 so the modulo never divides by zero.
            var count = Math.Max(1, actor.Body.FrameNum);
            actor.Frame = (actor.Frame + 1) % count;
        }

        actor.Body.ShowFrame(actor.Dir, actor.Frame);
    }

    /// <summary>
    /// Tries a fixed list of offsets around a point 118 px above the leader, keeping the first one
    /// whose grid cell is in the region and not solid.
    /// </summary>
    private Vector2 PickOpenStageOrigin(Vector2 leaderPos)
    {
        var anchor = leaderPos + new Vector2(0f, PedestalYOffset);
        // Without a pathfinding grid no cell test is possible, so only the margin clamp applies.
        var grid = SceneManager.Instance?.MapParser?.AstarGrid;
        var region = SceneManager.Instance?.MapParser?.GridRegion ?? default;

        if (grid == null)
            return ClampToWalkableMap(anchor, leaderPos);

        foreach (var (ox, oy, _) in CandidateOffsets)
        {
            var pos = ClampToWalkableMap(anchor + new Vector2(ox, oy), leaderPos);
            // Grid cells are 20 px; e.g. a position of (412, 305) maps to cell (21, 15) after
            // rounding.
            var cell = new Vector2I(
                (int)Math.Round(pos.X / 20f),
                (int)Math.Round(pos.Y / 20f));
            if (!region.HasPoint(cell))
                continue;
            if (grid.IsPointSolid(cell))
                continue;
            return pos;
        }

        // When every candidate is blocked, the clamped anchor is used even if it is on a solid
        // cell.
        return ClampToWalkableMap(anchor, leaderPos);
    }

    private static Vector2 ClampToWalkableMap(Vector2 pos, Vector2 fallback)
    {
        // Keeps a position inside map margins of 64 px, or 80 px at the top.
        var size = SceneManager.Instance?.MapParser?.MapSize ?? Vector2.Zero;
        // An unknown or tiny map (under 100 px on either axis) leaves the position unclamped.
        if (size.X < 100f || size.Y < 100f)
            return pos;

        // e.g. on a 2000×1500 map, (30, 1490) becomes (64, 1436).
        var x = Mathf.Clamp(pos.X, 64f, size.X - 64f);
        var y = Mathf.Clamp(pos.Y, 80f, size.Y - 64f);
        if (float.IsNaN(x) || float.IsNaN(y))
            return fallback;
        return new Vector2(x, y);
    }

    /// <summary>
    /// Returns the first candidate with idle frames; an empty pair of lists means nothing loaded.
    /// </summary>
    private static (List<WasReader> Idle, List<WasReader> Walk) ResolveValidNpcLayers(
        string model,
        bool allowFallback = true)
    {
        // 先试传入的模型；允许兜底时再依次尝试常见官服 NPC。
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(model))
            candidates.Add(model.Trim());
        if (allowFallback)
        {
            candidates.Add("官服NPC_陈员外");
            candidates.Add("官服NPC_杂货店老板");
            candidates.Add("官服NPC_罗道人");
            candidates.Add("官服NPC_驿站老板");
            candidates.Add("官服NPC_马副将");
            candidates.Add("官服NPC_魏征");
        }

        foreach (var raw in candidates)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            // Both the stem and the raw name are tried, so "foo" and "foo_普通" can each reach the
            // other's assets.
            var stem = raw.EndsWith("_普通", StringComparison.Ordinal)
                ? raw[..^3]
                : raw;

            // 拍卖群演优先走已统一的 NPC 模型中心，只有 NPC 资源缺站立图时再兜底 hero、pet_codex 或旧的本地 .was 补入口。
            if (OfficialModelLoader.TryLoadOverworld(
                    new[]
                    {
                        $"npc:{stem}",
                        stem,
                        raw,
                        $"{raw}_普通",
                        $"pet_codex:{stem}",
                        $"hero:{stem}",
                    },
                    out var loaded))
            {
                // Walk may be missing from the loaded model, in which case an empty list is
                // returned instead.
                var idle = loaded.Idle.ToCompositeLayers();
                var walk = loaded.Walk?.ToCompositeLayers() ?? new List<WasReader>();
                return (idle, walk);
            }

            // Older per-model animation sets are tried next, with a waiting animation used when no
            // standing one exists.
            var fallbackAnimationId = BattleUnitModel.ResolveAllowedNonHdDir(raw)
                                      ?? BattleUnitModel.ResolveAllowedNonHdDir($"{stem}_普通");
            if (fallbackAnimationId != null)
            {
                var idle = LayeredWasStack.LoadLayers(fallbackAnimationId, "站立");
                if (idle.Count == 0)
                    idle = LayeredWasStack.LoadLayers(fallbackAnimationId, "待机");
                var walk = LayeredWasStack.LoadLayers(fallbackAnimationId, "行走");
                // A set without idle frames is rejected so the next candidate gets a chance.
                if (idle.Count > 0)
                {
                    return (idle, walk);
                }
            }
        }

        // Callers check Idle.Count to tell this empty result apart.
        return (new List<WasReader>(), new List<WasReader>());
    }

    private static AuctionSchema ParseSchema(PresentItemDto item)
    {
        // Starts from defaults and overrides only fields present with non-empty strings or
        // positive numbers.
        var defaults = DefaultSchema();
        if (!item.Params.TryGetValue("auction_schema", out var json)
            || string.IsNullOrWhiteSpace(json))
        {
            return defaults;
        }

        try
        {
            // Parse errors, and GetString on a non-string value, throw into the catch below.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return defaults;

            if (root.TryGetProperty("title", out var title)
                && title.GetString() is { Length: > 0 } titleText)
                defaults.Title = titleText;
            if (root.TryGetProperty("lot_name", out var lot)
                && lot.GetString() is { Length: > 0 } lotText)
                defaults.LotName = lotText;
            // Non-positive or non-integer prices are ignored and the default is kept.
            if (root.TryGetProperty("start_price", out var sp) && sp.TryGetInt64(out var startPrice)
                && startPrice > 0)
                defaults.StartPrice = startPrice;
            if (root.TryGetProperty("reserve_price", out var rp) && rp.TryGetInt64(out var reservePrice)
                && reservePrice > 0)
                defaults.ReservePrice = reservePrice;
            if (root.TryGetProperty("player_callout", out var callout)
                && callout.GetString() is { Length: > 0 } calloutText)
                defaults.PlayerCallout = calloutText;

            if (root.TryGetProperty("auctioneer", out var auc) && auc.ValueKind == JsonValueKind.Object)
            {
                if (auc.TryGetProperty("name", out var np)
                    && np.GetString() is { Length: > 0 } aucName)
                    defaults.AuctioneerName = aucName;
                if (auc.TryGetProperty("title", out var tp)
                    && tp.GetString() is { Length: > 0 } aucTitle)
                    defaults.AuctioneerTitle = aucTitle;
                if (auc.TryGetProperty("model", out var mp)
                    && mp.GetString() is { Length: > 0 } aucModel)
                    defaults.AuctioneerModel = aucModel;
                if (auc.TryGetProperty("opening_line", out var op)
                    && op.GetString() is { Length: > 0 } aucOpening)
                    defaults.OpeningLine = aucOpening;
            }

            if (root.TryGetProperty("buyers", out var buyers) && buyers.ValueKind == JsonValueKind.Array)
            {
                var list = new List<BuyerSpec>();
                foreach (var bEl in buyers.EnumerateArray())
                {
                    if (bEl.ValueKind != JsonValueKind.Object)
                        continue;
                    // Missing buyer fields get defaults; a missing or non-int32 bid_delta becomes
                    // 500.
                    var spec = new BuyerSpec
                    {
                        Name = bEl.TryGetProperty("name", out var bn) ? bn.GetString() ?? "买手" : "买手",
                        Title = bEl.TryGetProperty("title", out var bt) ? bt.GetString() ?? "" : "",
                        Model = bEl.TryGetProperty("model", out var bm) ? bm.GetString() ?? "赌徒" : "赌徒",
                        Mood = bEl.TryGetProperty("mood", out var mo) ? mo.GetString() ?? "加注" : "加注",
                        BidDelta = bEl.TryGetProperty("bid_delta", out var bd) && bd.TryGetInt32(out var d) ? d : 500,
                    };
                    // Empty and null line entries are dropped; an empty result leaves the buyer
                    // with the fixed hesitation line.
                    if (bEl.TryGetProperty("lines", out var lines) && lines.ValueKind == JsonValueKind.Array)
                    {
                        var arr = new List<string>();
                        foreach (var line in lines.EnumerateArray())
                        {
                            var ls = line.GetString();
                            if (!string.IsNullOrEmpty(ls))
                                arr.Add(ls);
                        }

                        spec.Lines = arr.ToArray();
                    }

                    list.Add(spec);
                }

                // An empty or all-invalid buyer array keeps the default buyers.
                if (list.Count > 0)
                    defaults.Buyers = list;
            }
        }
        catch (Exception ex)
        {
            // Fields set before the failure stay applied; the rest keep default values.
            GameLog.D($"[WorldAuction] 解析 auction_schema 失败，使用默认剧本: {ex.Message}");
        }

        // 至少保留 6 位买手，保证站立队列足够合理
        if (defaults.Buyers.Count < 6)
        {
            // Fills up to six buyers from the default list, skipping names already present, so
            // seats are filled even when the schema lists fewer.
            foreach (var b in DefaultSchema().Buyers)
            {
                if (defaults.Buyers.Count >= 6)
                    break;
                if (!defaults.Buyers.Exists(x => string.Equals(x.Name, b.Name, StringComparison.Ordinal)))
                    defaults.Buyers.Add(b);
            }
        }

        return defaults;
    }

    /// <summary>
    /// Two default buyers have a zero BidDelta, so their turns are lines only.
    /// </summary>
    private static AuctionSchema DefaultSchema() => new()
    {
        AuctioneerModel = "官服NPC_陈员外",
        Buyers = new List<BuyerSpec>
        {
            new()
            {
                Name = "西域商客",
                Title = "压价试探",
                Model = "官服NPC_驿站老板",
                Mood = "压价",
                BidDelta = 0,
                Lines = new[] { "这残卷边角都焦了，四千两封顶，多一文不给！", "算了，四千五百两，权当买个纸墨香罢！" },
            },
            new()
            {
                Name = "狂刀护院",
                Title = "豪气加注",
                Model = "官服NPC_威震天",
                Mood = "加注",
                BidDelta = 600,
                Lines = new[] { "少磨叽！我家爷加六百两，闲人退散！", "哼，谁敢再举牌？我再往上垫五百两！" },
            },
            new()
            {
                Name = "镇北校尉",
                Title = "志在必得",
                Model = "官服NPC_马副将",
                Mood = "加注",
                BidDelta = 900,
                Lines = new[] { "军情残图，再加九百两！", "区区银钱何足挂齿，继续加码！" },
            },
            new()
            {
                Name = "绣坊东家",
                Title = "精打细算",
                Model = "官服NPC_万圣公主",
                Mood = "犹豫",
                BidDelta = 0,
                Lines = new[] { "啧……再往上就要动下个月绸缎本钱了，容我盘算盘算……", "这么多人争，莫不是里头真藏着宝图？" },
            },
            new()
            {
                Name = "寒门举子",
                Title = "咬牙跟注",
                Model = "官服NPC_魏征",
                Mood = "加注",
                BidDelta = 500,
                Lines = new[] { "学生虽贫，典了玉佩也要再加五百两！", "这笔墨真迹岂能落入粗人之手！" },
            },
            new()
            {
                Name = "游方道人",
                Title = "暗中压价",
                Model = "官服NPC_罗道人",
                Mood = "压价",
                BidDelta = 700,
                Lines = new[] { "此物沾了阴阳晦气，贫道出七百两替诸位收了罢。", "执迷不悟……贫道再加一手便是。" },
            },
        },
    };

    /// <summary>
    /// Frees every spawned node and unsubscribes; the flag set first makes repeat calls return at
    /// once and stops all loops and drawing.
    /// </summary>
    private void Cleanup()
    {
        if (_cleanedUp)
            return;
        _cleanedUp = true;

        if (SceneManager.Instance != null)
            SceneManager.Instance.SceneChanged -= OnSceneChanged;

        if (_auctioneer != null && IsInstanceValid(_auctioneer.Root))
            _auctioneer.Root.QueueFree();
        _auctioneer = null;

        foreach (var buyer in _buyers)
        {
            if (IsInstanceValid(buyer.Root))
                buyer.Root.QueueFree();
        }

        // Lists are cleared so _Process and DrawGroundStage see no actors if called before this
        // node is gone.
        _buyers.Clear();
        _chipButtons.Clear();

        if (_groundOverlay != null && IsInstanceValid(_groundOverlay))
            _groundOverlay.QueueFree();
        _groundOverlay = null;

        if (_hudLayer != null && IsInstanceValid(_hudLayer))
            _hudLayer.QueueFree();
        _hudLayer = null;
    }
}
