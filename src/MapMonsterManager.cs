/*
 * Keeps the client's map monsters in step with server pushes for the bound map, and walks each one
 * locally toward its last server position. BindScene records the map id and the YSort and shadow
 * parents, clears the old map and makes sure the push handler is registered. OnSync then drops
 * pushes for other maps, and either rebuilds everything or applies spawns, moves and removals.
 * Each MapMonsterEntity owns its node, its shadow, its head labels and its layered animation.
 * _Process ticks every entity each frame except during battle, and narrative isolation hides
 * entities without removing them.
 */
using DORSAREN.Autoload;
using DORSAREN.Net;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using System;
using System.Collections.Generic;

/// <summary>
/// 明雷怪物客户端 · 收 MapMonster.sync(Push) 增量同步，本地独立行走（服务权威 · 客户端仅视觉）。
/// 单例挂 WorldMapPage，绑定当前地图 YSortRoot+ShadowLayer。地图切换时 ClearAll 清掉旧图怪物。
/// 挂载时注册推送回调，推送回调中直接操作节点。
/// </summary>
public partial class MapMonsterManager : Node
{
    /// <summary>
    /// Set in _Ready, so the last instance to become ready is the one that is reachable.
    /// </summary>
    public static MapMonsterManager Instance { get; private set; }

    /// <summary>本地客户端视觉怪物实体（服务权威 · 客户端本地行走）.</summary>
    public sealed class MapMonsterEntity
    {
        public Node2D Node { get; }   // 挂子树的根；其动画/头顶子节点都挂在它下面
        public long Id { get; }
        public string ModelId { get; }
        public Rect2 HitRect { get; private set; }

        public RichTextDisplay HeadNameLabel => _headName;
        public RichTextDisplay HeadTitleLabel => _headTitle;

        private LayeredWasStack _body;
        private Sprite2D _shadow;    // 自挂影子
        private RichTextDisplay _headName;   // 名字
        private RichTextDisplay _headTitle;  // 称谓
        private string _lastName, _lastTitle;
        private List<WasReader> _idleLayers;
        private List<WasReader> _walkLayers;   // 地图明雷世界图行走帧（非移动显站立帧）
        private bool _bodyShowingWalk;
        private int _dir;
        private int _frame;
        private float _animAccum;
        private const float FrameInterval = 0.12f;   // ≈8.3 fps

        /// <summary>移动速度(像素/秒).</summary>
        private const float MoveSpeed = 60f;
        /// <summary>
        /// Within 1.5 px of the target the mob snaps onto it and stops walking, so sub-pixel
        /// remainders never keep _moving true.
        /// </summary>
        private const float ArriveEps = 1.5f;
        private Vector2 _target;
        private Vector2 _exactPos;  // 精确位置（float · 不 round）· 避免每帧 round 掉残差
        private bool _moving;
        /// <summary>
        /// Starts facing down and is blended toward each new heading in Tick, so facing changes
        /// gradually.
        /// </summary>
        private Vector2 _smoothedDir = Vector2.Down;

        private const float LABEL_BASE_Y = 10f;
        private const float LABEL_LINE_GAP = 15f;

        public MapMonsterEntity(long id, string modelId, string name, string title, int level,
            List<WasReader> idleLayers, List<WasReader> walkLayers, Vector2 pos, Node2D shadowLayer)
        {
            Id = id;
            ModelId = modelId ?? string.Empty;
            // Null layer lists become empty lists, so later Count checks need no null guards.
            _idleLayers = idleLayers ?? new List<WasReader>();
            _walkLayers = walkLayers ?? new List<WasReader>();
            _target = pos;
            _exactPos = pos;
            Node = new Node2D { Name = $"Mob_{id}" };

            // 自挂影子（跟随怪物世界坐标 · 下移 4）
            if (shadowLayer != null)
            {
                _shadow = ShadowResource.MakeShadowSprite(Vector2.Zero);
                if (_shadow != null)
                {
                    _shadow.Name = "MobShadow";
                    shadowLayer.AddChild(_shadow);
                    // The shadow is parented to the shared shadow layer, not to Node, so it must
                    // be moved and freed separately; it starts at the rounded spawn point, 4 px
                    // lower.
                    _shadow.GlobalPosition = pos.Round() + new Vector2(0f, 4f);
                }
            }

            _body = new LayeredWasStack(Node, "MobLayer");
            // Idle layers are preferred at spawn; with no idle layers the walk set is shown and
            // _bodyShowingWalk is set to match, so ShowFrame's switch check starts from the real
            // state.
            _body.SetLayers(_idleLayers.Count > 0 ? _idleLayers : _walkLayers);
            _bodyShowingWalk = _idleLayers.Count == 0 && _walkLayers.Count > 0;
            ShowFrame();

            UpdateHeadLabels(name, title);
        }

        // ============================================================
        // D26: 异步 HD 层翻转后 · 不建新实体 · 就地换层图。
        // ============================================================
        /// <summary>就地替换待机/行走层图.</summary>
        public void UpdateLayers(List<WasReader> idleLayers, List<WasReader> walkLayers)
        {
            _idleLayers = idleLayers ?? new List<WasReader>();
            _walkLayers = walkLayers ?? new List<WasReader>();
            _frame = 0;
            // The set is chosen from the current moving state right away, with the same fallback
            // as ShowFrame: walk when moving, otherwise idle, otherwise walk.
            _bodyShowingWalk = _moving && _walkLayers.Count > 0;
            var bodyLayers = _bodyShowingWalk
                ? _walkLayers
                : (_idleLayers.Count > 0 ? _idleLayers : _walkLayers);
            _body?.SetLayers(bodyLayers);
            ShowFrame();
        }

        /// <summary>
        /// 头顶显示：称谓在上、名字在下。
        /// Id&gt;10亿 = 玩家队友 / 称谓空的野怪不建头顶标签。
        /// </summary>
        public void UpdateHeadLabels(string name, string title)
        {
            // Ids up to one billion with a blank title return here first, so no labels are built
            // and any existing ones stay as they are.
            if (Id <= 1_000_000_000L && string.IsNullOrWhiteSpace(title)) return;
            string n = name ?? string.Empty;
            string t = CharacterEntity.NormalizeOfficialTitleMarkup(title);
            // Rebuilding is skipped when neither normalized text changed; the first call always
            // proceeds because the cached values start null.
            if (n == _lastName && t == _lastTitle) return;
            _lastName = n;
            _lastTitle = t;

            // Old labels are detached at once and then queued for freeing, so they never sit
            // beside the new ones on the node.
            if (_headName != null)
            {
                if (_headName.GetParent() == Node) Node.RemoveChild(_headName);
                _headName.QueueFree();
                _headName = null;
            }
            if (_headTitle != null)
            {
                if (_headTitle.GetParent() == Node) Node.RemoveChild(_headTitle);
                _headTitle.QueueFree();
                _headTitle = null;
            }

            bool hasTitle = !string.IsNullOrEmpty(t);
            bool hasName = !string.IsNullOrEmpty(n);
            if (hasTitle)
            {
                var titleLabel = CharacterEntity.MakeHeadRich(16, ClassicColorRules.OFFICIAL_LABEL_TITLE);
                titleLabel.Name = "HeadTitle";
                Node.AddChild(titleLabel);
                titleLabel.SetText(t);   // 单行 · 一次设置互不覆盖 · 无换行标记
                // Centres the label on the mob: a title 50 px wide gets x = -25.
                titleLabel.Position = new Vector2(Mathf.Round(-titleLabel.ContentWidth / 2f), LABEL_BASE_Y);
                _headTitle = titleLabel;
            }
            if (hasName)
            {
                var nameLabel = CharacterEntity.MakeHeadRich(16, ClassicColorRules.OFFICIAL_LABEL_NPC);
                nameLabel.Name = "HeadName";
                Node.AddChild(nameLabel);
                nameLabel.SetText(n);    // 单行 · 一次设置互不覆盖 · 无换行标记
                // The name goes under the title when both exist (y 25), otherwise it takes the
                // first line (y 10).
                nameLabel.Position = new Vector2(Mathf.Round(-nameLabel.ContentWidth / 2f),
                    hasTitle ? LABEL_BASE_Y + LABEL_LINE_GAP : LABEL_BASE_Y);
                _headName = nameLabel;
            }
        }

        /// <summary>
        /// Only the goal changes; Tick walks there at MoveSpeed instead of jumping.
        /// </summary>
        public void SetTarget(Vector2 t) => _target = t;

        /// <summary>
        /// The shadow is freed on its own because it is not a child of Node.
        /// </summary>
        public void Destroy()
        {
            _shadow?.QueueFree();
            Node?.QueueFree();
        }

        /// <summary>
        /// 叙事播放期往返显隐 · 只动已建实体子树（根 Node + 自挂影子）· 不增删 _mobs /
        /// 不 ClearAll · SetNarrativeIsolated true/false 成对调用（对称恢复）.
        /// 隐藏后 _Process 每帧 Tick 本地行走仍跑（隐形行走 · 收光返回时实体已就位）.
        /// </summary>
        public void SetVisible(bool visible)
        {
            Node.Visible = visible;
            if (_shadow != null) _shadow.Visible = visible;
        }

        // 每帧以 MoveSpeed 向 target 移动
        public void Tick(double delta)
        {
            // 漂移校准：本地逻辑与渲染漂开 > 4px 才以渲染为基回拉.
            if (_exactPos.DistanceTo(Node.GlobalPosition) > 4f)
                _exactPos = Node.GlobalPosition;
            var diff = _target - _exactPos;
            float dist = diff.Length();
            if (dist > ArriveEps)
            {
                _moving = true;
                // Example: at 60 px/s and a delta of 0.016 the mob advances 0.96 px. Min caps the
                // step at the remaining distance, so it never overshoots.
                float step = Mathf.Min(dist, MoveSpeed * (float)delta);
                var dir = diff / dist;
                _exactPos += dir * step;  // float 积分 · 不 round · 避免停顿
                Node.GlobalPosition = _exactPos.Round();
                // The smoothed heading moves 30% toward the new direction each tick, so one
                // off-angle step does not flip the facing that VectorToDir picks.
                _smoothedDir = _smoothedDir.Lerp(dir, 0.3f);
                _dir = CharacterEntity.VectorToDir(_smoothedDir.Normalized());

                // 影子跟随（下移 4）
                if (_shadow != null) _shadow.GlobalPosition = Node.GlobalPosition + new Vector2(0f, 4f);
            }
            else
            {
                _moving = false;
                // Snaps exactly onto the target once inside ArriveEps. This also clears _moving,
                // so ShowFrame switches back to the idle layers.
                _exactPos = _target;
                Node.GlobalPosition = _exactPos.Round();
                // 影子静止也跟随（下移 4）
                if (_shadow != null) _shadow.GlobalPosition = Node.GlobalPosition + new Vector2(0f, 4f);
            }

            // The frame clock runs whether or not the mob moves. Subtracting the interval keeps
            // the remainder, and at most one frame advances per tick, even after a long delta.
            _animAccum += (float)delta;
            if (_animAccum >= FrameInterval)
            {
                _animAccum -= FrameInterval;
                _frame++;
                ShowFrame();
            }
        }

        private void ShowFrame()
        {
            if (_body == null) return;
            // Walk layers are used only while moving and when they exist. Otherwise idle layers
            // are used, falling back to walk layers when there are no idle ones.
            bool wantWalk = _moving && _walkLayers.Count > 0;
            if (wantWalk != _bodyShowingWalk)
            {
                _bodyShowingWalk = wantWalk;
                var bodyLayers = wantWalk
                    ? _walkLayers
                    : (_idleLayers.Count > 0 ? _idleLayers : _walkLayers);
                _body.SetLayers(bodyLayers);
            }

            // With no layers nothing is drawn and HitRect keeps its previous value, which starts
            // empty, so such a mob cannot be hit.
            if (!_body.HasLayers) return;

            _body.ShowFrame(_dir, _frame);
            var was = _body.Main;
            // Direction and frame wrap to the main layer's counts: facing 6 on a 4-direction sheet
            // uses direction 2, and frame 13 on a 5-frame sheet uses frame 3.
            int wasDir = _dir % was.DirectionNum;
            var fd = was.GetFrame(wasDir, _frame % was.FrameNum);
            if (fd != null && fd.Value.Img != null)
                UpdateHitRect(fd.Value.Img.GetWidth(), fd.Value.Img.GetHeight(), fd.Value.X, fd.Value.Y);
        }

        private void UpdateHitRect(int w, int h, int ox, int oy)
        {
            var pos = Node.GlobalPosition;
            // Subtracts the frame's draw offset from the world position: position (100, 200),
            // offset (30, 60) and a 64x80 image give a rect at (70, 140) of size 64x80. It is
            // refreshed only in ShowFrame, so between frames it trails a moving mob.
            HitRect = new Rect2(pos.X - ox, pos.Y - oy, w, h);
        }
    }

    private readonly Dictionary<long, MapMonsterEntity> _mobs = new();
    // 叙事播放期间快照每只怪可见性 · 收光回灌恢复（精确，不整体覆盖）
    private readonly Dictionary<long, bool> _narrativeSavedVis = new();
    private Node2D _ySort;
    private Node2D _shadowLayer;  // YSortRoot 的影子子层
    /// <summary>
    /// OnSync accepts pushes only for this map id; it is 0 until BindScene sets it.
    /// </summary>
    private int _boundMap;
    private bool _registered;
    /// <summary>
    /// True between SetNarrativeIsolated(true) and SetNarrativeIsolated(false); AddMob also reads
    /// it to hide mobs that spawn in that time.
    /// </summary>
    private bool _narrativeIsolated;

    public override void _Ready()
    {
        Instance = this;
        TryRegisterPush();
    }

    public override void _Process(double delta)
    {
        // 战斗中不驱动明雷怪
        if (SceneManager.Instance?.IsInBattle == true)
            return;

        if (_mobs.Count == 0) return;
        foreach (var m in _mobs.Values)
            m.Tick(delta);
    }

    /// <summary>注册推送回调 · 已注册则跳过 · 供重连后复位调用.</summary>
    public void TryRegisterPush()
    {
        if (_registered) return;
        var auto = NetworkAutoload.Instance;
        // Returning without setting _registered lets BindScene or a later call retry once the
        // network autoload exists.
        if (auto == null) return;
        auto.RegisterPushHandler<MapMonsterSyncDto>(
            "map_monster_sync",
            OnSync);
        _registered = true;
        GameLog.D("[明雷·client] 注册 MapMonsterSync 推送回调 OK");
    }

    /// <summary>进地图场景 ready 后调用（先 ClearAll 清旧图 · 再注册 Push）。</summary>
    public void BindScene(int mapId, Node2D ySort, Node2D shadowLayer)
    {
        // The fields are set before ClearAll and before registration, so any later push is
        // filtered against the new map and parented under the new YSort.
        _ySort = ySort;
        _shadowLayer = shadowLayer;
        _boundMap = mapId;
        ClearAll();                       // 切地图 = 清旧图所有怪物
        TryRegisterPush();                // 重进地图复位 Push
        GameLog.D($"[明雷·client] BindScene · map={mapId} ySort={(ySort == null ? "NULL" : "OK")} shadow={(shadowLayer == null ? "NULL" : "OK")}");
    }

    /// <summary>清除全部怪物 · 地图切换/退出地图时调.</summary>
    public void ClearAll()
    {
        foreach (var m in _mobs.Values)
            m.Destroy();
        _mobs.Clear();
        // The saved narrative visibility is dropped too, because the ids it refers to are gone.
        _narrativeSavedVis.Clear();
    }

    /// <summary>
    /// 叙事播放整段隔离开关 — 进入时快照每只怪可见性并隐藏 / 退出时灌回恢复.
    /// 只动已建实体子树（MapMonsterEntity.SetVisible）· 不增删 _mobs / 不 ClearAll.
    /// </summary>
    public void SetNarrativeIsolated(bool isolated)
    {
        // Repeated calls with the same value do nothing, so the snapshot is taken once per entry.
        if (_narrativeIsolated == isolated) return;
        _narrativeIsolated = isolated;
        if (isolated)
        {
            // 进演出：快照每只怪当前可见性 · 然后全隐
            _narrativeSavedVis.Clear();
            foreach (var (id, m) in _mobs)
            {
                // Entities whose node is already freed are skipped and get no snapshot.
                if (m.Node != null && GodotObject.IsInstanceValid(m.Node))
                {
                    _narrativeSavedVis[id] = m.Node.Visible;
                    m.SetVisible(false);
                }
            }
            // 不 ClearAll（隐藏态也驱 Tick · 收光返回同实体仍在位）
        }
        else
        {
            // 收光：灌回快照可见性（无快照的新怪物默认可见）
            foreach (var (id, m) in _mobs)
            {
                if (m.Node != null && GodotObject.IsInstanceValid(m.Node))
                {
                    bool v = _narrativeSavedVis.TryGetValue(id, out var sv) ? sv : true;
                    m.SetVisible(v);
                }
            }
            _narrativeSavedVis.Clear();
        }
    }

    /// <summary>命中检测（世界坐标落在某明雷怪 HitRect 内 → 取其 Id）。</summary>
    public bool TryGetMobAt(Vector2 worldPos, out long id)
    {
        // HitRects are in world space, so worldPos must be too. When rects overlap, the first
        // match in dictionary enumeration order wins.
        foreach (var kv in _mobs)
        {
            if (kv.Value.HitRect.HasPoint(worldPos))
            {
                id = kv.Key;
                return true;
            }
        }
        id = 0;
        return false;
    }

    /// <summary>查明雷怪当前位置。</summary>
    public bool TryGetMobPos(long id, out Vector2 pos)
    {
        if (_mobs.TryGetValue(id, out var m))
        {
            // Returns the rounded render position, not the unrounded walking position.
            pos = m.Node.GlobalPosition;
            return true;
        }
        pos = Vector2.Zero;
        return false;
    }

    /// <summary>本地即时消失（点击入战时 · 服务端推送才是权威收口）。</summary>
    public void RemoveLocal(long id)
    {
        // A later server Removed entry for the same id finds nothing here and is ignored.
        if (_mobs.TryGetValue(id, out var m))
        {
            m.Destroy();
            _mobs.Remove(id);
        }
    }

    /// <summary>
    /// 推送回调 · Full=true 全量替换 / false 增量。
    /// </summary>
    private void OnSync(MapMonsterSyncDto dto)
    {
        if (dto == null) return;
        // A push is dropped when it names a different map from the last BindScene, and also when
        // no YSort parent is bound.
        if (dto.MapId != _boundMap)
        {
            GameLog.D($"[明雷·client] 跳非当前图推送 · dto.map={dto.MapId} bound={_boundMap}");
            return;
        }
        if (_ySort == null)
        {
            GameLog.E("[明雷·client] OnSync · _ySort=NULL · 跳");
            return;
        }

        // 收怪物模型绑定
        BaseModelHd.Ingest(dto.ModelBindings);

        // Model bindings are ingested before this branch, so every AddMob below comes after them.
        // A full push replaces the whole set; an incremental one applies spawns, then moves, then
        // removals, so an id spawned and removed in one push ends up removed.
        if (dto.Full)
        {
            // 全量替换
            ClearAll();
            foreach (var m in dto.Spawned)
                AddMob(m);
            GameLog.D($"[明雷·client] 全量下发 · map={dto.MapId} 怪={dto.Spawned.Count}");
        }
        else
        {
            // 增量
            foreach (var m in dto.Spawned)
                AddMob(m);
            // Moves for ids not held here are ignored; a known mob walks to the new point rather
            // than jumping there.
            foreach (var m in dto.Moved)
            {
                if (_mobs.TryGetValue(m.Id, out var exist))
                    exist.SetTarget(new Vector2(m.X, m.Y));
            }
            foreach (var id in dto.Removed)
            {
                if (_mobs.TryGetValue(id, out var rm))
                {
                    rm.Destroy();
                    _mobs.Remove(id);
                }
            }
            // Pushes that only move mobs are not logged.
            if (dto.Spawned.Count > 0 || dto.Removed.Count > 0)
                GameLog.D($"[明雷·client] 增量 · +{dto.Spawned.Count} ~{dto.Moved.Count} -{dto.Removed.Count} · 现存={_mobs.Count}");
        }
    }

    private void AddMob(MapMonsterDto m)
    {
        // EntityKey · 取不到时回退 "monster:" + model
        var entityKey = m.ModelView?.EntityKey ?? ("monster:" + m.Model);
        BaseModelHd.IngestView(m.ModelView, null, false);
        // D27：下行 ModelView 登记 ModelId 别名
        BaseModelHd.RegisterEntityAlias(m.Model, m.ModelView);
        // A repeat spawn for a known id only updates its target and labels. The entity is rebuilt
        // only when a non-empty incoming model differs, by ordinal comparison, from the stored
        // one.
        if (_mobs.TryGetValue(m.Id, out var existing))
        {
            if (!string.IsNullOrEmpty(m.Model)
                && !string.Equals(existing.ModelId, m.Model, StringComparison.Ordinal))
            {
                existing.Destroy();
                _mobs.Remove(m.Id);
            }
            else
            {
                existing.SetTarget(new Vector2(m.X, m.Y));
                existing.UpdateHeadLabels(m.Name, m.Title);
                return;
            }
        }

        // D26：HD 已落盘 → stand/walk 分层；
        // 缺包 → placeholder + 就绪后就地更新层图（实体不重建）。
        MapMonsterEntity created = null;
        // The ready callback captures created, which is assigned only after ResolveMobWas returns.
        // If the callback fires before that, or after the node is freed, it does nothing;
        // otherwise it re-resolves and swaps layers in place, keeping position and labels.
        var idle = ResolveMobWas(entityKey, m.Model, out var walk, () =>
        {
            if (created == null || !GodotObject.IsInstanceValid(created.Node)) return;
            var idle2 = ResolveMobWas(entityKey, m.Model, out var walk2, null);
            created.UpdateLayers(idle2, walk2);
        });

        var pos = new Vector2(m.X, m.Y);
        created = new MapMonsterEntity(m.Id, m.Model, m.Name, m.Title, m.Level, idle, walk, pos, _shadowLayer);
        // The node is added to the YSort before GlobalPosition is set, so the world position is
        // applied under its real parent.
        _ySort.AddChild(created.Node);
        created.Node.GlobalPosition = pos.Round();
        _mobs[m.Id] = created;

        // 叙事播放中途入场：隔离已开 · 这只怪落地即隐藏（收光按记录恢复）
        if (_narrativeIsolated)
        {
            // The pre-hide visibility (true for a new node) is recorded, so leaving narrative mode
            // shows the mob.
            _narrativeSavedVis[m.Id] = created.Node.Visible;
            created.SetVisible(false);
        }
    }

    /// <summary>
    /// 明雷世界图帧资源（D26）· HD 优先 stand/walk 分层 → 非 HD 白名单目录 → 绑定 token → 占位。
    /// </summary>
    /// <param name="walkLayers">out 行走层（无则空）.</param>
    private static List<WasReader> ResolveMobWas(string entityKey, string model,
        out List<WasReader> walkLayers, Action onReady)
    {
        // An empty model returns null for both lists; the entity turns both into empty lists.
        walkLayers = null;
        if (string.IsNullOrEmpty(model)) return null;
        model = model.Trim();
        // Strips the three-character _普通 suffix, so X_普通 becomes X.
        string model1 = model.EndsWith("_普通", StringComparison.Ordinal)
            ? model[..^3]
            : model;
        // The HD lookup tries the entity key, the trimmed model and then the suffix-stripped
        // model; a missing walk set becomes an empty list.
        string[] hdTries = [entityKey, model, model1];
        if (OfficialModelLoader.TryLoadOverworld(hdTries, out var hd))
        {
            walkLayers = hd.Walk?.ToCompositeLayers() ?? new List<WasReader>();
            return hd.Idle.ToCompositeLayers();
        }

        // 命中白名单非 HD 目录 → 站立（无则待机）/ 行走分层
        var allowedDir = BattleUnitModel.ResolveAllowedNonHdDir(model)
                         ?? BattleUnitModel.ResolveAllowedNonHdDir(model1 + "_普通");
        // The non-HD directory is looked up by model, then by the stripped model plus _普通, so both
        // spellings match. Idle uses 站立 frames, then 待机; with neither, the walk frames serve as
        // idle.
        if (allowedDir != null)
        {
            var idleLib = LayeredWasStack.LoadLayers(allowedDir, "站立");
            if (idleLib.Count == 0) idleLib = LayeredWasStack.LoadLayers(allowedDir, "待机");
            walkLayers = LayeredWasStack.LoadLayers(allowedDir, "行走");
            if (idleLib.Count > 0) return idleLib;
            return walkLayers;
        }

        // Binding-token fallback: the entity key is tried first, then monster: plus the stripped
        // model.
        string resolvedKey = null;
        if (!string.IsNullOrEmpty(entityKey)
            && ModelBindingClient.TryResolveToken(entityKey, out _))
            resolvedKey = entityKey;
        else if (ModelBindingClient.TryResolveToken("monster:" + model1, out _))
            resolvedKey = "monster:" + model1;
        // Only this path passes onReady, so only this kind of load can later trigger the in-place
        // layer update. It shows stand frames and has no walk set.
        if (resolvedKey != null
            && OfficialModelLoader.TryLoadOrPlaceholder(
                resolvedKey, resolvedKey, "stand", null,
                out var got, out _, onReady))
        {
            walkLayers = new List<WasReader>();
            return got.ToCompositeLayers();
        }

        // 占位贴图
        walkLayers = new List<WasReader>();
        // As a last resort, one placeholder reader is used and there are no walk layers.
        return new List<WasReader> { PlaceholderSpriteFactory.GetOrCreatePlaceholderReader() };
    }
}
