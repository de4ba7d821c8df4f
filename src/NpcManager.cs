/*
 * Spawns the map NPCs of one scene from GameData into a Y-sorted actor node, with shadows on a
 * separate ground layer, and keeps them in sync with content playback, quest markers, hover and
 * dialogue. NPCs near the camera get their appearance loaded at spawn, while distant ones are
 * created with an empty body and finished later by _Process, nearest first, under a per-frame
 * count and time budget. Each NpcEntity owns its Godot node, a layered body/weapon animation (or a
 * CharacterEntity role body that replaces it), head labels, a quest marker and a timer that steps
 * frames. ContentPlayer drives entities through the ApplyContent* methods. Shared state is the
 * static Instance, a static revision counter bumped whenever NPCs are added, removed, shown,
 * hidden or renamed, and a narrative-isolation flag that hides every NPC while remembering the
 * visibility each should return to.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Godot;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Lordemex.Client.ContentPlay;
using Lordemex.SharedLogic.Network.Dto.Content;
using Lordemex.SharedLogic.Network.Dto.Quest;
using Timer = Godot.Timer;

// ───────────────────────────────────────────────────
// NpcManager — NPC 管理器
// ───────────────────────────────────────────────────
//
//   悬停高亮：body.SetModulate(bright) + weapon.SetModulate(bright) + 头名 SetColorOverride(金色)
//   默认：体和武器均 WHITE 保持材质原色

public partial class NpcManager : Node
{
    /// <summary>
    /// Set in _Ready with no guard, so the most recent manager to enter the tree is the one
    /// NpcEntity.ApplyContentState consults for narrative isolation.
    /// </summary>
    public static NpcManager Instance { get; private set; }

    public bool IsNarrativeIsolated => _narrativeIsolated;
    /// <summary>
    /// While true, newly spawned entities and content visibility changes are recorded in
    /// _narrativeSavedVis and the NPC is kept hidden instead.
    /// </summary>
    private bool _narrativeIsolated;

    /// <summary>
    /// 当前场景的 NPC：挂在 Actors（Y 排序），阴影挂在 ShadowLayer（地面阴影层）。
    /// </summary>
    readonly List<NpcEntity> _entities = new();

    /// <summary>
    /// NPC 世界修订号（NPC 增删、显隐或显示名变化时递增）。static 以跨场景重建保持稳定。
    /// </summary>
    public static long WorldNpcRevision { get; private set; }

    /// <summary>
    /// Only increments. SpawnForScene, ClearAll and NpcEntity bump it on visibility or display-name
    /// changes, so two readings that differ mean the NPC set changed in between.
    /// </summary>
    public static void BumpWorldNpcRevision() => WorldNpcRevision++;
    /// <summary>
    /// Visibility each entity should get back when isolation ends. It is filled on isolate, on
    /// spawn during isolation and by RecordIsolatedNpcDesiredVisibility, and cleared on un-isolate
    /// and in ClearAll.
    /// </summary>
    readonly Dictionary<NpcEntity, bool> _narrativeSavedVis = new();
    /// <summary>
    /// Y-sort parent from the latest SpawnForScene. It is null after ClearAll, which makes _Process
    /// do nothing.
    /// </summary>
    Node _sceneActors;
    /// <summary>
    /// Shadow layer kept so deferred entities can create their shadow when EnsureVisual finally
    /// builds them.
    /// </summary>
    Node2D _sceneShadows;

    /// <summary>
    /// 0 after ClearAll. ApplyQuestMarkers drops any DTO whose SceneId differs from this.
    /// </summary>
    public int ActiveSceneId { get; private set; }
    /// <summary>
    /// Also checks Godot instance validity, because the actor node can be freed by a scene unload
    /// while the reference is still held.
    /// </summary>
    public bool HasActiveScene => _sceneActors is { } && GodotObject.IsInstanceValid(_sceneActors);
    public IReadOnlyList<NpcEntity> Entities => _entities;

    public override void _Ready()
    {
        Instance = this;
    }

    public override void _ExitTree()
    {
        // Tells content playback the manager left the tree; entities are not freed here.
        ContentPlayer.Instance?.NpcSceneLeft(this);
    }

    /// <summary>
    /// Scratch list reused by _Process; it is cleared at the start and end of each frame so no list
    /// is allocated per frame.
    /// </summary>
    readonly List<(NpcEntity Entity, float Score)> _pendingVisuals = new();

    /// <summary>
    /// Replaces every NPC with those of sceneId. Without an explicit shadowLayer it looks for a
    /// "ShadowLayer" sibling under ySort's parent, and the shadow may end up null.
    /// </summary>
    public void SpawnForScene(int sceneId, Node ySort, Node2D shadowLayer = null)
    {
        // ClearAll runs before the null check, so even a failed call leaves the manager empty.
        ClearAll();
        if (ySort == null)
        {
            GameLog.E("[NpcManager] ySort 为 null");
            return;
        }
        var shadow = shadowLayer ?? ySort.GetParent()?.GetNodeOrNull<Node2D>("ShadowLayer");
        _sceneActors = ySort;
        _sceneShadows = shadow;
        // ActiveSceneId is set before the GameData check, so a null Npcs list still leaves this
        // scene id active with no entities.
        ActiveSceneId = sceneId;
        var npcs = GameData.Instance?.Npcs;
        if (npcs == null) { GameLog.E("[NpcManager] GameData.Npcs 为 null"); return; }
        // NpcSceneEntering here and NpcSceneReady after the loop bracket the spawning for content
        // playback.
        ContentPlayer.Instance?.NpcSceneEntering();
        int count = 0;
        int noModel = 0;
        int noWasSkipped = 0;
        foreach (var data in npcs)
        {
            // Only NPCs of this scene with a non-empty model are created; the rest are counted for
            // the log line.
            if (data.SceneId != sceneId) continue;
            if (string.IsNullOrEmpty(data.Model)) { noModel++; continue; }
            // Data coordinates are scaled by 20 into world pixels, e.g. X=10, Y=5 becomes (200,
            // 100).
            Vector2 worldPos = new Vector2(data.X * 20f, data.Y * 20f);
            // Without a camera nothing is deferred; with one, a position outside the expanded view
            // rectangle is deferred and no appearance is loaded yet.
            bool deferVisual = FollowCamera.Instance != null &&
                               !VisualLoadBounds(FollowCamera.Instance.WorldViewRect).HasPoint(worldPos);
            // The ready callback looks the entity up again by scene and id when it fires, so if
            // the scene was cleared or changed meanwhile the lookup is null and nothing happens.
            var appearance = deferVisual ? null : LoadAppearanceWithPlaceholder(data, () =>
                FindEntity(sceneId, data.Id)?.RefreshAppearanceFromCache());
            // A near NPC whose appearance cannot be found is not created at all, while a deferred
            // one is created with null layers and may fail later in EnsureVisual.
            if (appearance == null && !deferVisual)
            {
                noWasSkipped++;
                GameLog.D($"[NpcManager] WAS未找到(跳过渲染): scene={sceneId} id={data.Id} name={data.Name} model={data.Model}");
                continue;
            }
            // Direction comes from the loaded appearance, otherwise from the raw data direction
            // through GgeDir.
            var entity = new NpcEntity(data, appearance?.BodyLayers, appearance?.Direction ?? GgeDir(data.Dir), worldPos, shadow, appearance?.ModelDir, appearance?.RandomStems, appearance?.WeaponDir, appearance?.WeaponLayers, deferVisual, appearance?.WalkBodyLayers, appearance?.WalkWeaponLayers);
            // Added to the tree before GlobalPosition is set, since a global position needs a
            // parent to be resolved against.
            ySort.AddChild(entity.Node);
            entity.Node.GlobalPosition = worldPos;
            // For this one scene id only, the source order layer picks a Z band by integer
            // division, e.g. 2500 gives ZIndex 2.
            if (sceneId == 1253 && data.SourceOrderLayer is int sourceOrderLayer)
            {
                entity.Node.ZIndex = sourceOrderLayer / 1000;
                GameLog.D($"[NpcManager·OfficialLayer] scene={sceneId} npc={data.Id}:{data.Name} source_order_layer={sourceOrderLayer} actor_mask_layer={data.ActorMaskLayer} z_band={entity.Node.ZIndex}");
            }
            // Run after positioning so _worldPos matches the node. A deferred entity has no frames
            // yet and gets the default 60x80 rect from UpdateHitRect.
            entity.RefreshHitRect();
            _entities.Add(entity);
            // Entities spawned during isolation start hidden, with their current visibility saved
            // for restore.
            if (_narrativeIsolated)
            {
                _narrativeSavedVis[entity] = entity.Node.Visible;
                entity.SetVisible(false);
            }
            count++;
        }
        int deferredCount = 0;
        // Counts entities still deferred so the log separates loaded from postponed NPCs.
        foreach (var entity in _entities)
        {
            if (entity.VisualDeferred) deferredCount++;
        }
        GameLog.I($"[NpcManager] 场景{sceneId} 登记{count}个NPC · 周围外观已载={count - deferredCount} · 屏外延后={deferredCount} · 无模型={noModel} · WAS未找到={noWasSkipped}");
        ContentPlayer.Instance?.NpcSceneReady(this, sceneId);
        // Bumped after NpcSceneReady, once the full set for the scene exists.
        BumpWorldNpcRevision();
        NpcQuestMarkerNetClient.EnsureRegistered();
        // Cached markers for the scene are applied at once, then an async query refreshes them;
        // ApplyQuestMarkers drops its result if the scene changed meanwhile.
        if (NpcQuestMarkerNetClient.TryGetCachedScene(sceneId, out var markerDto) && markerDto != null)
        {
            ApplyQuestMarkers(markerDto);
        }
        NpcQuestMarkerNetClient.QuerySceneMarkersAsync(sceneId);
    }

    /// <summary>
    /// Builds an NpcId-to-tier map, where a later duplicate id overwrites an earlier one. Every
    /// entity missing from the map is set to None, so each sync also clears stale markers.
    /// </summary>
    public void ApplyQuestMarkers(Lordemex.SharedLogic.Network.Dto.Quest.NpcQuestMarkersSyncDto dto)
    {
        if (dto == null || dto.SceneId != ActiveSceneId) return;
        var byNpc = new Dictionary<int, Lordemex.SharedLogic.Network.Dto.Quest.NpcQuestMarkerTier>();
        if (dto.Markers != null)
        {
            foreach (var m in dto.Markers)
            {
                // Null markers and non-positive ids are ignored.
                if (m == null || m.NpcId <= 0) continue;
                byNpc[m.NpcId] = m.Tier;
            }
        }
        foreach (var entity in _entities)
        {
            // Entities without data are skipped and keep whatever marker they had.
            if (entity?.Data == null) continue;
            var tier = byNpc.TryGetValue(entity.Data.Id, out var t)
                ? t
                : Lordemex.SharedLogic.Network.Dto.Quest.NpcQuestMarkerTier.None;
            entity.SetQuestMarker(tier);
        }
    }

    /// <summary>
    /// Releases content playback per entity and frees its shadow separately, since the shadow lives
    /// in the shadow layer and is not a child of the NPC node.
    /// </summary>
    public void ClearAll()
    {
        foreach (var entity in _entities)
        {
            // Frees SceneRoot, which is the sort wrapper when ApplyContentRenderPriority created
            // one, so the wrapper and the NPC node go together.
            ContentPlayer.Instance?.ReleaseActorPlayback(entity);
            entity.DestroyShadow();
            // 挂在 Actors（Y 排序）下，卸载场景时直接销毁
            entity.SceneRoot.QueueFree();
        }
        _entities.Clear();
        _narrativeSavedVis.Clear();
        _sceneActors = null;
        _sceneShadows = null;
        // Resetting the scene id makes any late ApplyQuestMarkers for the old scene a no-op.
        ActiveSceneId = 0;
        BumpWorldNpcRevision();
    }

    internal void RecordIsolatedNpcDesiredVisibility(NpcEntity entity, bool visible)
    {
        // Called by ApplyContentState during isolation, so the last content-requested visibility
        // is what the un-isolate step restores.
        _narrativeSavedVis[entity] = visible;
    }

    /// <summary>叙事隔离：隐藏全部 NPC 并记住原可见性；解除时恢复。</summary>
    public void SetNarrativeIsolated(bool isolated)
    {
        // Returning early when the state is unchanged keeps a second isolate call from overwriting
        // saved visibility with the already hidden state.
        if (_narrativeIsolated == isolated)
        {
            return;
        }
        _narrativeIsolated = isolated;
        if (isolated)
        {
            // The saved map is rebuilt from scratch; entities whose node is no longer valid get no
            // entry.
            _narrativeSavedVis.Clear();
            foreach (var entity in _entities)
            {
                if (entity.Node != null && GodotObject.IsInstanceValid(entity.Node))
                {
                    _narrativeSavedVis[entity] = entity.Node.Visible;
                    entity.SetVisible(false);
                }
            }
            return;
        }
        foreach (var entity in _entities)
        {
            if (entity.Node != null && GodotObject.IsInstanceValid(entity.Node))
            {
                // An entity with no saved entry, such as one whose node was invalid at isolation
                // time, is made visible.
                bool visible = _narrativeSavedVis.TryGetValue(entity, out var saved) ? saved : true;
                entity.SetVisible(visible);
            }
        }
        // Cleared after restoring so the next isolation starts fresh.
        _narrativeSavedVis.Clear();
    }

    /// <summary>
    /// Result of an appearance lookup. ModelDir with an "hd:" prefix carries an official model
    /// entity key, and WeaponDir is only set for non-hd folders, where weapon frames live in a
    /// sibling folder.
    /// </summary>
    sealed record NpcAppearance(
        List<WasReader> BodyLayers,
        int Direction,
        string ModelDir,
        List<string> RandomStems,
        string WeaponDir,
        List<WasReader> WeaponLayers,
        List<WasReader> WalkBodyLayers = null,
        List<WasReader> WalkWeaponLayers = null)
    {
    }

    /// <summary>
    /// Tries LoadAppearance first. If that finds nothing, it looks for a binding token and, if one
    /// resolves, requests the stand and walk actions asynchronously and returns a single
    /// placeholder layer so the NPC can be shown at once; onReady is handed to the request.
    /// </summary>
    static NpcAppearance LoadAppearanceWithPlaceholder(NpcData data, System.Action onReady)
    {
        var appearance = LoadAppearance(data);
        if (appearance != null) return appearance;
        if (string.IsNullOrWhiteSpace(data.Model)) return null;
        var rawModel = data.Model.Trim();
        // Strips the 3-character "_普通" suffix, e.g. "Foo_普通" becomes "Foo".
        var baseModel = rawModel.EndsWith("_普通", StringComparison.Ordinal)
            ? rawModel[..^3]
            : rawModel;
        string entityKey = null;
        // Candidates are tried most specific first, and the first token that resolves wins. For
        // scene 5 and model "X_普通" the order is "npc:scene:5:X_普通", "npc:scene:5:X", "npc:X_普通",
        // "npc:X", "X_普通", "X".
        foreach (var candidate in new[] { $"npc:scene:{data.SceneId}:{rawModel}", $"npc:scene:{data.SceneId}:{baseModel}", "npc:" + rawModel, "npc:" + baseModel, rawModel, baseModel })
        {
            if (ModelBindingClient.TryResolveToken(candidate, out _))
            {
                entityKey = candidate;
                break;
            }
        }
        if (entityKey == null)
        {
            return null;
        }
        ModelBindingClient.Request(entityKey, new[] { "stand", "walk" }, onReady);
        var placeholder = PlaceholderSpriteFactory.GetOrCreatePlaceholderReader();
        // The placeholder carries only the body layer and direction, with no random stems, weapon
        // or walk layers.
        return new NpcAppearance(new List<WasReader> { placeholder }, GgeDir(data.Dir), "hd:" + entityKey, null, null, null);
    }

    /// <summary>
    /// A null model means the initial map appearance from data.Model. A given model and/or action
    /// selects a content-chosen look, and walk layers are only loaded when no action is given.
    /// </summary>
    static NpcAppearance LoadAppearance(NpcData data, string model = null, string action = null)
    {
        bool initialAppearance = model == null;
        model ??= data.Model;
        string modelDir = null;
        string actionStem = null;
        List<string> randomStems = null;
        List<WasReader> dirs;
        int dir = GgeDir(data.Dir);
        // The random-idle path applies only to the initial look with no forced action. It starts
        // with the first listed action stem and loads it from the hd loader or the layered folder
        // depending on the directory prefix.
        if (initialAppearance && action == null && data.IdleRandom)
        {
            (modelDir, randomStems) = ResolveActionStems(model);
            // 初始随机待机固定用动作列表中的第一个动作。
            actionStem = modelDir != null && randomStems.Count > 0 ? randomStems[0] : null;
            dirs = actionStem == null
                ? null
                : modelDir.StartsWith("hd:", StringComparison.Ordinal)
                    ? OfficialModelLoader.TryLoadAction(modelDir["hd:".Length..], actionStem, out var officialIdle)
                        ? officialIdle.ToBodyLayers()
                        : null
                    : LayeredWasStack.LoadLayers(modelDir, actionStem);
        }
        else
        {
            (modelDir, actionStem, dirs) = ResolveModelAction(model, initialAppearance, action);
        }
        // No usable direction layers means no appearance; callers treat null as missing.
        if (dirs == null || dirs.Count == 0)
        {
            return null;
        }

        // For hd models the weapon is loaded with the same action stem via the official loader,
        // and WeaponDir stays null because weapons are not addressed by folder here.
        if (modelDir != null && modelDir.StartsWith("hd:", StringComparison.Ordinal))
        {
            var entityKey = modelDir["hd:".Length..];
            var weapon = actionStem != null &&
                         OfficialModelLoader.TryLoadWeaponOnly(entityKey, actionStem, out var wep, out _) &&
                         wep != null
                ? new List<WasReader> { wep }
                : null;
            List<WasReader> walkBody = null;
            List<WasReader> walkWeapon = null;
            // 仅未指定动作时加载行走层
            if (action == null && OfficialModelLoader.TryLoadAction(entityKey, "行走", out var walkAction))
            {
                // Walk weapon is set only when the walk action carries a weapon frame set.
                walkBody = walkAction.ToBodyLayers();
                if (walkAction.Weapon != null)
                {
                    walkWeapon = new List<WasReader> { walkAction.Weapon };
                }
            }
            return new NpcAppearance(dirs, dir, modelDir, randomStems, null, weapon, walkBody, walkWeapon);
        }

        // For folder models the weapon folder is derived from the body folder and loaded with the
        // same action stem; a missing weapon folder or stem leaves the list null.
        var weaponDir = WeaponDirOf(modelDir);
        var wList = (weaponDir != null && actionStem != null) ? LayeredWasStack.LoadLayers(weaponDir, actionStem) : null;
        if (wList != null && wList.Count > 0)
        {
            GameLog.D($"[NpcManager] NPC武器层: name={data.Name} weaponDir={weaponDir} stem={actionStem} 层数={wList.Count}");
        }
        List<WasReader> walkLayers = null;
        List<WasReader> walkWeaponLayers = null;
        // 仅未指定动作时加载行走层
        if (action == null && modelDir != null)
        {
            // Walk layers are kept only if non-empty, and the weapon walk layers are only tried
            // when the body has a walk action.
            var walkList = LayeredWasStack.LoadLayers(modelDir, "行走");
            if (walkList.Count > 0)
            {
                walkLayers = walkList;
                if (weaponDir != null)
                {
                    var walkW = LayeredWasStack.LoadLayers(weaponDir, "行走");
                    if (walkW.Count > 0) walkWeaponLayers = walkW;
                }
            }
        }
        return new NpcAppearance(dirs, dir, modelDir, randomStems, weaponDir, wList, walkLayers, walkWeaponLayers);
    }

    /// <summary>
    /// 按动作名取外观：先试正式模型（原名 / "npc:" 前缀 / 去掉"_普通"），再回退非 HD 目录。
    /// 返回 (模型目录, 动作名, 方向层列表)。
    /// </summary>
    static (string dir, string stem, List<WasReader> layers) ResolveModelAction(string model, bool allowComposite, string action)
    {
        // A null or empty model yields all nulls, which LoadAppearance treats as missing.
        if (string.IsNullOrEmpty(model))
        {
            return (null, null, null);
        }
        model = model.Trim();
        var base_ = model.EndsWith("_普通", StringComparison.Ordinal) ? model[..^3] : model;
        // With no action the stand names are tried in order "站立", "待机", "行走"; otherwise only the
        // requested action.
        var actionOrder = action == null
            ? new[] { "站立", "待机", "行走" }
            : new[] { action };
        // Each key is tried with every action name before moving to the next key, so the raw model
        // with any action beats the "npc:" variant. The first hit returns "hd:" plus that key.
        foreach (var key in new[] { model, "npc:" + model, base_, "npc:" + base_ })
        {
            foreach (var actionKey in actionOrder)
            {
                if (OfficialModelLoader.TryLoadAction(key, actionKey, out var officialLayers))
                {
                    return ("hd:" + key, actionKey, officialLayers.ToBodyLayers());
                }
            }
        }
        // Non-hd fallback: the folder for the model itself, else for the base name with "_普通" put
        // back on.
        var nonHdDir = BattleUnitModel.ResolveAllowedNonHdDir(model) ?? BattleUnitModel.ResolveAllowedNonHdDir(base_ + "_普通");
        if (nonHdDir == null)
        {
            return (null, null, null);
        }
        foreach (var actionKey in actionOrder)
        {
            // The first action that loads at least one layer wins and its stem is returned with
            // the layers.
            var nonHdLayers = LayeredWasStack.LoadLayers(nonHdDir, actionKey);
            if (nonHdLayers.Count > 0)
            {
                GameLog.D($"[NpcManager·ResolveModelAction] model='{model}' stem='{actionKey}' 层数={nonHdLayers.Count}");
                return (nonHdDir, actionKey, nonHdLayers);
            }
        }
        return (null, null, null);
    }

    /// <summary>体文件夹 "A/B" 动作 → 武器 "A/武器_B"；hd: 体不涉及。</summary>
    static string WeaponDirOf(string bodyDir)
    {
        // The separator is kept as found, e.g. "role\B" gives "role\武器_B" and a bare "B" gives
        // "武器_B"; hd models yield null.
        if (string.IsNullOrEmpty(bodyDir) || bodyDir.StartsWith("hd:", StringComparison.Ordinal)) return null;
        int i = bodyDir.LastIndexOfAny(new[] { '/', '\\' });
        string parent = i >= 0 ? bodyDir.Substring(0, i + 1) : "";
        string leaf = i >= 0 ? bodyDir.Substring(i + 1) : bodyDir;
        return parent + "武器_" + leaf;
    }


    /// <summary>随机动作用：返回模型目录与可播放的动作名列表（排除"_N"方向变体）。</summary>
    static (string dir, List<string> actions) ResolveActionStems(string model)
    {
        // An empty list is returned with a null directory when nothing resolves, so callers must
        // check the directory before indexing.
        var actions = new List<string>();
        if (string.IsNullOrEmpty(model))
        {
            return (null, actions);
        }
        model = model.Trim();
        var base_ = model.EndsWith("_普通", StringComparison.Ordinal) ? model[..^3] : model;
        foreach (var key in new[] { model, "npc:" + model, base_, "npc:" + base_ })
        {
            // The first hd view with actions wins and all its action handle keys are used. The
            // returned directory is built from the view's EntityKey, which may differ from the key
            // that was tried.
            if (BaseModelHd.TryGetView(key, out var view) && view.ActionHandles is { Count: > 0 })
            {
                actions.AddRange(view.ActionHandles.Keys);
                return ("hd:" + view.EntityKey, actions);
            }
        }
        var nonHdDir = BattleUnitModel.ResolveAllowedNonHdDir(model) ?? BattleUnitModel.ResolveAllowedNonHdDir(base_ + "_普通");
        if (nonHdDir == null)
        {
            return (null, actions);
        }
        var seen = new HashSet<string>();
        foreach (var p in ModelFS.GetFiles(nonHdDir, "*.was"))
        {
            var stem = Path.GetFileNameWithoutExtension(p);
            // File names ending in an underscore and digits, such as "站立_2", are treated as
            // direction variants and skipped.
            if (System.Text.RegularExpressions.Regex.IsMatch(stem, @"_\d+$")) continue; // 方向变体
            // Deduplicates stems before the more costly layer load.
            if (!seen.Add(stem)) continue;
            // Only stems that load at least one layer become random-idle candidates.
            if (LayeredWasStack.LoadLayers(nonHdDir, stem).Count > 0) actions.Add(stem);
        }
        GameLog.D($"[NpcManager·ResolveActionStems] model='{model}' 动作数={actions.Count} dir={nonHdDir}");
        return (nonHdDir, actions);
    }

    /// <summary>GGE direction(0-7) → Godot imgDir(0-7)</summary>
    static int GgeDir(int luaDir) => luaDir % 8;

    /// <summary>
    /// Lookup from BeginDialogueFacing's action direction to an 8-direction image row. That method
    /// only produces multiples of 4 from 0 to 28, so only entries 0, 4, 8, …, 28 are read, giving
    /// rows 0, 4, 1, 5, 2, 6, 3, 7.
    /// </summary>
    static readonly int[] OfficialImageDirections = new[]
    {
        0, 0, 0, 4, 4, 4, 4,
        1, 1, 1, 1, 1,
        5, 5,
        2, 2, 2, 2, 2,
        6, 6, 6, 6,
        3, 3, 3, 3, 3,
        7, 7,
        0, 0,
    };

    /// <summary>
    /// One generator shared by every entity for picking random idle actions.
    /// </summary>
    static readonly System.Random _rng = new();

    /// <summary>
    /// Grows the camera view by 320 px on each side horizontally and 240 px vertically, e.g. a
    /// 640x480 view at the origin becomes (-320, -240) sized 1280x960.
    /// </summary>
    static Rect2 VisualLoadBounds(Rect2 view) =>
        new(view.Position - new Vector2(320f, 240f), view.Size + new Vector2(640f, 480f));

    public override void _Process(double delta)
    {
        // Deferred visuals are not activated during battle.
        if (SceneManager.Instance?.IsInBattle == true)
        {
            return;
        }
        if (_sceneActors == null || FollowCamera.Instance == null)
        {
            return;
        }
        // The bounds are recomputed every frame from the live camera view.
        var bounds = VisualLoadBounds(FollowCamera.Instance.WorldViewRect);
        var center = bounds.GetCenter();
        var nowMs = Time.GetTicksMsec();
        _pendingVisuals.Clear();
        foreach (var entity in _entities)
        {
            // Entities that are already built, hidden, or in the 2 s retry cooldown after a failed
            // load are not considered, so hidden NPCs stay deferred until shown.
            if (!entity.VisualDeferred || !entity.Node.Visible || entity.IsVisualRetryCoolingDown(nowMs))
            {
                continue;
            }
            var position = entity.Node.GlobalPosition;
            if (!bounds.HasPoint(position))
            {
                continue;
            }
            // Scored by squared distance to the bounds center, so after sorting the NPCs closest
            // to the view are built first.
            _pendingVisuals.Add((entity, position.DistanceSquaredTo(center)));
        }
        if (_pendingVisuals.Count == 0)
        {
            return;
        }
        if (_pendingVisuals.Count > 1)
        {
            _pendingVisuals.Sort((left, right) => left.Score.CompareTo(right.Score));
        }

        // 由近到远激活延后外观：每帧限量并受时间预算约束。
        const int MaxVisualActivationsPerFrame = 2;
        const double VisualActivateBudgetMs = 2.5;
        const int MaxVisualAttemptsPerFrame = 4;
        // Per frame, activation stops after 2 successes, after 2.5 ms elapsed, or, when an attempt
        // fails, once 4 attempts have been made. For example success, fail, fail, fail stops at
        // the fourth attempt.
        var sw = Stopwatch.StartNew();
        int activated = 0;
        int attempted = 0;
        for (int i = 0; i < _pendingVisuals.Count; i++)
        {
            attempted++;
            // EnsureVisual builds the deferred entity; on failure it sets a cooldown, so the same
            // entity is skipped for the next 2 s.
            if (_pendingVisuals[i].Entity.EnsureVisual(_sceneShadows))
            {
                activated++;
                if (activated >= MaxVisualActivationsPerFrame || sw.Elapsed.TotalMilliseconds >= VisualActivateBudgetMs)
                {
                    break;
                }
                continue;
            }
            // Successes and failures both count toward the attempt limit, but the limit is only
            // checked after a failure.
            if (attempted >= MaxVisualAttemptsPerFrame || sw.Elapsed.TotalMilliseconds >= VisualActivateBudgetMs)
            {
                break;
            }
        }
        // Cleared so the scratch list holds no entity references between frames.
        _pendingVisuals.Clear();
    }

    /// <summary>
    /// Reports whether every visible NPC whose position lies inside view has a built visual. Unlike
    /// _Process it forces EnsureVisual for all of them in one call with no budget, and stops at the
    /// first failure.
    /// </summary>
    public bool IsAreaReady(Rect2 view)
    {
        var content = ContentPlayer.Instance;
        // Nothing is ready until content playback reports its initial NPC projection for the
        // active scene.
        if (content != null && !content.IsInitialNpcProjectionReady(ActiveSceneId))
        {
            return false;
        }
        foreach (var entity in _entities)
        {
            if (!entity.Node.Visible || !view.HasPoint(entity.Node.GlobalPosition))
            {
                continue;
            }
            if (!entity.EnsureVisual(_sceneShadows))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// 命中检测：根据世界坐标查找鼠标悬停的 NPC。
    /// </summary>
    public NpcData GetNpcDataAt(Vector2 worldPos)
    {
        // Returns the first match in spawn order, so overlapping NPCs resolve to the earliest
        // spawned one.
        foreach (var entity in _entities)
        {
            if (!entity.Node.Visible) continue;
            // Hidden entities already have an empty HitRect via SetVisible, so this check also
            // filters them out.
            if (!entity.HitRect.HasArea()) continue;
            if (!entity.HitRect.HasPoint(worldPos)) continue;
            // Content playback can make an NPC non-interactable even when it is visible and under
            // the cursor.
            if (!ContentPlayer.NpcInteractable(entity.Data.SceneId, entity.Data.Id)) continue;
            return entity.Data;
        }
        return null;
    }

    /// <summary>
    /// 悬停状态变更（供头名 Modulate 调整）。
    /// </summary>
    public void SetHover(NpcData data, bool hovered)
    {
        foreach (var entity in _entities)
        {
            // Matched by reference to the NpcData instance returned from GetNpcDataAt; only the
            // first entity with that data is updated.
            if (entity.Data == data)
            {
                entity.SetHover(hovered);
                break;
            }
        }
    }

    public Node2D GetNpcNode(NpcData data)
    {
        foreach (var entity in _entities)
        {
            // Matched by NpcData reference, returning the node that holds position, not the sort
            // wrapper.
            if (entity.Data == data) return entity.Node;
        }
        return null;
    }

    public NpcEntity FindEntity(int sceneId, int npcId)
    {
        foreach (var entity in _entities)
        {
            // Linear search by scene and NPC id; returns null after ClearAll, which makes stale
            // callbacks harmless.
            if (entity.Data.SceneId == sceneId && entity.Data.Id == npcId) return entity;
        }
        return null;
    }

    /// <summary>
    /// Unlike FindEntity, every entity with the matching ids is turned, not only the first.
    /// </summary>
    public void BeginDialogueFacing(int sceneId, int npcId)
    {
        foreach (var entity in _entities)
        {
            if (entity.Data.SceneId == sceneId && entity.Data.Id == npcId)
            {
                entity.BeginDialogueFacing();
            }
        }
    }

    public void EndDialogueFacing(int sceneId, int npcId)
    {
        foreach (var entity in _entities)
        {
            if (entity.Data.SceneId == sceneId && entity.Data.Id == npcId)
            {
                entity.EndDialogueFacing();
            }
        }
    }

    /// <summary>
    /// One map NPC. Its Node carries position, labels and markers. Animation comes from a body
    /// LayeredWasStack (plus an optional weapon stack) or, after ApplyRoleAppearance, from a
    /// CharacterEntity child that hides those stacks.
    /// </summary>
    public class NpcEntity
    {
        public Node2D Node { get; }
        public NpcData Data { get; }
        public Rect2 HitRect { get; private set; }
        /// <summary>
        /// Returns the content- or nick-set name, falling back to the data name when that is empty.
        /// </summary>
        public string CurrentDisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(_currentDisplayName))
                {
                    return _currentDisplayName;
                }
                return Data.Name;
            }
        }

        /// <summary>
        /// After the node is freed it reports the last position recorded in _worldPos.
        /// </summary>
        public Vector2 CurrentWorldPosition
        {
            get
            {
                if (!GodotObject.IsInstanceValid(Node))
                {
                    return _worldPos;
                }
                return Node.GlobalPosition;
            }
        }

        // 命中区缓存：在显示/状态变化时计算一次；隐藏时对外暴露空区域。
        Rect2 _cachedHitRect;
        /// <summary>
        /// Null means GetStableBubbleHeadTopOffsetY must rescan; it is reset whenever the body
        /// layers change.
        /// </summary>
        float? _cachedBubbleHeadLocalTopY;
        LayeredWasStack _body;
        LayeredWasStack _weapon;
        Sprite2D _shadow;
        /// <summary>
        /// Image row passed to ShowFrame and to the role body; SetDirection, dialogue turning and
        /// deferred loading write it.
        /// </summary>
        int _dir;

        /// <summary>
        /// True between BeginDialogueFacing and EndDialogueFacing; while true the facing is not
        /// restored.
        /// </summary>
        bool _dialogueOpen;
        /// <summary>
        /// Facing before the first dialogue turn; kept until the leader walks far enough away or a
        /// content heading or model change discards it.
        /// </summary>
        int? _dialogueOriginalDirection;
        /// <summary>
        /// Distance in pixels, compared squared against the leader's distance in
        /// RestoreDialogueFacing.
        /// </summary>
        const float OfficialTurnRestoreDistance = 1024f;
        /// <summary>
        /// Current frame index, either stepped by OnTick or taken from a stand action's frame list.
        /// </summary>
        int _frame;
        bool _hovered;
        Vector2 _worldPos;
        string _currentDisplayName;
        /// <summary>
        /// Idle and walk body layers swapped in by UpdateRolePlayback when movement starts or
        /// stops.
        /// </summary>
        List<WasReader> _idleLayers = new();
        List<WasReader> _walkLayers = new();

        /// <summary>静止时的武器层；行走层来自"行走"动作的武器。</summary>
        List<WasReader> _weaponIdleLayers;
        /// <summary>
        /// Weapon layers used while walking; when empty the idle weapon layers are used instead.
        /// </summary>
        List<WasReader> _weaponWalkLayers;
        /// <summary>当前身体层是否处于行走动作（仅在静止/行走切换时变化）。</summary>
        bool _bodyShowingWalk;
        /// <summary>
        /// Direction count of whichever visual is active; it decides whether smooth turning applies
        /// and how headings map to image rows.
        /// </summary>
        public int ImageDirectionCount => _roleBody?.AppearanceDirectionCount ?? _body.DirectionNum;

        // ── 内容编辑器播放状态 ──────────
        Lordemex.SharedLogic.ContentProcess.ContentHeadEffect _contentHeadEffect;
        BattleEffectPlayer _contentHeadVisual;
        /// <summary>
        /// Model and action last applied by ApplyContentModel; an identical repeat request does not
        /// reload.
        /// </summary>
        string _contentModel;
        string _contentAction;
        /// <summary>
        /// Frame interval supplied by content for an action, used when no stand action script
        /// applies.
        /// </summary>
        double? _contentActionFrameSeconds;
        /// <summary>
        /// Wrapper node created by ApplyContentRenderPriority; when set it is the NPC's parent
        /// under the Y-sort node.
        /// </summary>
        Node2D _contentSortRoot;
        /// <summary>
        /// Extra Y added to the wrapper to shift sort order without moving the drawn NPC.
        /// </summary>
        float _contentSortOffset;
        /// <summary>
        /// Seconds per frame for plain looping animation when idle (about 8.3 fps), and 0.09 s
        /// while walking.
        /// </summary>
        const float FrameInterval = 0.12f;
        const float WalkFrameInterval = 0.09f;      // 行走时加快
        /// <summary>
        /// Frame scripts with per-frame durations. When one applies, the timer runs one-shot and
        /// OnTick restarts it with each frame's own duration.
        /// </summary>
        OfficialModelAliases.StandAction _officialStand;
        OfficialModelAliases.StandAction _walkStand;
        Timer _timer;
        /// <summary>
        /// Position in the active script's frame list, reset to 0 whenever the script or layers
        /// change.
        /// </summary>
        int _standCursor;   // 动作脚本帧序列游标

        // ── 朝向平滑（消灭 8 方向硬切，使 A* 折角变顺）────────────
        int? _smoothTargetDir;            // 非空 = 正在逐级转身
        /// <summary>
        /// Time of the last smooth turn step, used to throttle steps to one per 36 ms.
        /// </summary>
        ulong _lastDirStepMs;
        const ulong DirSmoothStepMs = 36;   // 每级转身最短间隔

        /// <summary>
        /// When deferVisual is set, only an empty body stack is created. No timer, shadow or labels
        /// exist until EnsureVisual sees the null timer and calls BuildVisuals.
        /// </summary>
        public NpcEntity(NpcData data, List<WasReader> idleLayers, int dir, Vector2 worldPos, Node2D shadowLayer,
            string modelDir = null, List<string> randomStems = null, string weaponDir = null,
            List<WasReader> weaponLayers = null, bool deferVisual = false,
            List<WasReader> walkLayers = null, List<WasReader> weaponWalkLayers = null)
        {
            Data = data;
            _dir = dir;
            _worldPos = worldPos;
            // Display name starts as the data name so CurrentDisplayName has a value before
            // content names it.
            _currentDisplayName = data?.Name ?? "";
            _modelDir = modelDir;
            _weaponDir = weaponDir;
            _randomStems = randomStems;
            _idleLayers = idleLayers ?? new List<WasReader>();
            _walkLayers = walkLayers ?? new List<WasReader>();
            _weaponIdleLayers = weaponLayers;
            _weaponWalkLayers = weaponWalkLayers;
            // The node name encodes scene and NPC id, and ApplyContentRenderPriority derives the
            // wrapper name from it.
            Node = new Node2D { Name = $"NPC_{data.SceneId}_{data.Id}" };
            _deferredShadowLayer = shadowLayer;
            _visualDeferred = deferVisual;
            if (deferVisual)
            {
                // 延后：只建空身体层，进入加载范围后再补齐动画、阴影与头顶文字
                _body = new LayeredWasStack(Node, "NpcLayer");
                return;
            }
            // Immediate build repacks the constructor arguments into an appearance for
            // BuildVisuals.
            BuildVisuals(new NpcAppearance(idleLayers, dir, modelDir, randomStems, weaponDir, weaponLayers, walkLayers, weaponWalkLayers), shadowLayer);
        }

        /// <summary>
        /// Builds every visual part from an appearance: shadow, body and weapon stacks, stand
        /// action, head labels and the frame timer. A null appearance gives empty layers, which
        /// happens for deferred entities that get a role appearance.
        /// </summary>
        void BuildVisuals(NpcAppearance appearance, Node2D shadowLayer)
        {
            var data = Data;
            var worldPos = _worldPos;
            var bodyLayers = appearance?.BodyLayers;
            var weaponLayers = appearance?.WeaponLayers;
            _cachedBubbleHeadLocalTopY = null;
            _idleLayers = bodyLayers ?? new List<WasReader>();
            _walkLayers = appearance?.WalkBodyLayers ?? new List<WasReader>();
            _weaponIdleLayers = weaponLayers;
            _weaponWalkLayers = appearance?.WalkWeaponLayers;
            _bodyShowingWalk = false;
            _walkStand = null;
            _modelDir = appearance?.ModelDir;
            _randomStems = appearance?.RandomStems;
            _weaponDir = appearance?.WeaponDir;
            if (shadowLayer != null)
            {
                // The shadow inherits the node's current modulate so an opacity applied earlier
                // carries over.
                _shadow = ShadowResource.MakeShadowSprite(Vector2.Zero);
                if (_shadow != null)
                {
                    _shadow.Name = "NpcShadow";
                    _shadow.Modulate = Node.Modulate;
                    shadowLayer.AddChild(_shadow);
                    // Shadow sits 4 px below the foot point, matching ApplyContentPosition.
                    _shadow.GlobalPosition = worldPos + new Vector2(0f, 4f);
                }
            }
            _body = new LayeredWasStack(Node, "NpcLayer");
            _body.SetLayers(bodyLayers);
            // A weapon stack is created only when there are weapon layers; UpdateRolePlayback may
            // create it later for walking.
            if (weaponLayers is { Count: > 0 })
            {
                _weapon = new LayeredWasStack(Node, "NpcWeaponLayer");
                _weapon.SetLayers(weaponLayers);
            }
            // Alias stand scripts are skipped for random-idle NPCs so OnTick's random action
            // switching is not replaced by a fixed script.
            if (!data.IdleRandom && OfficialModelAliases.TryGetStandAction(data.Model, out var stand))
            {
                _officialStand = stand;
                _frame = stand.Frames[0];
                GameLog.D($"[NpcManager·OfficialDES] scene={data.SceneId} npc={data.Id}:{data.Name} frames={stand.Frames.Length} first_seconds={stand.Durations[0]}");
            }
            // Drawn before labels and hover so the hit rect and head-effect position use the first
            // frame.
            ShowFrame();
            // Once content has taken over the head text, map data does not recreate the title or
            // name here.
            if (!_contentHeadOverridden)
            {
                if (_headTitle == null && !string.IsNullOrEmpty(data.Title))
                {
                    // Title is created before name; LayoutHeadLabels puts the name 15 px lower
                    // when the title is visible.
                    var title = CharacterEntity.MakeHeadRich(16, ClassicColorRules.OFFICIAL_LABEL_TITLE);
                    title.Name = "HeadTitle";
                    Node.AddChild(title);
                    title.SetText(CharacterEntity.NormalizeOfficialTitleMarkup(data.Title));
                    _headTitle = title;
                }
                if (_headName == null && !string.IsNullOrEmpty(data.Name))
                {
                    var nameLabel = CharacterEntity.MakeHeadRich(16, ClassicColorRules.OFFICIAL_LABEL_NPC);
                    nameLabel.Name = "HeadName";
                    Node.AddChild(nameLabel);
                    nameLabel.SetText(data.Name);
                    _headName = nameLabel;
                }
            }
            LayoutHeadLabels();
            ApplyHover();
            // A stand script from the hd model's main reader overrides the alias one.
            if (BaseModelHd.TryStandAction(_body.Main, out var hdStand))
            {
                _officialStand = hdStand;
            }
            // With a stand script the timer is one-shot with the first frame's duration and OnTick
            // re-arms it; without one it repeats every 0.12 s.
            _timer = new Timer
            {
                WaitTime = _officialStand?.Durations[0] ?? FrameInterval,
                Autostart = true,
                OneShot = _officialStand != null
            };
            _timer.Timeout += OnTick;
            Node.AddChild(_timer);
        }

        public void RefreshHitRect()
        {
            // Takes the node's current global position as the world position, then recomputes the
            // default-sized hit rect.
            _worldPos = Node.GlobalPosition;
            UpdateHitRect();
        }

        /// <summary>对话气泡锚点：取各方向各帧的最大锚点高度作为稳定头顶（缓存）。</summary>
        public float GetStableBubbleHeadTopOffsetY()
        {
            // A role body reports its own head height, lowered by the current jump height.
            if (_roleBody != null && GodotObject.IsInstanceValid(_roleBody))
            {
                return _roleBody.GetBubbleHeadTopOffsetY() - _contentJumpHeight;
            }
            // Computed once per layer set by scanning every direction and frame of the first idle
            // layer for the largest anchor Y, e.g. 110 gives -114. An anchor of 20 or less gives
            // -92. With no reader or frames nothing is cached, so the next call scans again.
            if (_cachedBubbleHeadLocalTopY == null)
            {
                var reader = _idleLayers.Count > 0 ? _idleLayers[0] : _body?.Main;
                if (reader != null && reader.FrameNum > 0)
                {
                    int maxAnchorY = 0;
                    int directions = Math.Max(1, reader.DirectionNum);
                    for (int d = 0; d < directions; d++)
                    {
                        for (int f = 0; f < reader.FrameNum; f++)
                        {
                            if (reader.GetFrame(d, f) is { } frame && frame.Y > maxAnchorY)
                            {
                                maxAnchorY = frame.Y;
                            }
                        }
                    }
                    _cachedBubbleHeadLocalTopY = maxAnchorY > 20 ? -maxAnchorY - 4f : -92f;
                }
            }
            // Jump height and 6 more pixels raise the result, e.g. -114 on the ground returns
            // -120; -92 is used until a scan succeeds.
            return (_cachedBubbleHeadLocalTopY ?? -92f) - _contentJumpHeight - 6f;
        }

        /// <summary>
        /// Ready callback of the placeholder path. It reruns LoadAppearance for the map model, and
        /// if that still finds nothing the placeholder stays; otherwise layers, stand script, frame
        /// and timer are reset to the new appearance.
        /// </summary>
        public void RefreshAppearanceFromCache()
        {
            if (Data == null || !GodotObject.IsInstanceValid(Node))
            {
                return;
            }
            var appearance = LoadAppearance(Data);
            if (appearance == null)
            {
                return;
            }

            _cachedBubbleHeadLocalTopY = null;
            _idleLayers = appearance.BodyLayers;
            _walkLayers = appearance.WalkBodyLayers ?? new List<WasReader>();
            _weaponIdleLayers = appearance.WeaponLayers;
            _weaponWalkLayers = appearance.WalkWeaponLayers;
            _modelDir = appearance.ModelDir;
            _weaponDir = appearance.WeaponDir;
            _randomStems = appearance.RandomStems;
            _bodyShowingWalk = false;
            // The body stack may be null-checked here because the callback can arrive on an entity
            // in any state.
            _body?.SetLayers(_idleLayers);
            if (appearance.WeaponLayers is { Count: > 0 })
            {
                _weapon ??= new LayeredWasStack(Node, "NpcWeaponLayer");
                _weapon.SetLayers(appearance.WeaponLayers);
            }
            // The stand script is refreshed from the new main reader; when none is found the
            // previous _officialStand is kept.
            if (BaseModelHd.TryStandAction(_body?.Main, out var hdStand))
            {
                _officialStand = hdStand;
            }
            _standCursor = 0;
            _frame = _officialStand?.Frames[0] ?? 0;
            // The timer is null while visuals are still deferred; EnsureVisual builds it later.
            if (_timer != null)
            {
                _timer.OneShot = _officialStand != null;
                _timer.Start(_officialStand?.Durations[0] ?? FrameInterval);
            }
            ShowFrame();
        }

        string _modelDir;           // 身体层的模型目录（"hd:" 前缀为正式模型）
        List<string> _randomStems;   // 随机待机用的全部动作名
        string _weaponDir;          // 武器层的 WAS 目录（体文件夹 "A/B" → "A/武器_B"）
        /// <summary>
        /// Quest marker parts: an animated sprite, a glow sprite behind it, and a text label used
        /// when the marker art is not available.
        /// </summary>
        Sprite2D _questMarkerSprite;
        RichTextDisplay _questMarkerLabel;    // 无贴图时的兜底文字
        Sprite2D _questMarkerGlowSprite;
        Timer _questMarkerTimer;
        /// <summary>
        /// Animation frame of the marker, advanced by the marker timer and wrapped by the reader's
        /// frame count.
        /// </summary>
        int _questMarkerFrameIdx;
        /// <summary>
        /// Offsets and size of the last marker frame drawn, used to place the sprite and glow;
        /// 24x32 is assumed before any frame is drawn.
        /// </summary>
        int _questMarkerLastOx;
        int _questMarkerLastOy;
        int _questMarkerLastTexW = 24;
        int _questMarkerLastTexH = 32;
        NpcQuestMarkerTier _questMarkerTier;

        /// <summary>
        /// Keys in the classic UI pack for the exclamation and question marker animations.
        /// </summary>
        const string QuestExclaimWdfKey = "经典风格/npc_quest_exclaim.was";
        const string QuestQuestionWdfKey = "经典风格/npc_quest_question.was";

        /// <summary>
        /// Materials are built lazily once and shared by every entity's marker.
        /// </summary>
        static ShaderMaterial _questGrayMaterial;
        static ShaderMaterial _questGoldGlowMaterial;

        /// <summary>
        /// Grayscale shader for the blue-question marker: luminance with weights 0.299, 0.587,
        /// 0.114, then l = g*0.78 + 0.20, so black maps to 0.20 and white to 0.98.
        /// </summary>
        static ShaderMaterial EnsureQuestGrayMaterial()
        {
            if (_questGrayMaterial != null) return _questGrayMaterial;
            _questGrayMaterial = new ShaderMaterial
            {
                Shader = new Shader
                {
                    Code = @"shader_type canvas_item;
void fragment() {
    float g = dot(COLOR.rgb, vec3(0.299, 0.587, 0.114));
    float l = clamp(g * 0.78 + 0.20, 0.0, 1.0);
    COLOR = vec4(vec3(l), COLOR.a);
}"
                }
            };
            return _questGrayMaterial;
        }

        /// <summary>
        /// Additive glow: the center alpha weighs 0.36, four side samples 0.14 each and four
        /// diagonals 0.08 each, sampled 2.2 texels out. The sum of 1.24 is clamped to 1 and the
        /// color is tinted by (1, 0.82, 0.26).
        /// </summary>
        static ShaderMaterial EnsureQuestGoldGlowMaterial()
        {
            if (_questGoldGlowMaterial != null) return _questGoldGlowMaterial;
            // 采样中心与八邻域的 alpha，叠加金色外发光。
            _questGoldGlowMaterial = new ShaderMaterial
            {
                Shader = new Shader
                {
                    Code = @"shader_type canvas_item;
render_mode blend_add;
void fragment() {
    vec2 px = TEXTURE_PIXEL_SIZE * 2.2;
    float a = 0.0;
    a += texture(TEXTURE, UV).a * 0.36;
    a += texture(TEXTURE, UV + vec2(px.x, 0.0)).a * 0.14;
    a += texture(TEXTURE, UV - vec2(px.x, 0.0)).a * 0.14;
    a += texture(TEXTURE, UV + vec2(0.0, px.y)).a * 0.14;
    a += texture(TEXTURE, UV - vec2(0.0, px.y)).a * 0.14;
    a += texture(TEXTURE, UV + vec2(px.x, px.y)).a * 0.08;
    a += texture(TEXTURE, UV + vec2(-px.x, px.y)).a * 0.08;
    a += texture(TEXTURE, UV + vec2(px.x, -px.y)).a * 0.08;
    a += texture(TEXTURE, UV + vec2(-px.x, -px.y)).a * 0.08;
    COLOR = vec4(vec3(1.0, 0.82, 0.26) * COLOR.rgb, clamp(a, 0.0, 1.0) * COLOR.a);
}"
                }
            };
            return _questGoldGlowMaterial;
        }

        /// <summary>
        /// Each call asks the loader again; the reader is not held in a field here.
        /// </summary>
        static WasReader EnsureQuestExclaimReader() =>
            OfficialUiTextureLoader.LoadClassicPackReader(QuestExclaimWdfKey);

        static WasReader EnsureQuestQuestionReader() =>
            OfficialUiTextureLoader.LoadClassicPackReader(QuestQuestionWdfKey);

        /// <summary>问号档用「？」图，其余用「！」图。</summary>
        static bool IsQuestionMarkerTier(NpcQuestMarkerTier tier) =>
            tier == NpcQuestMarkerTier.BlueQuestion
            || tier == NpcQuestMarkerTier.YellowQuestionHidden
            || tier == NpcQuestMarkerTier.GoldQuestionHidden;

        /// <summary>
        /// Question tiers use the "？" animation and all other tiers use the "！" one.
        /// </summary>
        static WasReader ResolveQuestMarkerReader(NpcQuestMarkerTier tier) =>
            IsQuestionMarkerTier(tier) ? EnsureQuestQuestionReader() : EnsureQuestExclaimReader();

        void UpdateQuestMarkerSpriteFrame()
        {
            // Does nothing before SetQuestMarker has created the sprite, or when the art cannot be
            // loaded.
            if (_questMarkerSprite == null) return;
            var reader = ResolveQuestMarkerReader(_questMarkerTier);
            if (reader == null || !reader.IsValid || reader.FrameNum <= 0) return;
            // Only direction 0 of the marker animation is used, with the frame index wrapped to
            // the reader's frame count.
            int frame = _questMarkerFrameIdx % reader.FrameNum;
            var (tex, ox, oy) = LayeredWasStack.GetCachedFrameTextureWithOffset(reader, 0, frame);
            if (tex == null) return;
            _questMarkerSprite.Texture = tex;
            // Negating the frame anchor puts the anchor point at the sprite's position, because
            // Centered is false.
            _questMarkerSprite.Offset = new Vector2(-ox, -oy);
            _questMarkerLastTexW = Math.Max(1, tex.GetWidth());
            _questMarkerLastTexH = Math.Max(1, tex.GetHeight());
            _questMarkerLastOx = ox;
            _questMarkerLastOy = oy;
            if (_questMarkerGlowSprite != null)
            {
                // The glow uses the same frame texture as the marker.
                _questMarkerGlowSprite.Texture = tex;
                // 发光层以贴图中心为锚点
                _questMarkerGlowSprite.Offset = new Vector2(-_questMarkerLastTexW * 0.5f, -_questMarkerLastTexH * 0.5f);
            }
        }

        /// <summary>
        /// Stores the tier before the validity check, so the marker timer and positioning see the
        /// latest tier. None hides every marker part; a loadable reader uses sprites; otherwise a
        /// rich-text label is shown.
        /// </summary>
        public void SetQuestMarker(NpcQuestMarkerTier tier)
        {
            _questMarkerTier = tier;
            if (!GodotObject.IsInstanceValid(Node))
            {
                return;
            }
            if (tier == NpcQuestMarkerTier.None)
            {
                if (_questMarkerLabel != null) _questMarkerLabel.Visible = false;
                if (_questMarkerSprite != null) _questMarkerSprite.Visible = false;
                if (_questMarkerGlowSprite != null) _questMarkerGlowSprite.Visible = false;
                _questMarkerTimer?.Stop();
                return;
            }
            var reader = ResolveQuestMarkerReader(tier);
            if (reader != null && reader.IsValid && reader.FrameNum > 0)
            {
                if (_questMarkerLabel != null) _questMarkerLabel.Visible = false;
                // 金色外发光层（仅金色档显示）
                if (_questMarkerGlowSprite == null)
                {
                    // Created together with the marker sprite path; its Z 11 keeps it under the
                    // marker at Z 12.
                    _questMarkerGlowSprite = new Sprite2D
                    {
                        Name = "QuestMarkerGlowSprite",
                        Centered = false,
                        ZIndex = 11,
                        Material = EnsureQuestGoldGlowMaterial()
                    };
                    Node.AddChild(_questMarkerGlowSprite);
                }
                if (_questMarkerSprite == null)
                {
                    _questMarkerSprite = new Sprite2D
                    {
                        Name = "QuestMarkerExclaimSprite",
                        Centered = false,
                        ZIndex = 12
                    };
                    Node.AddChild(_questMarkerSprite);
                    // Frames advance every 0.06 s (about 16.7 fps) while the sprite is visible;
                    // each tick also re-places the marker, since frame size can change.
                    _questMarkerTimer = new Timer
                    {
                        Name = "QuestMarkerExclaimTimer",
                        WaitTime = 0.06f,
                        OneShot = false,
                        Autostart = false
                    };
                    _questMarkerTimer.Timeout += () =>
                    {
                        var r = ResolveQuestMarkerReader(_questMarkerTier);
                        if (_questMarkerSprite == null || !_questMarkerSprite.Visible || r == null || r.FrameNum <= 0)
                        {
                            return;
                        }
                        // Wraps by the current tier's reader, which may differ from the one that
                        // drew the previous frame after a tier change.
                        _questMarkerFrameIdx = (_questMarkerFrameIdx + 1) % r.FrameNum;
                        UpdateQuestMarkerSpriteFrame();
                        UpdateQuestMarkerPosition();
                    };
                    Node.AddChild(_questMarkerTimer);
                }

                // Gold tiers get glow and 1.18 scale, yellow tiers 0.94, and the remaining tiers
                // 0.92 with a cool tint.
                bool gold = tier == NpcQuestMarkerTier.GoldExclaim || tier == NpcQuestMarkerTier.GoldQuestionHidden;
                bool silver = tier == NpcQuestMarkerTier.YellowExclaim || tier == NpcQuestMarkerTier.YellowQuestionHidden;
                // Only the blue-question tier is drawn grayscale; every other tier clears the
                // material.
                _questMarkerSprite.Material = (tier == NpcQuestMarkerTier.BlueQuestion)
                    ? EnsureQuestGrayMaterial()
                    : null;
                if (gold)
                {
                    _questMarkerSprite.Scale = new Vector2(1.18f, 1.18f);
                    _questMarkerSprite.Modulate = OfficialKitAssets.Rgb(0xFFE066, 255);
                    _questMarkerGlowSprite.Visible = true;
                    // The glow is drawn larger than the marker (1.54 vs 1.18) so it spreads around
                    // its edge.
                    _questMarkerGlowSprite.Scale = new Vector2(1.54f, 1.54f);
                    _questMarkerGlowSprite.Modulate = ClassicColorRules.GLOW_ALLY;
                }
                else if (silver)
                {
                    _questMarkerSprite.Scale = new Vector2(0.94f, 0.94f);
                    _questMarkerSprite.Modulate = OfficialKitAssets.Rgb(0xEEF590, 244);
                    _questMarkerGlowSprite.Visible = false;
                }
                else
                {
                    _questMarkerSprite.Scale = new Vector2(0.92f, 0.92f);
                    _questMarkerSprite.Modulate = OfficialKitAssets.Rgb(0xD8E2EC, 244);
                    _questMarkerGlowSprite.Visible = false;
                }
                _questMarkerSprite.Visible = true;
                UpdateQuestMarkerSpriteFrame();
                // Started only when stopped, so re-applying a tier does not reset the animation
                // timing.
                if (_questMarkerTimer != null && _questMarkerTimer.IsStopped())
                {
                    _questMarkerTimer.Start();
                }
                UpdateQuestMarkerPosition();
                return;
            }

            // Text fallback: any sprite parts are hidden and their timer stopped before the label
            // is shown.
            if (_questMarkerSprite != null) _questMarkerSprite.Visible = false;
            if (_questMarkerGlowSprite != null) _questMarkerGlowSprite.Visible = false;
            _questMarkerTimer?.Stop();
            if (_questMarkerLabel == null)
            {
                _questMarkerLabel = CharacterEntity.MakeHeadRich(20);
                _questMarkerLabel.Name = "QuestMarkerLabel";
                _questMarkerLabel.ZIndex = 12;
                Node.AddChild(_questMarkerLabel);
            }
            // Each tier maps to a colored "！" or "？". Any other tier gives an empty string, which
            // hides the label.
            string markerText = tier switch
            {
                NpcQuestMarkerTier.GoldExclaim => ClassicColorRules.Rich(ClassicColorRules.PRICE_GOLD, "！"),
                NpcQuestMarkerTier.GoldQuestionHidden => ClassicColorRules.Rich(ClassicColorRules.PRICE_GOLD, "？"),
                NpcQuestMarkerTier.YellowQuestionHidden => ClassicColorRules.Rich(ClassicColorRules.YELLOW, "？"),
                NpcQuestMarkerTier.YellowExclaim => ClassicColorRules.Rich(ClassicColorRules.YELLOW, "！"),
                NpcQuestMarkerTier.BlueQuestion => ClassicColorRules.Rich(ClassicColorRules.TAB_BLUE_H_TX, "？"),
                _ => string.Empty
            };
            _questMarkerLabel.SetText(markerText);
            _questMarkerLabel.Visible = !string.IsNullOrEmpty(markerText);
            UpdateQuestMarkerPosition();
        }

        /// <summary>
        /// Finds the highest visible point of the NPC relative to the node, taking the smallest Y
        /// among the hit rect top, the role body bounds and every drawn sprite. For example, a hit
        /// rect top at world Y 210 with the node at 300 gives -90. -90 is also returned when
        /// nothing is found or the node is gone.
        /// </summary>
        public float ResolveNpcVisualTopLocalY()
        {
            if (!GodotObject.IsInstanceValid(Node))
            {
                return -90f;
            }

            float minTopY = float.PositiveInfinity;
            // Rects one pixel tall or less are ignored, which excludes the empty rect of a hidden
            // NPC.
            if (HitRect.Size.Y > 1f)
            {
                minTopY = Mathf.Min(minTopY, HitRect.Position.Y - Node.GlobalPosition.Y);
            }

            if (_roleBody != null && GodotObject.IsInstanceValid(_roleBody))
            {
                var bounds = _roleBody.AppearanceBounds();
                if (bounds.Size.Y > 1f)
                {
                    minTopY = Mathf.Min(minTopY, bounds.Position.Y - Node.GlobalPosition.Y);
                }
            }

            CollectMinSpriteTopLocalY(Node, ref minTopY);
            return float.IsInfinity(minTopY) ? -90f : minTopY;
        }

        /// <summary>
        /// Walks the node's descendants for sprites, skipping the quest marker sprites so the
        /// marker never pushes its own reference point up.
        /// </summary>
        void CollectMinSpriteTopLocalY(Node root, ref float minTopY)
        {
            int childCount = root.GetChildCount();
            for (int i = 0; i < childCount; i++)
            {
                var child = root.GetChild(i);
                if (child is Sprite2D sprite
                    && sprite != _questMarkerSprite
                    && sprite != _questMarkerGlowSprite)
                {
                    string name = child.Name.ToString();
                    // 只统计可见、ZIndex>=0 且非阴影的精灵。
                    if (sprite.Visible && sprite.Texture != null && sprite.ZIndex >= 0
                        && name.IndexOf("Shadow", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        var texture = sprite.Texture;
                        float height = texture.GetHeight();
                        // 精灵顶边 = 全局 Y + (居中半高 + Offset.Y) * 全局缩放。
                        float spriteTop = ((sprite.Centered ? -height * 0.5f : 0f)
                                          + sprite.Offset.Y) * sprite.GlobalScale.Y;
                        // Converted to Y relative to the NPC node, so a sprite 100 px tall and
                        // centered at the node gives -50.
                        float candidate = sprite.GlobalPosition.Y - Node.GlobalPosition.Y + spriteTop;
                        minTopY = Mathf.Min(minTopY, candidate);
                    }
                }
                // Control subtrees such as the head labels are not descended into.
                if (child.GetChildCount() > 0 && child is not Control)
                {
                    CollectMinSpriteTopLocalY(child, ref minTopY);
                }
            }
        }

        /// <summary>
        /// Reports where the marker currently sits against the NPC's visual top: sprite bounds with
        /// scale, label top plus 24 px, or the visual top three times when no marker is shown.
        /// </summary>
        public (float TopLocalY, float BottomLocalY, float VisualTopLocalY, bool HasGlow, float Scale) GetQuestMarkerDebugMetrics()
        {
            float visualTopLocalY = ResolveNpcVisualTopLocalY();

            if (_questMarkerSprite != null && _questMarkerSprite.Visible)
            {
                float scale = _questMarkerSprite.Scale.Y;
                // The sprite's top is its position plus the negated anchor, scaled by the marker
                // scale.
                float topLocalY = _questMarkerSprite.Position.Y + (-_questMarkerLastOy) * scale;
                float bottomLocalY = _questMarkerSprite.Position.Y + (-_questMarkerLastOy + _questMarkerLastTexH) * scale;
                bool hasGlow = _questMarkerGlowSprite != null && _questMarkerGlowSprite.Visible;
                return (topLocalY, bottomLocalY, visualTopLocalY, hasGlow, scale);
            }
            if (_questMarkerLabel != null && _questMarkerLabel.Visible)
            {
                float topLocalY = _questMarkerLabel.Position.Y;
                return (topLocalY, topLocalY + 24f, visualTopLocalY, false, 1f);
            }
            return (visualTopLocalY, visualTopLocalY, visualTopLocalY, false, 1f);
        }

        /// <summary>
        /// Places the marker bottom above the visual top by 16 px, by 34 px for NPCs taller than
        /// 105 px, or by 32 px when a head effect is active, plus 8 px for gold tiers. For example
        /// a top of -100 with a gold 32 px frame (anchor 0, scale 1.18) gives bottom -124 and a
        /// sprite Y of round(-124 - 37.76) = -162.
        /// </summary>
        void UpdateQuestMarkerPosition()
        {
            float visualTopLocalY = ResolveNpcVisualTopLocalY();
            // Visual tops above -105 px count as tall and get the larger gap.
            bool isTaller = visualTopLocalY < -105f;
            bool hasContentBubble = _contentHeadEffect != null;
            bool isGold = _questMarkerTier == NpcQuestMarkerTier.GoldExclaim
                || _questMarkerTier == NpcQuestMarkerTier.GoldQuestionHidden;
            // 任务标记保持在可见头顶之上；有头顶特效时再上移，避免遮挡。
            float headOffset = (hasContentBubble ? 32f : isTaller ? 34f : 16f)
                + (isGold ? 8f : 0f);

            // 文字标记
            if (_questMarkerLabel != null && _questMarkerLabel.Visible)
            {
                // Label height is at least 22 px so an unmeasured label is still lifted clear of
                // the head.
                float textHeight = Mathf.Max(22f, _questMarkerLabel.Size.Y);
                float markerBottom = visualTopLocalY - headOffset;
                float labelY = Godot.Mathf.Round(markerBottom - textHeight);
                _questMarkerLabel.Position = new Vector2(
                    Godot.Mathf.Round(-_questMarkerLabel.ContentWidth * 0.5f),
                    labelY);
            }

            // 贴图标记
            if (_questMarkerSprite != null && _questMarkerSprite.Visible)
            {
                // Texture height is at least 16 px for the same reason when the frame is tiny.
                float texHeight = Mathf.Max(16f, _questMarkerLastTexH);
                float markerScaleX = _questMarkerSprite.Scale.X;
                float markerScaleY = _questMarkerSprite.Scale.Y;
                float spriteOriginOffsetY = -_questMarkerLastOy;
                float spriteBottomOffsetY = spriteOriginOffsetY + texHeight;
                float markerBottom = visualTopLocalY - headOffset;
                float markerY = Godot.Mathf.Round(markerBottom - spriteBottomOffsetY * markerScaleY);
                _questMarkerSprite.Position = new Vector2(0f, markerY);
                if (_questMarkerGlowSprite != null && _questMarkerGlowSprite.Visible)
                {
                    // 发光层中心对准标记贴图中心
                    float glowX = (-_questMarkerLastOx + _questMarkerLastTexW * 0.5f) * markerScaleX;
                    // Glow center = marker position plus the scaled distance from the anchor to
                    // the texture center.
                    float glowY = markerY + (-_questMarkerLastOy + _questMarkerLastTexH * 0.5f) * markerScaleY;
                    _questMarkerGlowSprite.Position = new Vector2(glowX, glowY);
                }
            }
        }

        /// <summary>
        /// Image rows listed in clockwise order. SetDirection steps along this ring, so row 6 is
        /// followed by 3, then 7, and so on.
        /// </summary>
        static int[] ClockwiseDirRing = new int[] { 6, 3, 7, 0, 4, 1, 5, 2 };

        /// <summary>
        /// With smooth turning on an 8-direction model, a turn of two or more ring positions moves
        /// one position per call, throttled to 36 ms. For example, from row 6 (ring index 0) to row
        /// 0 (index 3): cwDist 3 steps to row 3, then 7, then 0 is one step away and is set
        /// directly. Reaching the target needs repeated calls, or SetContentMoving(false), which
        /// snaps to it.
        /// </summary>
        public void SetDirection(int imageDir, bool smooth = false)
        {
            // 非平滑或非 8 方向：一次切到位
            if (!smooth || ImageDirectionCount != 8)
            {
                _smoothTargetDir = null;
                _dir = imageDir;
                ShowFrame();
                return;
            }

            // Already facing the target with no turn pending.
            if (_dir == imageDir && _smoothTargetDir == null)
            {
                return;
            }
            int curIdx = Array.IndexOf(ClockwiseDirRing, _dir);
            int tgtIdx = Array.IndexOf(ClockwiseDirRing, imageDir);
            // A row that is not on the ring cannot be stepped and is set directly.
            if (curIdx < 0 || tgtIdx < 0)
            {
                _smoothTargetDir = null;
                _dir = imageDir;
                ShowFrame();
                return;
            }

            // Clockwise distance on the ring from 0 to 7; 1 or 7 means neighbouring rows.
            int cwDist = (tgtIdx - curIdx + 8) % 8;
            // 相差不超过一格直接切换，否则逐级转身
            if (cwDist <= 1 || cwDist >= 7)
            {
                _smoothTargetDir = null;
                _dir = imageDir;
                ShowFrame();
                return;
            }

            // The target is recorded even when throttled, so stopping movement can still snap to
            // it.
            _smoothTargetDir = imageDir;
            ulong now = Time.GetTicksMsec();
            // 节流：每级转身间隔至少 DirSmoothStepMs
            if (now - _lastDirStepMs < DirSmoothStepMs)
            {
                return;
            }
            // 顺时针距离不超过半圈则顺时针转一格，否则逆时针。
            int step = cwDist <= 4 ? 1 : -1;
            // Steps clockwise for distances up to 4 and counter-clockwise beyond, e.g. a distance
            // of 6 turns back by one.
            _dir = ClockwiseDirRing[(curIdx + step + 8) % 8];
            _lastDirStepMs = now;
            ShowFrame();
        }

        // Nick文本节点引用
        RichTextDisplay _headTitle;
        RichTextDisplay _headName;

        // 内容编辑器接管头顶名称/称谓后，不再由地图 NPC 外观加载重建。
        bool _contentHeadOverridden;

        /// <summary>
        /// Stacks title and name below the node origin, title at Y 10 and name at 25 (or at 10
        /// without a visible title). Both are centered on their content width and raised by the
        /// jump height, e.g. a jump of 20 puts the title at -10.
        /// </summary>
        void LayoutHeadLabels()
        {
            bool hasTitle = _headTitle != null && _headTitle.Visible;
            const float baseY = 10f;
            const float lineGap = 15f;   // 称谓与名称行距
            if (_headTitle != null)
            {
                _headTitle.Position = new Vector2(
                    Godot.Mathf.Round(-_headTitle.ContentWidth / 2f),
                    Godot.Mathf.Round(baseY - _contentJumpHeight));
            }
            if (_headName != null)
            {
                float nameY = hasTitle ? baseY + lineGap : baseY;
                _headName.Position = new Vector2(
                    Godot.Mathf.Round(-_headName.ContentWidth / 2f),
                    Godot.Mathf.Round(nameY - _contentJumpHeight));
            }
        }

        public RichTextDisplay HeadTitleLabel => _headTitle;
        public RichTextDisplay HeadNameLabel => _headName;
        /// <summary>
        /// An empty name falls back to the data name. The name label is created when needed, its
        /// color reset, and the revision bumped only when the shown name actually changes.
        /// </summary>
        public void SetNick(string name)
        {
            string effective = !string.IsNullOrEmpty(name)
                ? name : (Data.Name ?? string.Empty);
            bool displayNameChanged = !string.Equals(
                _currentDisplayName,
                effective,
                StringComparison.Ordinal);
            _currentDisplayName = effective;

            if (_headName == null && !string.IsNullOrEmpty(effective))
            {
                _headName = CharacterEntity.MakeHeadRich(16, ClassicColorRules.OFFICIAL_LABEL_NPC);
                _headName.Name = "HeadName";
                Node.AddChild(_headName);
            }
            if (_headName != null)
            {
                _headName.SetDefaultColor(ClassicColorRules.OFFICIAL_LABEL_NPC);
                _headName.SetText(effective);
                // An empty effective name hides the label instead of leaving a blank one.
                _headName.Visible = !string.IsNullOrEmpty(effective);
            }
            LayoutHeadLabels();
            // 悬停描金
            ApplyHover();
            if (displayNameChanged)
            {
                BumpWorldNpcRevision();
            }
        }

        /// <summary>隐藏称谓，并标记头顶文字由内容接管。</summary>
        public void ClearContentTitle()
        {
            // Marks the head text as content-owned so a later BuildVisuals does not recreate the
            // title from map data.
            _contentHeadOverridden = true;
            if (_headTitle != null) _headTitle.Visible = false;
            LayoutHeadLabels();
        }

        /// <remarks>
        /// 内容权威的显隐、名称、称谓与朝向。
        /// 剧情动作结束后回写状态时传 <paramref name="applyDirection"/>=false，保留动作最后设定的方向。
        /// </remarks>
        public void ApplyContentState(
            bool visible, string name, string title, int direction,
            bool applyDirection = true, float emojiFrameSeconds = 0.1f)
        {
            // Only the visible case updates head text and direction; a hidden request leaves
            // labels untouched and only changes visibility.
            if (visible)
            {
                _contentHeadOverridden = true;
                if (applyDirection)
                {
                    SetDirection(direction);
                }
                // A null name clears the name label. CurrentDisplayName, however, falls back to
                // the data name.
                string displayName = name ?? string.Empty;
                string displayTitle = CharacterEntity.NormalizeOfficialTitleMarkup(title);
                SetContentHead(ref _headTitle, displayTitle, "HeadTitle",
                    ClassicColorRules.OFFICIAL_LABEL_TITLE, emojiFrameSeconds);
                SetContentHead(ref _headName, displayName, "HeadName",
                    ClassicColorRules.OFFICIAL_LABEL_NPC, emojiFrameSeconds);
                LayoutHeadLabels();
                ApplyHover();
                string nextDisplayName = !string.IsNullOrEmpty(displayName)
                    ? displayName : (Data.Name ?? string.Empty);
                if (!string.Equals(_currentDisplayName, nextDisplayName, StringComparison.Ordinal))
                {
                    _currentDisplayName = nextDisplayName;
                    BumpWorldNpcRevision();
                }
            }
            // 叙事隔离期间只记录期望可见性，保持隐藏。
            var narrativeManager = NpcManager.Instance;
            // During isolation the content's wish is recorded for later restore and the NPC stays
            // hidden.
            if (narrativeManager is { IsNarrativeIsolated: true })
            {
                narrativeManager.RecordIsolatedNpcDesiredVisibility(this, visible);
                SetVisible(false);
            }
            else
            {
                SetVisible(visible);
            }
        }

        /// <summary>
        /// Updates or creates a head label by reference. Empty text never creates a node; an
        /// existing one is hidden.
        /// </summary>
        void SetContentHead(ref RichTextDisplay text, string value, string nodeName,
            Color defaultColor, float emojiFrameSeconds)
        {
            string next = value ?? string.Empty;
            if (text == null && next.Length == 0)
            {
                return;
            }
            // 需要时创建节点
            if (text == null)
            {
                text = CharacterEntity.MakeHeadRich(16, defaultColor);
                text.Name = nodeName;
                Node.AddChild(text);
            }
            text.EmojiFrameSeconds = emojiFrameSeconds;
            text.SetDefaultColor(defaultColor);
            text.SetText(next);
            text.Visible = next.Length > 0;
        }

        /// <summary>
        /// The shadow is not a child of Node, so it has to be freed separately.
        /// </summary>
        public void DestroyShadow() => _shadow?.QueueFree();

        /// <summary>
        /// The outermost node of this NPC in the actor tree, which ClearAll frees.
        /// </summary>
        public Node2D SceneRoot => _contentSortRoot ?? Node;
        /// <summary>
        /// Role body model first, then the content model, then the map model.
        /// </summary>
        public string CurrentModel => _roleBody?.ModelKey ?? _contentModel ?? Data.Model;
        /// <summary>
        /// Only ApplyContentPosition sets this, to true.
        /// </summary>
        public bool HasContentPosition { get; private set; }

        /// <summary>
        /// 内容头顶特效：返回 null 表示成功，否则返回错误说明。
        /// </summary>
        public string ApplyContentHeadEffect(Lordemex.SharedLogic.ContentProcess.ContentHeadEffect effect)
        {
            // An equal effect keeps the running visual. Otherwise the old visual is freed first,
            // and null simply clears it.
            if (Equals(effect, _contentHeadEffect))
            {
                return null;
            }
            _contentHeadVisual?.QueueFree();
            _contentHeadVisual = null;
            _contentHeadEffect = null;
            if (effect == null)
            {
                return null;
            }
            // A pack effect id wins; otherwise the status registry is checked for the key itself
            // or the key with the "状态_" prefix.
            if (effect.EffectUid != 0 && !string.IsNullOrEmpty(effect.EffectPack))
            {
                _contentHeadVisual = BattleEffectPlayer.SpawnPackUidEffect(
                    Node, Node.GlobalPosition, effect.EffectPack, effect.EffectUid,
                    "Status_" + effect.EffectKey, BattleEffectType.Status,
                    true, effect.FxOffsetX, effect.FxOffsetY);
            }
            else if (Lordemex.Client.Battle.Visual.BattleVisualRegistry.Has(effect.EffectKey)
                     || Lordemex.Client.Battle.Visual.BattleVisualRegistry.Has("状态_" + effect.EffectKey))
            {
                _contentHeadVisual = BattleEffectPlayer.SpawnStatusAt(Node, Node.GlobalPosition, effect.EffectKey);
            }
            // On failure no effect is recorded, so the same effect is tried again on the next
            // call.
            if (_contentHeadVisual == null)
            {
                return "NPC头顶特效没有可播放资源: " + effect.EffectKey;
            }
            _contentHeadEffect = effect;
            // Effect timing follows the world clock at the requested frame rate.
            _contentHeadVisual.UseWorldClock = true;
            _contentHeadVisual.SetFps(effect.FrameRate);
            // 头顶特效叠在 NPC 图层之上
            _contentHeadVisual.ZIndex = 1;
            UpdateContentHeadEffectPosition();
            GameLog.I($"[ContentNpc.HeadEffect] npc={Data.Id} effect={effect.EffectKey} fps={effect.FrameRate}");
            return null;
        }

        /// <summary>
        /// Puts the head effect at the top of the hit rect plus the effect's Y offset, then
        /// re-places the quest marker, so every ShowFrame also moves the marker.
        /// </summary>
        void UpdateContentHeadEffectPosition()
        {
            if (_contentHeadVisual != null)
            {
                _contentHeadVisual.Position = new Vector2(
                    0f,
                    HitRect.Position.Y - Node.GlobalPosition.Y + _contentHeadEffect.OffsetY);
            }
            UpdateQuestMarkerPosition();
        }

        public void SetVisible(bool visible)
        {
            // Compared before assigning so the revision is only bumped on a real change.
            bool visibilityChanged = Node.Visible != visible;
            Node.Visible = visible;
            if (_shadow != null) _shadow.Visible = visible;
            if (visible)
            {
                // The cached rect is restored when shown; if it is empty, a frame is drawn to
                // compute one, and if that still gives nothing, the default 60x80 rect is used.
                HitRect = _cachedHitRect;
                if (!HitRect.HasArea())
                {
                    ShowFrame();
                }
                if (!HitRect.HasArea())
                {
                    UpdateHitRect();
                }
            }
            else
            {
                // A hidden NPC exposes an empty rect so hit testing and head placement skip it.
                HitRect = default;
            }
            // 可见性变化时同步动画播放
            UpdateRolePlayback();
            if (visibilityChanged)
            {
                BumpWorldNpcRevision();
            }
        }

        /// <summary>
        /// 鼠标悬停高亮：身体/武器 Modulate + 头名 金色覆盖。
        /// </summary>
        public void SetHover(bool hovered)
        {
            if (_hovered == hovered)
            {
                return;
            }
            _hovered = hovered;
            ApplyHover();
        }

        void ApplyHover()
        {
            // Hover multiplies body colors by 1.6 to brighten them; otherwise plain white keeps
            // the texture colors.
            var bright = _hovered
                ? new Color(1.6f, 1.6f, 1.6f, 1.0f)  // 体高亮
                : ClassicColorRules.WHITE;
            _body?.SetModulate(bright);
            _weapon?.SetModulate(bright);
            if (_roleBody != null)
            {
                _roleBody.Modulate = bright;
            }
            // 头名：悬停时金色覆盖
            _headName?.SetColorOverride(_hovered ? ClassicColorRules.OFFICIAL_LABEL_FOCUS : null);
        }

        public void BeginDialogueFacing()
        {
            // Only NPCs whose data enables dialogue turning react, and only once per open
            // dialogue.
            if (!Data.OfficialDialogueTurn || _dialogueOpen)
            {
                return;
            }
            var leader = PartyManager.Instance?.Leader;
            if (leader == null)
            {
                return;
            }
            var delta = leader.GlobalPosition - Node.GlobalPosition;
            if (delta == Vector2.Zero)
            {
                return;
            }
            // Converts the angle to the leader into one of 8 sectors times 4. For a leader
            // directly to the right: (0 + 675)/45 + 0.5 = 15.5, then 15 % 8 = 7, giving 28;
            // directly below (90°) gives 4.
            int direction = (int)(((int)Mathf.RadToDeg(Mathf.Atan2(delta.Y, delta.X)) + 720 - 45) / 45f + 0.5f) % 8 * 4;
            int imageDirectionCount = ImageDirectionCount;
            // With 8 image directions the table picks the row, e.g. 28 gives row 7. Other counts
            // divide the 32-step circle evenly, e.g. 4 directions and 28 gives ((28 + 4) % 32) / 8
            // = 0.
            int imageDirection = imageDirectionCount == 8
                ? OfficialImageDirections[direction]
                : (int)(((direction + 16f / imageDirectionCount) % 32f) / (32f / imageDirectionCount));
            // The original facing is only captured on the first turn, so repeated dialogues still
            // restore the pre-dialogue direction.
            var restoreDirection = _dialogueOriginalDirection ?? (_dialogueOriginalDirection = _dir).Value;
            _dialogueOpen = true;
            _dir = imageDirection;
            ShowFrame();
            GameLog.D($"[NpcManager.OfficialTurn] begin scene={Data.SceneId} npc={Data.Id}:{Data.Name} dir={restoreDirection}->{_dir} image_directions={imageDirectionCount} action_direction={direction}");
        }

        public void EndDialogueFacing()
        {
            // Does not turn back; RestoreDialogueFacing does that from OnTick once the leader is
            // far away.
            _dialogueOpen = false;
        }

        void RestoreDialogueFacing()
        {
            // Nothing to restore while the dialogue is open or when no original facing was saved.
            if (_dialogueOpen || _dialogueOriginalDirection == null)
            {
                return;
            }
            var target = PartyManager.Instance?.Leader;
            // The facing is kept until the leader is more than 1024 px away; with no leader it is
            // also kept.
            if (target == null
                || target.GlobalPosition.DistanceSquaredTo(Node.GlobalPosition) <= OfficialTurnRestoreDistance * OfficialTurnRestoreDistance)
            {
                return;
            }
            // The restored direction becomes visible at the next ShowFrame, not here.
            _dir = _dialogueOriginalDirection.Value;
            _dialogueOriginalDirection = null;
            GameLog.D($"[NpcManager.OfficialTurn] restore scene={Data.SceneId} npc={Data.Id}:{Data.Name} dir={_dir}");
        }

        /// <summary>
        /// Frame timer callback. On every early exit a one-shot timer is re-armed with Start(-1),
        /// which in Godot restarts with the current WaitTime, so the animation resumes when
        /// conditions allow; repeating timers keep running on their own.
        /// </summary>
        void OnTick()
        {
            if (SceneManager.Instance?.IsInBattle == true)
            {
                if (_timer.OneShot)
                {
                    _timer.Start(-1);
                }
                return;
            }
            // NPCs outside the expanded camera view do not advance frames.
            if (FollowCamera.Instance != null &&
                !VisualLoadBounds(FollowCamera.Instance.WorldViewRect).HasPoint(Node.GlobalPosition))
            {
                if (_timer.OneShot)
                {
                    _timer.Start(-1);
                }
                return;
            }
            RestoreDialogueFacing();
            // A role body animates itself; the tick only refreshes position, facing and hit rect.
            if (_roleBody != null)
            {
                ShowFrame();
                return;
            }
            // With no content action, animation pauses when content disabled step animation while
            // still, or walk animation while moving; a null flag counts as enabled.
            if (_contentAction == null && (
                (!_contentMoving && _contentStepAnime == false)
                || (_contentMoving && _contentWalkAnime == false)))
            {
                if (_timer.OneShot)
                {
                    _timer.Start(-1);
                }
                return;
            }
            if (_body == null || !_body.HasLayers)
            {
                return;
            }
            // 有动作脚本时按帧序列播放；否则逐帧循环，循环结束时随机切换待机动作
            var std = _bodyShowingWalk ? _walkStand : _officialStand;
            // Script playback: each tick moves to the next scripted frame and waits that frame's
            // own duration.
            if (std != null)
            {
                _standCursor = (_standCursor + 1) % std.Frames.Length;
                _frame = std.Frames[_standCursor];
                _timer.Start(std.Durations[_standCursor]);
            }
            else
            {
                // Plain looping. When an idle loop wraps to 0 and random stems exist, a random
                // action is swapped in, e.g. 8 frames with _frame 7 gives next 0 and a new stem.
                int next = (_frame + 1) % _body.FrameNum;
                if (!_bodyShowingWalk && !_contentMoving && next == 0
                    && _randomStems is { Count: > 0 } && _modelDir != null)
                {
                    var stem = _randomStems[_rng.Next(_randomStems.Count)];
                    if (_modelDir.StartsWith("hd:", StringComparison.Ordinal))
                    {
                        // hd models load the stem through the official loader, replacing the
                        // weapon with the action's weapon or with nothing.
                        if (OfficialModelLoader.TryLoadAction(_modelDir["hd:".Length..], stem, out var loaded))
                        {
                            _cachedBubbleHeadLocalTopY = null;
                            _body.SetLayers(loaded.ToBodyLayers());
                            if (_weapon != null)
                                _weapon.SetLayers(loaded.Weapon != null ? new List<WasReader> { loaded.Weapon } : new());
                        }
                        else
                            _weapon?.SetLayers(new List<WasReader>());
                    }
                    else
                    {
                        // Folder models keep the current body if the stem fails to load; the
                        // weapon follows the stem when a weapon folder is known.
                        var list = LayeredWasStack.LoadLayers(_modelDir, stem);
                        if (list.Count > 0) { _cachedBubbleHeadLocalTopY = null; _body.SetLayers(list); }
                        if (_weapon != null && _weaponDir != null)
                            _weapon.SetLayers(LayeredWasStack.LoadLayers(_weaponDir, stem));
                    }
                }
                _frame = next;
            }
            ShowFrame();
        }

        void ShowFrame()
        {
            // A role body replaces layer drawing: it is raised by the jump height, turned, and its
            // bounds become the hit rect.
            if (_roleBody != null)
            {
                _roleBody.Position = new Vector2(0f, -_contentJumpHeight);
                _roleBody.SetFacingDir(_dir);
                _cachedHitRect = _roleBody.AppearanceBounds();
                HitRect = Node.Visible ? _cachedHitRect : default;
                UpdateContentHeadEffectPosition();
                return;
            }
            if (_body == null || !_body.HasLayers)
            {
                return;
            }
            // Body and weapon show the same direction and frame and are raised together by the
            // jump height.
            _body.ShowFrame(_dir, _frame);
            _body.SetPosition(new Vector2(0f, -_contentJumpHeight));
            _weapon?.SetPosition(new Vector2(0f, -_contentJumpHeight));
            _weapon?.ShowFrame(_dir, _frame);

            var main = _body.Main;
            // The hit rect uses the main layer's base direction and wraps the frame by its count,
            // so a frame past the end still yields a rect.
            int baseDir = main.BaseDirection(_dir);
            if (main.GetFrame(baseDir, _frame % main.FrameNum) is { Img: { } img } fd)
            {
                // 锚点在 fd.X/fd.Y，尺寸取当前帧图片。
                UpdateHitRect(img.GetWidth(), img.GetHeight(), fd.X, fd.Y);
            }
            // The head effect and quest marker follow every redraw.
            UpdateContentHeadEffectPosition();
        }

        /// <summary>
        /// Rect from the frame anchor and size, raised by the jump height. With the defaults at
        /// world (200, 300) it is (170, 230, 60, 80); an 80x100 frame with anchor (40, 90) gives
        /// (160, 210, 80, 100).
        /// </summary>
        void UpdateHitRect(int w = 60, int h = 80, int ox = 30, int oy = 70)
        {
            _cachedHitRect = new Rect2(_worldPos.X - ox, _worldPos.Y - oy - _contentJumpHeight, w, h);
            HitRect = Node.Visible ? _cachedHitRect : default;
        }

        /// <summary>应用剧情外观参数：不透明度、行走/踏步动画开关、重置动画帧。</summary>
        public void ApplyContentAppearance(Lordemex.SharedLogic.Network.Dto.Content.WorldActorAppearanceDto appearance)
        {
            // Opacity is applied first so it is in place before playback flags restart animation.
            ApplyContentOpacity(appearance.Opacity, appearance.Transparent);
            _contentWalkAnime = appearance.WalkAnime;
            _contentStepAnime = appearance.StepAnime;
            UpdateRolePlayback();
            // Resetting the pattern restarts both plain looping and scripted playback from their
            // first frame.
            if (appearance.ResetPattern)
            {
                _frame = 0;
                _standCursor = 0;
                ShowFrame();
            }
        }

        /// <summary>全层不透明度；显式透明优先且保持 0。</summary>
        public void ApplyContentOpacity(double opacity, bool? transparent)
        {
            // Opacity is on a 0 to 255 scale and clamped, e.g. 128 gives about 0.50 and 300 gives
            // 1; an explicit transparent flag gives 0 whatever the opacity.
            float alpha = transparent == true
                ? 0f
                : Godot.Mathf.Clamp((float)(opacity / 255d), 0f, 1f);
            // Only alpha changes; the node's color tint is kept, and the shadow gets the same
            // alpha.
            Node.Modulate = new Color(Node.Modulate, alpha);
            if (_shadow != null)
            {
                _shadow.Modulate = new Color(_shadow.Modulate, alpha);
            }
        }

        public void ApplyContentMotionHeading(int imageRow)
        {
            // A content-driven heading discards the saved dialogue facing so the dialogue restore
            // cannot override it later.
            _dialogueOriginalDirection = null;
            SetDirection(imageRow);
        }

        bool _contentMoving;
        /// <summary>
        /// Walk and step animation switches from content; null means not specified and is treated
        /// as enabled.
        /// </summary>
        bool? _contentWalkAnime;
        bool? _contentStepAnime;
        /// <summary>
        /// Character body used when content supplies a role appearance; while set, the layer stacks
        /// are hidden.
        /// </summary>
        CharacterEntity _roleBody;

        /// <summary>
        /// 内容移动状态切换（静止/行走动画）。
        /// </summary>
        public void SetContentMoving(bool moving)
        {
            // When movement stops, a pending smooth turn snaps to its target so the NPC does not
            // stand mid-turn.
            _contentMoving = moving;
            // 停止时落到平滑转身的目标朝向。
            if (!moving && _smoothTargetDir.HasValue)
            {
                _dir = _smoothTargetDir.Value;
                _smoothTargetDir = null;
                ShowFrame();
            }
            UpdateRolePlayback();
        }

        /// <summary>
        /// Current jump lift in pixels; ShowFrame, UpdateHitRect, LayoutHeadLabels and the bubble
        /// height all subtract it.
        /// </summary>
        float _contentJumpHeight;

        // ── 延后加载的实例：先不建动画/阴影/头顶文字，进入加载范围后再补齐 ──
        bool _visualDeferred;
        /// <summary>
        /// Content state that arrived before the visuals were built; EnsureVisual applies it after
        /// building.
        /// </summary>
        ContentNpcStateDto _deferredView;
        /// <summary>
        /// Heading received while deferred, applied after the view so it wins over the view's
        /// direction.
        /// </summary>
        int? _deferredHeading;
        Node2D _deferredShadowLayer;
        /// <summary>
        /// 0 means no cooldown; after a failed EnsureVisual it holds the time when retrying is
        /// allowed again.
        /// </summary>
        ulong _visualRetryAfterMs;
        const ulong VisualRetryCooldownMs = 2000;

        internal bool IsVisualRetryCoolingDown(ulong nowMs) =>
            _visualRetryAfterMs != 0 && nowMs < _visualRetryAfterMs;

        public bool VisualDeferred => _visualDeferred;

        /// <summary>
        /// Returns false when visuals already exist, so the caller must apply the state directly.
        /// Storing a new view also clears any retry cooldown.
        /// </summary>
        public bool DeferView(ContentNpcStateDto view)
        {
            if (!_visualDeferred)
            {
                return false;
            }
            _deferredView = view;
            _deferredHeading = view.Heading;
            _visualRetryAfterMs = 0;
            return true;
        }

        /// <summary>
        /// Builds a deferred entity. The appearance comes from the content view's model and action,
        /// from the map model through the placeholder path when there is no view, or is skipped
        /// when the view has a role appearance. It then applies the stored view and heading and
        /// clears the deferred state; on any failure it sets a 2 s retry cooldown and returns
        /// false.
        /// </summary>
        public bool EnsureVisual(Node2D shadowLayer = null)
        {
            if (!_visualDeferred)
            {
                return true;
            }
            var view = _deferredView;
            var appearance = view?.RoleAppearance != null ? null : view != null
                ? LoadAppearance(Data, view.Model == Data.Model ? null : view.Model, view.Action)
                : LoadAppearanceWithPlaceholder(Data, () => RefreshAppearanceFromCache());
            if (appearance == null && view?.RoleAppearance == null)
            {
                _visualRetryAfterMs = Time.GetTicksMsec() + VisualRetryCooldownMs;
                GameLog.E($"[NPC·镜头加载] 缺外观 scene={Data.SceneId} npc={Data.Id} model={view?.Model ?? Data.Model}");
                return false;
            }
            if (appearance != null)
            {
                _dir = appearance.Direction;
            }
            // 尚未建立视觉节点时补建动画、阴影与头顶文字
            if (_timer == null)
            {
                BuildVisuals(appearance, shadowLayer ?? _deferredShadowLayer);
            }

            if (view != null)
            {
                // 角色外观优先，其次内容模型与动作。
                string error = view.RoleAppearance != null
                    ? ApplyRoleAppearance(view.RoleAppearance)
                    : ApplyContentModel(view.Model, view.Action, view.ActionFrameCount is { } frames ? frames / (double)view.ActionFrameRate.Value : null);
                // Head effect errors count only when the appearance itself succeeded.
                error ??= ApplyContentHeadEffect(view.HeadEffect);
                if (error != null)
                {
                    _visualRetryAfterMs = Time.GetTicksMsec() + VisualRetryCooldownMs;
                    GameLog.E($"[NPC·镜头加载] scene={Data.SceneId} npc={Data.Id} error={error}");
                    return false;
                }
                // The content heading wins, then the view's direction, then the map direction.
                int dir = view.Heading is { } heading
                    ? ContentNpcHeading.ImageRow(ImageDirectionCount, heading)
                    : view.Direction ?? NpcManager.GgeDir(Data.Dir);
                // The emoji frame time is count divided by rate, e.g. 4 frames at 8 gives 0.5 s;
                // 0.1 s when not given.
                ApplyContentState(view.Visible, view.Name, view.Title, dir,
                    true, view.EmojiFrameCount is { } emojiFrames
                        ? (float)emojiFrames / view.EmojiFrameRate.Value : 0.1f);
                // 隐藏的 NPC 不显示任务标记
                if (view.QuestMarkerTier is { } questMarkerTier)
                {
                    // A hidden NPC gets no quest marker even when the view carries a tier.
                    SetQuestMarker(view.Visible ? questMarkerTier : NpcQuestMarkerTier.None);
                }
            }
            if (_deferredHeading is { } lateHeading)
            {
                ApplyContentMotionHeading(ContentNpcHeading.ImageRow(ImageDirectionCount, lateHeading));
                _deferredHeading = null;
            }
            ShowFrame();
            // Deferred state is cleared only after everything succeeded, so a failure leaves it
            // eligible for retry.
            _visualDeferred = false;
            _deferredView = null;
            _visualRetryAfterMs = 0;
            GameLog.D($"[NPC·镜头加载] scene={Data.SceneId} npc={Data.Id}:{Data.Name} world={Node.GlobalPosition}");
            return true;
        }

        public void ApplyWorldHeading(int heading)
        {
            // While deferred, only the latest heading is kept and applied after EnsureVisual
            // builds the entity.
            if (_visualDeferred)
            {
                _deferredHeading = heading;
                return;
            }
            ApplyContentMotionHeading(ContentNpcHeading.ImageRow(ImageDirectionCount, heading));
        }

        /// <summary>
        /// Switches the layer look to a content model or action and returns an error string when
        /// nothing can be played, or null on success.
        /// </summary>
        public string ApplyContentModel(string model, string action = null, double? actionFrameSeconds = null)
        {
            // 未指定模型时使用地图 NPC 自带模型。
            string m = model ?? Data.Model;
            if (string.IsNullOrEmpty(m)) return "剧情NPC页面未提供外观";
            // An identical model, action and frame time skips reloading, but still drops any role
            // body and refreshes playback so the layer look is shown again.
            if (m == (_contentModel ?? Data.Model) && action == _contentAction
                && actionFrameSeconds == _contentActionFrameSeconds)
            {
                // 重复的状态不重新加载外观。
                ClearRoleAppearance();
                UpdateRolePlayback();
                return null;
            }
            // The map model is passed as null so it loads like the initial map appearance.
            var appearance = LoadAppearance(Data, m == Data.Model ? null : m, action);
            if (appearance == null)
            {
                string err = action == null
                    ? "外观模型没有可播放素材: " + m
                    : "外观模型缺少动作: " + m + "/" + action;
                GameLog.E($"[ContentNpc.Model] scene={Data.SceneId} npc={Data.Id} {err}");
                return err;
            }
            ClearRoleAppearance();
            _cachedBubbleHeadLocalTopY = null;
            _idleLayers = appearance.BodyLayers;
            // A forced action gets no walk layers, so UpdateRolePlayback never switches it to
            // walking.
            _walkLayers = action != null ? new() : (appearance.WalkBodyLayers ?? new());
            _weaponIdleLayers = appearance.WeaponLayers;
            // A forced action also drops the walk weapon.
            _weaponWalkLayers = action == null ? appearance.WalkWeaponLayers : null;
            _bodyShowingWalk = false;
            _walkStand = null;
            _body.SetLayers(_idleLayers);
            _modelDir = appearance.ModelDir;
            _weaponDir = appearance.WeaponDir;
            _randomStems = appearance.RandomStems;
            if (appearance.WeaponLayers is { Count: > 0 })
            {
                _weapon ??= new LayeredWasStack(Node, "NpcWeaponLayer");
                _weapon.SetLayers(appearance.WeaponLayers);
            }
            else
            {
                _weapon?.SetLayers(new List<WasReader>());
            }
            // Alias stand scripts apply only without an action, and for the map model only when it
            // is not random-idle; an hd stand from the new main reader overrides them.
            _officialStand = action == null && (m != Data.Model || !Data.IdleRandom)
                && OfficialModelAliases.TryGetStandAction(m, out var officialStand)
                ? officialStand
                : null;
            if (BaseModelHd.TryStandAction(_body.Main, out var hdStand))
            {
                _officialStand = hdStand;
            }
            _standCursor = 0;
            _frame = _officialStand?.Frames[0] ?? 0;
            _timer.OneShot = _officialStand != null;
            // The wait is the script's first duration, else the content frame time, else 0.12 s.
            _timer.Start(_officialStand?.Durations[0] ?? actionFrameSeconds ?? FrameInterval);
            _dialogueOriginalDirection = null;
            ApplyHover();
            GameLog.I($"[ContentNpc.Model] scene={Data.SceneId} npc={Data.Id} model={CurrentModel}->{m} action={action ?? "default"} directions={ImageDirectionCount} layers={appearance.BodyLayers.Count}");
            // Recorded after the log so CurrentModel in the log still shows the previous model.
            _contentModel = m;
            _contentAction = action;
            _contentActionFrameSeconds = actionFrameSeconds;
            UpdateRolePlayback();
            ShowFrame();
            return null;
        }


        /// <summary>
        /// 内容驱动的摆放坐标：移动视觉节点与阴影，并刷新命中区。
        /// </summary>
        public void ApplyContentPosition(Vector2 worldPosition, bool log = true)
        {
            // Moves the node (and sort wrapper) and the shadow 4 px below, then redraws so the hit
            // rect uses the new position.
            HasContentPosition = true;
            PlaceContentVisual(worldPosition);
            if (_shadow != null)
            {
                _shadow.GlobalPosition = worldPosition + new Vector2(0f, 4f);
            }
            _worldPos = worldPosition;
            ShowFrame();
            if (log)
            {
                GameLog.D($"[ContentNpc.Position] scene={Data.SceneId} npc={Data.Id} world={worldPosition} shadow={_shadow?.GlobalPosition} hit={HitRect}");
            }
        }

        // 渲染优先级：通过排序父节点的 Y 偏移调整遮挡顺序。
        public void ApplyContentRenderPriority(int priorityType)
        {
            // Each priority step shifts sorting by 500 px, e.g. 1 gives 0, 2 gives 500 and 0 gives
            // -500.
            float nextOffset = (priorityType - 1) * 500;
            if (Mathf.IsEqualApprox(nextOffset, _contentSortOffset))
            {
                return;
            }
            _contentSortOffset = nextOffset;
            // The wrapper is inserted at the node's index under the same parent and the node is
            // moved into it, so the NPC keeps its place in the actor list.
            if (_contentSortRoot == null)
            {
                var parent = Node.GetParent();
                int index = Node.GetIndex();
                _contentSortRoot = new Node2D { Name = $"{Node.Name}_Sort" };
                parent.AddChild(_contentSortRoot);
                parent.MoveChild(_contentSortRoot, index);
                // Godot's Reparent keeps the global transform by default, and PlaceContentVisual
                // sets positions right after.
                Node.Reparent(_contentSortRoot);
            }
            PlaceContentVisual(_worldPos);
            GameLog.D($"[ContentNpc.Sort] scene={Data.SceneId} npc={Data.Id} priority={priorityType} sortOffset={nextOffset}");
        }

        /// <summary>
        /// The wrapper sits at the position plus the sort offset, which changes Y sorting, while
        /// the node itself is put back at the true position so it is drawn in place.
        /// </summary>
        void PlaceContentVisual(Vector2 worldPosition)
        {
            if (_contentSortRoot != null)
            {
                _contentSortRoot.GlobalPosition = worldPosition + new Vector2(0f, _contentSortOffset);
            }
            Node.GlobalPosition = worldPosition;
        }

        /// <summary>跳跃高度（px）：身体、命中区与头顶文字整体上移；为 0 时落回地面。</summary>
        public void ApplyContentJumpHeight(float height)
        {
            // Labels are moved up with the jump, and ShowFrame raises the body, hit rect and head
            // effect.
            _contentJumpHeight = height;
            LayoutHeadLabels();
            ShowFrame();
        }

        /// <summary>
        /// 服务端提供的角色外观：性别模型、装备武器与衣柜皮肤。
        /// 仅覆盖外观层；坐标与方向仍由本 NPC 节点驱动。
        /// </summary>
        public string ApplyRoleAppearance(ContentCharacterAppearanceDto appearance)
        {
            // A new character body is built only when the model key changes. If it has no playable
            // appearance it is freed with an error and any previous role body stays.
            if (_roleBody?.ModelKey != appearance.Model)
            {
                BaseModelHd.IngestView(appearance.ModelView);
                BaseModelHd.RegisterEntityAlias(appearance.Model, appearance.ModelView);
                var role = new CharacterEntity
                {
                    ModelKey = appearance.Model,
                    EntityKey = appearance.ModelView?.EntityKey,
                    AllowPlaceholder = false,
                    ExternallyDriven = true,
                    LazyDirectionPrewarm = true,
                    UseOwnShadow = false,
                    Visible = false
                };
                Node.AddChild(role);
                if (!role.HasAppearance)
                {
                    role.QueueFree();
                    return "角色外观模型没有可播放素材: " + appearance.Model;
                }
                ClearRoleAppearance();
                _roleBody = role;
            }
            // Equipment and wardrobe are applied on every call, so repeated calls with the same
            // model still update them.
            _roleBody.SetWeaponFromEquip(appearance.EquipmentSlots, appearance.Model);
            _roleBody.SetOfficialWardrobe(appearance.Model, appearance.OfficialWardrobeJson);
            // 角色体接管显示，隐藏原图层
            _body.SetVisible(false);
            _weapon?.SetVisible(false);
            // The role body is shown even if the NPC node is hidden; the node's own visibility
            // still hides it.
            _roleBody.Show();
            UpdateRolePlayback();
            ApplyHover();
            ShowFrame();
            return null;
        }

        void ClearRoleAppearance()
        {
            // The bubble height is reset even without a role body, since the layer look may have
            // changed.
            _cachedBubbleHeadLocalTopY = null;
            if (_roleBody == null)
            {
                return;
            }
            _roleBody.Hide();
            _roleBody.QueueFree();
            _roleBody = null;
            // Hands drawing back to the layer stacks.
            _body.SetVisible(true);
            _weapon?.SetVisible(true);
        }

        /// <summary>
        /// Applies movement to the active visual. A role body gets the moving state, and its
        /// processing stops when hidden or when the matching animation switch is off. Layer stacks
        /// swap between idle and walk layers and re-arm the timer.
        /// </summary>
        void UpdateRolePlayback()
        {
            if (_roleBody != null)
            {
                _roleBody.SetMoving(_contentMoving);
                // 行走/踏步动画被关闭时停止播放；隐藏时也停止。
                _roleBody.SetProcess(Node.Visible
                    && (_contentMoving ? _contentWalkAnime : _contentStepAnime) != false);
                return;
            }
            if (_body == null)
            {
                return;
            }
            // Walking uses walk layers only when moving, with no forced action, walk animation not
            // disabled and walk layers available.
            bool walk = _contentMoving && _contentAction == null && _contentWalkAnime != false && _walkLayers.Count > 0;
            // 只在静止/行走切换时替换图层，不重置方向。
            if (walk == _bodyShowingWalk)
            {
                return;
            }
            _bodyShowingWalk = walk;
            // With no idle layers, the walk layers also serve as idle.
            var layers = walk ? _walkLayers : (_idleLayers.Count > 0 ? _idleLayers : _walkLayers);
            if (layers.Count > 0)
            {
                _body.SetLayers(layers);
                // The frame is wrapped into the new layer's range, e.g. frame 7 becomes 1 when
                // switching to 6 frames.
                if (_body.FrameNum > 0) _frame %= _body.FrameNum;
            }
            if (_weapon != null)
            {
                // Walking prefers walk weapon layers and falls back to idle weapon layers;
                // standing uses idle ones, and null clears the weapon.
                var wl = walk
                    ? (_weaponWalkLayers is { Count: > 0 } ? _weaponWalkLayers : _weaponIdleLayers)
                    : _weaponIdleLayers;
                _weapon.SetLayers(wl ?? new List<WasReader>());
            }
            else if (walk && _weaponWalkLayers is { Count: > 0 })
            {
                // 静止时没有武器层但开始行走 → 建立行走武器层
                _weapon = new LayeredWasStack(Node, "NpcWeaponLayer");
                _weapon.SetLayers(_weaponWalkLayers);
                ApplyHover();
            }
            // Walk scripts come only from an hd main reader; otherwise walking loops at 0.09 s per
            // frame.
            _walkStand = walk && _body.Main != null && BaseModelHd.TryStandAction(_body.Main, out var hdWalk)
                    ? hdWalk : null;
            if (_timer != null)
            {
                // A script re-arms the timer one-shot from its first frame; otherwise it repeats
                // at the walk interval, the content frame time or 0.12 s.
                var action = walk ? _walkStand : _officialStand;
                if (action != null)
                {
                    _standCursor = 0;
                    _frame = action.Frames[0];
                    _timer.OneShot = true;
                    _timer.WaitTime = action.Durations[0];
                    // The timer is started only for visible NPCs; hidden ones just keep the new
                    // settings.
                    if (Node.Visible) _timer.Start(action.Durations[0]);
                }
                else
                {
                    _timer.OneShot = false;
                    double interval = walk ? WalkFrameInterval : _contentActionFrameSeconds ?? FrameInterval;
                    _timer.WaitTime = interval;
                    if (Node.Visible) _timer.Start(interval);
                }
            }
            ShowFrame();
        }
    }
}
