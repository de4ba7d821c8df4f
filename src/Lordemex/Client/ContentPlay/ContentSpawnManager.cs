/*
 * Receives the server's content spawn pushes, keeps a record per spawn even while nothing is
 * drawn, and turns records into world visuals: an animated character entity, or a ground icon prop
 * for inspectable evidence. A record is drawn only once BindScene has supplied a y-sort layer and
 * its map and instance owner match the current scene, so pushes that arrive early are cached and
 * drawn at the next BindScene. Hover and click calls from the map find the visual under the
 * pointer. They tint it, show a magnifier cursor and hint card, walk the party leader into range,
 * run a short reading bar for inspectables, and then send the interact request. Two dictionaries
 * keep spawn ids and activation ids linked so that callers can look up records by either one.
 * Every change to records or visuals bumps NpcManager's world NPC revision.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Godot;
using DORSAREN.Autoload;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Content;

namespace Lordemex.Client.ContentPlay;

/// <summary>
/// 按当前活动同步内容投放，并持有 NPC 上可见性 HD 一比一模型与交互状态。
/// </summary>
public partial class ContentSpawnManager : Node
{
    /// <summary>
    /// Set in _Ready and cleared in _ExitTree only when it still points at this node, so a newer
    /// instance is never unset by an older one leaving the tree.
    /// </summary>
    public static ContentSpawnManager? Instance { get; private set; }

    /// <summary>
    /// The same texture serves as the custom mouse cursor in UpdateInspectCursor and as the small
    /// icon inside the hover hint card.
    /// </summary>
    private const string MagnifierIconPath =
        "res://client/assets/官服原始/cef68ebca8e7441bd07ec04473043ffcb71239e5a0f22131cfbba6293f082725.sp@官服原始_20261027_ce:0x000016D6:860";

    /// <summary>
    /// Cached state for one spawn, keyed by SpawnId in _npcs; it survives RemoveVisual, which only
    /// clears Node, Entity and the Prop fields. A drawn record has either Entity (character) or
    /// IsEvidenceProp with the Prop fields set, never both.
    /// </summary>
    private sealed class ActNpc
    {
        public string SpawnId = "";
        public string ActivationId = "";
        public string Kind = "";
        public int MapId;
        public long InstanceOwnerId;
        public string Name = "";
        public string Model = "";
        public int X, Y;
        /// <summary>
        /// Used by ResolveInitialImageDirection only when the view gives neither a heading nor a
        /// direction; ExplicitHeading counts only when above zero.
        /// </summary>
        public int? ExplicitDir;
        public int? ExplicitHeading;
        public string FlowId = "";
        /// <summary>
        /// When present, Pose overrides X/Y for placement and distance; ApplyMotionPosition
        /// rewrites it.
        /// </summary>
        public WorldPoseDto? Pose;
        /// <summary>
        /// Compared against InteractionDistance, which uses Manhattan distance when DistanceMetric
        /// is "manhattan" and Euclidean distance for any other value.
        /// </summary>
        public double InteractionDistanceWorld;
        public string DistanceMetric = "";
        /// <summary>
        /// Latest page state. Visible false stops SpawnVisual from drawing, and Interactable false
        /// excludes the spawn from hover, click and Interact.
        /// </summary>
        public ContentNpcStateDto? View;
        public Node2D? Node;
        public NpcManager.NpcEntity? Entity;
        public bool IsEvidenceProp;
        public Sprite2D? PropShadow;
        public Sprite2D? PropIconSprite;
        public RichTextDisplay? PropNameLabel;
        public EvidenceGroundAuraNode? PropAura;
        public OfficialFramePlayer? PropSparkle;
        /// <summary>
        /// World-space rectangle fixed at spawn time from the spawn position; it does not follow
        /// the node afterwards.
        /// </summary>
        public Rect2 PropHitRect;
    }

    /// <summary> 可查物证地面激活光环。 </summary>
    private sealed partial class EvidenceGroundAuraNode : Node2D
    {
        /// <summary>
        /// Accumulates only while hovered, so the pulse and rotation resume from where they stopped
        /// instead of jumping.
        /// </summary>
        private float _phase;
        private bool _hovered;

        /// <summary>
        /// Called each frame by UpdateInspectableShimmer. When not hovered it hides the node and
        /// returns without advancing the phase or requesting a redraw.
        /// </summary>
        public void Step(float delta, bool hovered)
        {
            _hovered = hovered;
            Visible = hovered;
            if (!hovered)
            {
                return;
            }

            _phase += delta;
            QueueRedraw();
        }

        /// <summary>
        /// The hover check here prevents a redraw queued before hovering ended from drawing a stale
        /// ring.
        /// </summary>
        public override void _Draw()
        {
            if (!_hovered)
            {
                return;
            }

            // pulse swings between 0 and 1. At pulse 1 the disc radius is 29 with ring alpha 66
            // and arc alpha 240; at pulse 0 they are 26, 44 and 185.
            float pulse = 0.5f + 0.5f * Mathf.Sin(_phase * 3.8f);
            float outerR = 26f + 3f * pulse;
            Color ring = OfficialKitAssets.Rgb(0xFFD966, (byte)(44 + (int)(22f * pulse)));
            Color arc = OfficialKitAssets.Rgb(0xFFD966, (byte)(185 + (int)(55f * pulse)));
            DrawCircle(Vector2.Zero, outerR, ring);
            float rot = _phase * 1.45f;
            // Three arcs of 1.15 rad each, spaced a third of a turn apart, drawn at 88% of the
            // disc radius and rotating together at 1.45 rad per second of hovered time.
            for (int i = 0; i < 3; i++)
            {
                float start = rot + i * (Mathf.Pi * 2f / 3f);
                DrawArc(Vector2.Zero, outerR * 0.88f, start, start + 1.15f, 12, arc, 2.2f, true);
            }
        }
    }

    /// <summary>地图绘制实体层返回的一帧只读内容标记。</summary>
    public readonly record struct LiveSpawnMarker(string SpawnId, string Name, NpcManager.NpcEntity? Entity);

    /// <summary>
    /// Null until BindScene runs; SpawnVisual and TrySpawnEvidencePropVisual do nothing while it is
    /// null.
    /// </summary>
    private Node? _ySort;
    /// <summary>
    /// May be null. SpawnVisual still passes it to NpcEntity with a null-forgiving operator, while
    /// the prop path checks it before adding a shadow.
    /// </summary>
    private Node2D? _shadowLayer;
    private int _sceneId;
    /// <summary>
    /// Spawn clicked while out of range; _Process triggers Interact once the leader is close
    /// enough, or drops it when the leader stops short.
    /// </summary>
    private ActNpc? _pendingInteract;
    /// <summary>
    /// Lets _Process tell "has not started walking yet" apart from "walked and stopped", so a fresh
    /// click is not cancelled before movement begins.
    /// </summary>
    private bool _wasMoving;
    private string? _hoveredSpawnId;
    /// <summary>
    /// Mirrors whether the magnifier cursor is currently installed, so UpdateInspectCursor can skip
    /// redundant cursor changes on every hover call.
    /// </summary>
    private bool _magnifierCursorApplied;
    private float _shimmerElapsed;
    /// <summary>
    /// True while RunInspectReadBarAsync is running; it blocks a second read bar and keeps the
    /// hover hint card hidden.
    /// </summary>
    private bool _readingBarActive;
    /// <summary>
    /// Created lazily by EnsureInspectableOverlays under the tree root, together with the hint card
    /// and read bar below.
    /// </summary>
    private CanvasLayer? _hudOverlayLayer;
    private OfficialNineSlice? _hoverHintCard;
    private OfficialNineSlice? _hoverMagnifierIcon;
    private OfficialRichText? _hoverHintLabel;
    private OfficialNineSlice? _readBarBox;
    private OfficialRichText? _readBarLabel;
    private OfficialProgressBar? _readBarProgress;
    private readonly Dictionary<string, ActNpc> _npcs = new();
    /// <summary>
    /// Maps each activation id to one live spawn id. IndexSpawnIdentity keeps the first live owner,
    /// and UnindexSpawnIdentity promotes another live spawn when the owner leaves.
    /// </summary>
    private readonly Dictionary<string, string> _spawnIdByActivationId = new(StringComparer.Ordinal);
    /// <summary>
    /// Reverse map used by UnindexSpawnIdentity to learn which activation a removed spawn belonged
    /// to.
    /// </summary>
    private readonly Dictionary<string, string> _activationIdBySpawnId = new(StringComparer.Ordinal);

    public override void _Ready()
    {
        Instance = this;
        GameLog.I("[ContentSpawn] autoload ready");
        TryRegister();
    }

    /// <summary>
    /// Polls for the network autoload up to 60 times at 0.5 s intervals (about 30 s). If the node
    /// never appears, the push handler is never registered and nothing is logged.
    /// </summary>
    private async void TryRegister()
    {
        for (int retry = 0; retry < 60; retry++)
        {
            var network = GetNodeOrNull<NetworkAutoload>("/root/NetworkAutoload");
            if (network != null)
            {
                network.RegisterPushHandler<ContentSpawnSyncDto>("content_spawn_sync", OnSync);
                GameLog.D("[ContentSpawn] 注册 content_spawn_sync OK");
                break;
            }

            await ToSignal(GetTree().CreateTimer(0.5), SceneTreeTimer.SignalName.Timeout);
        }
    }

    /// <summary>
    /// Switches the drawing target. Every existing visual is removed first so no node stays in the
    /// previous layer, then only the records on this map and the current instance owner are drawn
    /// again.
    /// </summary>
    public void BindScene(int sceneId, Node ySort, Node2D? shadowLayer = null)
    {
        _pendingInteract = null;
        _sceneId = sceneId;
        _ySort = ySort;
        _shadowLayer = shadowLayer;
        foreach (var n in _npcs.Values)
        {
            RemoveVisual(n);
        }

        GameLog.I($"[ContentSpawn] BindScene map={sceneId} cached={_npcs.Count} layer={ySort != null}");
        // Cached records for other maps stay in _npcs undrawn and are drawn on a later BindScene
        // for their map.
        foreach (var n in _npcs.Values)
        {
            if (n.MapId == sceneId
                && n.InstanceOwnerId == SceneManager.Instance.CurrentInstanceOwnerId)
            {
                SpawnVisual(n);
            }
        }
        NpcManager.BumpWorldNpcRevision();
    }

    /// <summary>一帧只读快照；不得把返回值、Node 或 NpcEntity 缓存到下一帧。ClearScene 后不含旧服务器内容。</summary>
    public IReadOnlyList<LiveSpawnMarker> GetVisibleSceneEntities(int sceneId)
    {
        var result = new List<LiveSpawnMarker>();
        // A request for any map other than the bound one yields an empty list, even if records for
        // that map are cached.
        if (_sceneId != sceneId)
        {
            return result;
        }

        foreach (var n in _npcs.Values)
        {
            if (n.MapId != sceneId)
            {
                continue;
            }

            var entity = n.Entity;
            if (entity == null || !GodotObject.IsInstanceValid(entity.Node) || !entity.Node.Visible)
            {
                continue;
            }

            // Display name precedence: the entity's current display name, then a non-blank view
            // name, then the name from the spawn push.
            string name = !string.IsNullOrEmpty(entity.CurrentDisplayName) ? entity.CurrentDisplayName! :
                !string.IsNullOrWhiteSpace(n.View?.Name) ? n.View!.Name : n.Name;
            result.Add(new LiveSpawnMarker(n.SpawnId, name, entity));
        }

        return result;
    }

    /// <summary>
    /// Dispatches on Kind: "reset" clears everything; "despawn" removes one record; "view" or
    /// "ripen" carrying a View updates the page in place; "ripen" without a View updates name,
    /// model and flow; any other kind replaces the record and redraws it.
    /// </summary>
    private void OnSync(ContentSpawnSyncDto dto)
    {
        if (dto.Kind == "reset")
        {
            ClearScene();
            return;
        }

        // Model views and aliases are ingested before the Kind checks, so even a despawn push
        // registers the models it carries.
        BaseModelHd.IngestView(dto.ModelView, dto.ModelBindings);
        BaseModelHd.RegisterEntityAlias(dto.Model, dto.ModelView);
        if (dto.View != null)
        {
            BaseModelHd.IngestView(dto.View.ModelView, dto.View.ModelBindings);
            BaseModelHd.RegisterEntityAlias(dto.View.Model, dto.View.ModelView);
            if (dto.View.RoleAppearance != null)
            {
                BaseModelHd.IngestView(dto.View.RoleAppearance.ModelView);
                BaseModelHd.RegisterEntityAlias(dto.View.RoleAppearance.Model, dto.View.RoleAppearance.ModelView);
            }
        }

        GameLog.I(
            $"[ContentSpawn] sync kind={dto.Kind} spawn={dto.SpawnId} map={dto.MapId} active_map={_sceneId} layer={_ySort != null}");

        if (dto.Kind == "despawn")
        {
            // Pending interaction and hover are dropped before the record goes, so neither
            // _Process nor the shimmer keeps pointing at a removed spawn.
            if (_pendingInteract?.SpawnId == dto.SpawnId)
            {
                _pendingInteract = null;
            }

            if (string.Equals(_hoveredSpawnId, dto.SpawnId, StringComparison.Ordinal))
            {
                ClearHover();
            }

            // Runs while the record is still in _npcs. Its reverse entry is already gone, so the
            // promotion loop cannot pick the departing spawn itself.
            UnindexSpawnIdentity(dto.SpawnId);
            if (_npcs.Remove(dto.SpawnId, out var removed))
            {
                RemoveVisual(removed);
            }

            NpcManager.BumpWorldNpcRevision();
            return;
        }

        if (_npcs.TryGetValue(dto.SpawnId, out var existing))
        {
            // A blank ActivationId in an update keeps the stored one instead of erasing it.
            if (!string.IsNullOrWhiteSpace(dto.ActivationId))
            {
                existing.ActivationId = dto.ActivationId;
                IndexSpawnIdentity(existing);
            }

            // The pattern binds tighter than &&, so this reads View != null && (Kind is "view" or
            // "ripen").
            bool pageOnly = dto.View != null && dto.Kind is "view" or "ripen";
            if (pageOnly)
            {
                existing.View = dto.View;
                // 物证道具：Visible 须单独对道具子树与阴影切换。
                if (existing.IsEvidenceProp && existing.Node is { } evNode
                    && GodotObject.IsInstanceValid(evNode))
                {
                    // The prop root holds the icon, aura and label, but the shadow lives in the
                    // shadow layer, so both need toggling to hide the prop fully.
                    bool show = dto.View!.Visible;
                    evNode.Visible = show;
                    if (existing.PropShadow is { } propShadow && GodotObject.IsInstanceValid(propShadow))
                        propShadow.Visible = show;
                    // 步骤页改名时刷新名牌。
                    if (!string.IsNullOrWhiteSpace(dto.View.Name)
                        && existing.PropNameLabel is { } propName
                        && GodotObject.IsInstanceValid(propName))
                    {
                        propName.SetText("#I" + dto.View.Name);
                        // Recentres the label horizontally under the prop at the new text width, 4
                        // px below the root.
                        propName.Position = new Vector2(-propName.ContentWidth / 2f, 4f);
                    }
                }
                else
                {
                    if (existing.Entity != null)
                    {
                        // On error the method returns before redrawing, leaving the stored View
                        // updated but the visual unchanged.
                        string? viewError = ContentPlayer.ApplyNpcView(dto.View, null);
                        if (viewError != null)
                        {
                            GameLog.E($"[ContentSpawn] view spawn={dto.SpawnId} error={viewError}");
                            NpcManager.BumpWorldNpcRevision();
                            return;
                        }
                    }

                    // SpawnVisual returns early when a node already exists, so this only draws
                    // spawns that had no visual, such as one whose earlier view was hidden.
                    if (existing.MapId == _sceneId
                        && existing.InstanceOwnerId == SceneManager.Instance.CurrentInstanceOwnerId)
                    {
                        SpawnVisual(existing);
                    }
                }
                NpcManager.BumpWorldNpcRevision();
                return;
            }

            // Props are torn down and rebuilt because their icon texture is chosen from the model
            // and name. Characters keep their entity and swap the model in place; a model error is
            // logged and the nickname is still applied.
            if (dto.Kind == "ripen")
            {
                existing.Name = dto.Name;
                existing.Model = dto.Model;
                existing.FlowId = dto.FlowId;
                if (existing.IsEvidenceProp)
                {
                    RemoveVisual(existing);
                    if (existing.MapId == _sceneId
                        && existing.InstanceOwnerId == SceneManager.Instance.CurrentInstanceOwnerId)
                        SpawnVisual(existing);
                }
                else
                {
                    var entity = existing.Entity;
                    if (entity != null)
                    {
                        string? modelErr = entity.ApplyContentModel(dto.Model);
                        if (modelErr != null)
                        {
                            GameLog.E($"[ContentSpawn] ripen spawn={dto.SpawnId} error={modelErr}");
                        }
                        entity.SetNick(dto.Name);
                    }
                }
                NpcManager.BumpWorldNpcRevision();
                return;
            }

            // Full replacement: the old visual goes, and the fresh record built below takes every
            // field from the push, including a possibly null View.
            RemoveVisual(existing);
        }

        var act = new ActNpc
        {
            SpawnId = dto.SpawnId,
            ActivationId = ResolveDtoActivationId(dto),
            Kind = dto.Kind,
            MapId = dto.MapId,
            InstanceOwnerId = dto.InstanceOwnerId,
            Name = dto.Name,
            Model = dto.Model,
            X = dto.X,
            Y = dto.Y,
            ExplicitDir = dto.Dir,
            ExplicitHeading = dto.Heading,
            FlowId = dto.FlowId,
            Pose = dto.WorldPose,
            View = dto.View,
            InteractionDistanceWorld = dto.InteractionDistanceWorld,
            DistanceMetric = dto.DistanceMetric,
        };
        // Overwrites any previous record for this spawn id.
        _npcs[dto.SpawnId] = act;
        IndexSpawnIdentity(act);
        if (dto.MapId == _sceneId
            && dto.InstanceOwnerId == SceneManager.Instance.CurrentInstanceOwnerId)
        {
            SpawnVisual(act);
        }
        NpcManager.BumpWorldNpcRevision();
    }

    /// <summary>
    /// Unlike BindScene, this drops the cached records and both identity indexes, not just the
    /// visuals, so nothing reappears on a later BindScene until the server pushes it again.
    /// </summary>
    public void ClearScene()
    {
        _pendingInteract = null;
        _hoveredSpawnId = null;
        _readingBarActive = false;
        HideHoverAndReadOverlays();
        foreach (var n in _npcs.Values)
        {
            RemoveVisual(n);
        }

        _npcs.Clear();
        _spawnIdByActivationId.Clear();
        _activationIdBySpawnId.Clear();
        ContentPlayer.Instance?.ResetSpawnPlayback();
        NpcManager.BumpWorldNpcRevision();
    }

    /// <summary>
    /// Leaves the record in _npcs and resets it to an undrawn state; the aura, sparkle, icon and
    /// label are children of Node and are freed with it.
    /// </summary>
    private static void RemoveVisual(ActNpc n)
    {
        var ent = n.Entity;
        if (ent != null)
        {
            ContentPlayer.Instance?.ReleaseActorPlayback(ent);
            ent.DestroyShadow();
        }

        // The prop shadow belongs to the shadow layer rather than the prop root, so it has to be
        // freed on its own.
        if (n.PropShadow != null && GodotObject.IsInstanceValid(n.PropShadow))
            n.PropShadow.QueueFree();
        n.PropShadow = null;
        n.PropIconSprite = null;
        n.PropNameLabel = null;
        n.PropAura = null;
        n.PropSparkle = null;
        n.IsEvidenceProp = false;

        n.Node?.QueueFree();
        n.Node = null;
        n.Entity = null;
        NpcManager.BumpWorldNpcRevision();
    }

    /// <summary>
    /// Builds one visual for a record. It skips when there is no layer, a node already exists or
    /// the view is hidden. It tries the HD overworld model, then a non-HD layer directory, then the
    /// evidence prop icon, and finally a placeholder sprite that is refreshed asynchronously.
    /// </summary>
    private void SpawnVisual(ActNpc npc)
    {
        if (_ySort == null || npc.Node != null)
        {
            return;
        }

        // Model precedence: role appearance model, then view model, then the model from the spawn
        // push.
        string spec = npc.View?.RoleAppearance?.Model
            ?? npc.View?.Model
            ?? npc.Model;
        if (npc.View != null && !npc.View.Visible)
        {
            return;
        }

        BaseModelHd.IngestView(npc.View?.ModelView, npc.View?.ModelBindings);
        BaseModelHd.RegisterEntityAlias(spec, npc.View?.ModelView);
        // Pose wins over the integer X/Y when present; GetVisualWorldPosition uses the same
        // fallback.
        var wp = npc.Pose ?? new WorldPoseDto { X = npc.X, Y = npc.Y };
        var pos = new Vector2((float)wp.X, (float)wp.Y);
        // The suffix is three characters long, so ^3 drops exactly that suffix and keeps the base
        // key used for the npc: lookup and the non-HD retry.
        string modelKey = spec.EndsWith("_普通", StringComparison.Ordinal)
            ? spec[..^3]
            : spec;
        string? requestedEntityKey = npc.View?.ModelView?.EntityKey;

        List<WasReader>? standLayers = null;
        List<WasReader>? walkLayers = null;
        string? hdModelKey = null;
        // Candidate keys are tried in this order: the view's requested entity key, the full spec,
        // the stripped key, then the npc-prefixed stripped key.
        if (OfficialModelLoader.TryLoadOverworld(
                [requestedEntityKey, spec, modelKey, $"npc:{modelKey}"],
                out var loaded))
        {
            standLayers = loaded.Idle.ToCompositeLayers();
            walkLayers = loaded.Walk?.ToCompositeLayers();
            hdModelKey = "hd:" + loaded.ResolvedKey;
        }

        string? rootDir;
        // Non-HD fallback runs only when no HD model loaded. For each of the stand and walk
        // layers, a second layer name is tried when the first yields nothing.
        if (standLayers == null && (rootDir = BattleUnitModel.ResolveAllowedNonHdDir(spec) ??
                                             BattleUnitModel.ResolveAllowedNonHdDir(modelKey + "_普通")) != null)
        {
            hdModelKey = rootDir;
            standLayers = LayeredWasStack.LoadLayers(rootDir, "站立");
            if (standLayers.Count == 0)
                standLayers = LayeredWasStack.LoadLayers(rootDir, "待机");
            walkLayers = LayeredWasStack.LoadLayers(rootDir, "行走");
            if (walkLayers == null || walkLayers.Count == 0)
                walkLayers = LayeredWasStack.LoadLayers(rootDir, "走");
        }

        bool hasCharacterDir = standLayers is { Count: > 0 };

        // A prop is drawn only if the rule accepts it and an icon texture loads; otherwise the
        // code falls through to the character or placeholder path.
        if (ShouldRenderAsEvidenceItemProp(npc, spec, hasCharacterDir)
            && TrySpawnEvidencePropVisual(npc, spec, pos))
        {
            return;
        }

        if (!hasCharacterDir)
        {
            if (string.IsNullOrWhiteSpace(modelKey))
            {
                GameLog.E($"[ContentSpawn] 模型名缺失: {npc.Model}");
                return;
            }

            // Placeholder frames keep the spawn visible and clickable while the binding request
            // below fetches real frames.
            standLayers = new List<WasReader> { PlaceholderSpriteFactory.GetOrCreatePlaceholderReader() };
            walkLayers = new List<WasReader>();
        }

        // Guards against readers that report zero directions, so clamping and modulo never see a
        // zero count.
        int dirCount = Math.Max(1, standLayers[0].DirectionNum);
        int initDir = ResolveInitialImageDirection(npc, dirCount, pos);
        var cd = new NpcData
        {
            SceneId = npc.MapId,
            Name = npc.View?.Name ?? npc.Name,
            Model = spec,
            X = npc.X,
            Y = npc.Y,
            Dir = initDir,
        };

        var entity = new NpcManager.NpcEntity(
            cd, standLayers, initDir, pos, _shadowLayer!, hdModelKey, null, null, null, false, walkLayers);
        if (!hasCharacterDir)
        {
            // Uses the view's entity key when it is a valid business key, otherwise the
            // npc-prefixed stripped model key; the callback repaints the entity once the stand and
            // walk bindings arrive.
            string modelBindingKey = !string.IsNullOrEmpty(requestedEntityKey) && ModelBindingClient.IsValidBusinessKey(requestedEntityKey)
                ? requestedEntityKey
                : "npc:" + modelKey;
            ModelBindingClient.Request(modelBindingKey, new[] { "stand", "walk" }, () => entity.RefreshAppearanceFromCache());
        }
        npc.Node = entity.Node;
        npc.Entity = entity;
        npc.IsEvidenceProp = false;

        // The node is added to the layer before positioning and view application, so both act on a
        // node already inside the tree.
        _ySort.AddChild(entity.Node);
        entity.ApplyContentPosition(pos);
        if (npc.View != null)
        {
            // A view error is logged but the entity stays in place.
            string? viewError = ContentPlayer.ApplyNpcView(npc.View, entity);
            if (viewError != null)
            {
                GameLog.E($"[ContentSpawn] page spawn={npc.SpawnId} error={viewError}");
            }
        }
        GameLog.D($"[ContentSpawn] 活动NPC落图 {npc.Name}@({npc.X},{npc.Y}) initDir={initDir}");
        NpcManager.BumpWorldNpcRevision();
    }

    /// <summary>
    /// Direction precedence: view heading, view direction, explicit direction, positive explicit
    /// heading, then facing the party leader, else row 0. Explicit directions are clamped, e.g. 6
    /// with 4 rows becomes 3.
    /// </summary>
    private static int ResolveInitialImageDirection(ActNpc npc, int dirCount, Vector2 spawnPos)
    {
        if (npc.View?.Heading is { } harmonyHeading)
            return ContentNpcHeading.ImageRow(dirCount, harmonyHeading);
        if (npc.View?.Direction is { } viewDir)
            return Math.Clamp(viewDir, 0, Math.Max(0, dirCount - 1));
        if (npc.ExplicitDir is { } explicitDir)
            return Math.Clamp(explicitDir, 0, Math.Max(0, dirCount - 1));
        if (npc.ExplicitHeading is { } explicitHeading && explicitHeading > 0)
            return ContentNpcHeading.ImageRow(dirCount, explicitHeading);

        var leader = PartyLeader.Instance;
        if (leader != null && GodotObject.IsInstanceValid(leader))
        {
            var delta = leader.GlobalPosition - spawnPos;
            // Facing the leader applies only beyond 4 px (squared length 16); closer than that the
            // direction is undefined and row 0 is used.
            if (delta.LengthSquared() > 16f)
            {
                int playerImageRow = CharacterEntity.VectorToDir(delta.Normalized());
                // With fewer than 8 rows the 8-way row wraps, e.g. row 5 with 4 rows gives 1.
                return dirCount < 8 ? playerImageRow % dirCount : playerImageRow;
            }
        }
        return 0;
    }

    /// <summary>
    /// Returns false without adding any node when there is no layer or no icon texture, so the
    /// caller can still draw a character or placeholder.
    /// </summary>
    private bool TrySpawnEvidencePropVisual(ActNpc npc, string model, Vector2 spawnPos)
    {
        if (_ySort == null)
            return false;

        string displayName = !string.IsNullOrWhiteSpace(npc.View?.Name)
            ? npc.View!.Name
            : string.IsNullOrWhiteSpace(npc.Name) ? "可查物证" : npc.Name;
        var tex = LoadEvidencePropTexture(model, displayName);
        if (tex == null)
            return false;

        var root = new Node2D
        {
            Name = "ContentEvidence_" + npc.SpawnId,
            GlobalPosition = spawnPos,
        };
        _ySort.AddChild(root);

        if (_shadowLayer != null && GodotObject.IsInstanceValid(_shadowLayer))
        {
            // The shadow sits 6 px below the spawn point in the shadow layer and is tracked in
            // PropShadow so RemoveVisual and view toggles can reach it.
            var shadow = ShadowResource.MakeShadowSprite(Vector2.Zero);
            if (shadow != null)
            {
                shadow.Name = "ContentEvidenceShadow_" + npc.SpawnId;
                _shadowLayer.AddChild(shadow);
                shadow.GlobalPosition = spawnPos + new Vector2(0f, 6f);
                npc.PropShadow = shadow;
            }
        }

        var aura = new EvidenceGroundAuraNode
        {
            Name = "GroundAura",
            ZIndex = 0,
            Visible = false,
        };
        root.AddChild(aura);
        npc.PropAura = aura;

        // The sparkle box is 46.4 px square, placed so its centre sits horizontally on the root
        // and about 33 px above it; it stays hidden until hover.
        float sparkleScale = 46.4f;
        var sparkle = OfficialSkinPresets.EnsureKitChild<OfficialFramePlayer>(
            root, "EvidenceSparkle", "res://client/scripts/ui/official_kit/OfficialFramePlayer.tscn");
        sparkle.AnimSpec = "res://client/assets/官服原始/a91a31b100c1c9aa9ac1fecff52517bf07ae708728998d38efdbb50e39431dc8.tp@官服原始_20261027_a9:0x0000026A:84636";
        sparkle.Fps = 10f;
        sparkle.Loop = true;
        sparkle.AutoHideOnFinish = false;
        sparkle.AdditiveBlend = true;
        sparkle.FitToBox = true;
        sparkle.PlayerSize = OfficialSkinPresets.Vec(sparkleScale, sparkleScale);
        sparkle.Modulate = OfficialKitAssets.Rgb(0xFFD966, 215);
        sparkle.Position = OfficialSkinPresets.Vec(-sparkleScale * 0.5f, -sparkleScale * 0.72f);
        sparkle.MouseFilter = Control.MouseFilterEnum.Ignore;
        sparkle.Visible = false;
        npc.PropSparkle = sparkle;

        var texSize = tex.GetSize();
        float maxDim = Mathf.Max(1f, Mathf.Max(texSize.X, texSize.Y));
        // Fits the texture's longest side to 44 px, capped at 1.25×: an 88 px icon gets 0.5, and a
        // 20 px icon would get 2.2 but is capped.
        float scale = Mathf.Min(1.25f, 44f / maxDim);
        var icon = new Sprite2D
        {
            Name = "EvidenceIcon",
            Texture = tex,
            Position = new Vector2(0f, -18f),
            Scale = new Vector2(scale, scale),
            ZIndex = 1,
        };
        root.AddChild(icon);
        npc.PropIconSprite = icon;

        var nameRich = CharacterEntity.MakeHeadRich(16);
        root.AddChild(nameRich);
        nameRich.SetText("#I" + displayName);
        nameRich.Position = new Vector2(-nameRich.ContentWidth / 2f, 4f);
        npc.PropNameLabel = nameRich;

        npc.Node = root;
        npc.Entity = null;
        npc.IsEvidenceProp = true;
        // Covers x from −28 to +28 and y from −43.2 to +16 around the spawn point, which spans the
        // raised icon and the name label.
        npc.PropHitRect = new Rect2(spawnPos + new Vector2(-28f, -43.2f), new Vector2(56f, 59.2f));

        GameLog.D($"[ContentSpawn] 物证道具图标落图 {displayName}@({spawnPos.X:F0},{spawnPos.Y:F0})");
        NpcManager.BumpWorldNpcRevision();
        return true;
    }

    /// <summary>
    /// Without character frames this always returns true. With frames, non-inspectable spawns
    /// return false, and inspectable ones return true only when a token appears in the combined
    /// model, name, view name and title text.
    /// </summary>
    private static bool ShouldRenderAsEvidenceItemProp(ActNpc npc, string model, bool hasCharacterDir)
    {
        if (!IsInspectableProp(npc) && hasCharacterDir)
            return false;
        string key = $"{model} {npc.Name} {npc.View?.Name} {npc.View?.Title}";
        // Ordinal substring matches, so the single-character tokens match anywhere inside longer
        // words.
        foreach (string token in new[] { "证物卷宗", "官账残页", "染血腰牌", "密信", "卷宗", "官账", "水渍", "残页", "账", "信", "证", "簿", "函", "牌", "印", "图", "书", "笺", "手记", "契" })
        {
            if (key.Contains(token, StringComparison.Ordinal))
                return true;
        }
        return !hasCharacterDir;
    }

    /// <summary>
    /// Picks an item icon name by the first group whose substring occurs in the model plus display
    /// name; the order of the chain decides overlaps. Falls back through large and small icons and
    /// two default items, and returns null if all of them fail.
    /// </summary>
    private static Texture2D? LoadEvidencePropTexture(string model, string displayName)
    {
        string key = model + " " + displayName;
        string itemName = key.Contains("官账", StringComparison.Ordinal) ||
                          key.Contains("水渍", StringComparison.Ordinal) ||
                          key.Contains("账", StringComparison.Ordinal) ||
                          key.Contains("残页", StringComparison.Ordinal) ||
                          key.Contains("簿", StringComparison.Ordinal) ? "灵饰指南书" :
            key.Contains("密信", StringComparison.Ordinal) ||
            key.Contains("信", StringComparison.Ordinal) ||
            key.Contains("函", StringComparison.Ordinal) ||
            key.Contains("笺", StringComparison.Ordinal) ? "金蛇信" :
            key.Contains("腰牌", StringComparison.Ordinal) ||
            key.Contains("牌", StringComparison.Ordinal) ||
            key.Contains("印", StringComparison.Ordinal) ||
            key.Contains("证", StringComparison.Ordinal) ||
            key.Contains("令", StringComparison.Ordinal) ? "白衣人的令牌" :
            key.Contains("卷宗", StringComparison.Ordinal) ||
            key.Contains("图", StringComparison.Ordinal) ||
            key.Contains("路线", StringComparison.Ordinal) ||
            key.Contains("契", StringComparison.Ordinal) ? "藏宝图" :
            key.Contains("书", StringComparison.Ordinal) ||
            key.Contains("供", StringComparison.Ordinal) ||
            key.Contains("手记", StringComparison.Ordinal) ? "制造指南书" :
            key.Contains("灯", StringComparison.Ordinal) ||
            key.Contains("烛", StringComparison.Ordinal) ? "红灯笼" :
            key.Contains("靴", StringComparison.Ordinal) ||
            key.Contains("鞋", StringComparison.Ordinal) ? "马靴" :
            key.Contains("香", StringComparison.Ordinal) ||
            key.Contains("药", StringComparison.Ordinal) ? "百岁香" : "藏宝图";
        return ItemIconLoader.LoadItemIconLarge(itemName)
            ?? ItemIconLoader.LoadItemIcon(itemName)
            ?? ItemIconLoader.LoadItemIconLarge("藏宝图")
            ?? ItemIconLoader.LoadItemIcon("藏宝图")
            ?? ItemIconLoader.LoadItemIcon("制造指南书");
    }

    /// <summary>
    /// True for a character entity or a prop whose node is live and visible in the tree; hidden
    /// props and freed nodes cannot be hovered or clicked.
    /// </summary>
    private static bool HasInteractiveVisual(ActNpc npc)
    {
        if (npc.Entity != null && GodotObject.IsInstanceValid(npc.Entity.Node) && npc.Entity.Node.IsVisibleInTree())
            return true;
        return npc.IsEvidenceProp
               && npc.Node != null
               && GodotObject.IsInstanceValid(npc.Node)
               && npc.Node.IsVisibleInTree();
    }

    /// <summary>
    /// Characters report their entity's current hit rect; props report the fixed rect computed at
    /// spawn time.
    /// </summary>
    private static bool TryGetHitRect(ActNpc npc, out Rect2 rect)
    {
        if (npc.Entity != null && GodotObject.IsInstanceValid(npc.Entity.Node))
        {
            rect = npc.Entity.HitRect;
            return true;
        }
        if (npc.IsEvidenceProp && npc.Node != null && GodotObject.IsInstanceValid(npc.Node))
        {
            rect = npc.PropHitRect;
            return true;
        }
        rect = default;
        return false;
    }

    /// <summary>
    /// Prefers the live node position and falls back to Pose or X/Y when nothing is drawn, so
    /// distances still work for undrawn records.
    /// </summary>
    private static Vector2 GetVisualWorldPosition(ActNpc npc)
    {
        if (npc.Entity != null && GodotObject.IsInstanceValid(npc.Entity.Node))
            return npc.Entity.Node.GlobalPosition;
        if (npc.Node != null && GodotObject.IsInstanceValid(npc.Node))
            return npc.Node.GlobalPosition;

        var wp = npc.Pose;
        return new Vector2(
            wp != null ? (float)wp.X : npc.X,
            wp != null ? (float)wp.Y : npc.Y);
    }

    /// <summary>
    /// The first record in dictionary order whose rect contains the point takes the click, and true
    /// tells the caller it was consumed even when no leader exists to act on it.
    /// </summary>
    public bool TryInteractAt(Vector2 worldPosition)
    {
        foreach (var npc in _npcs.Values)
        {
            if (!HasInteractiveVisual(npc))
                continue;
            if (npc.View is { Interactable: false })
                continue;
            if (!TryGetHitRect(npc, out var hitRect) || !hitRect.HasPoint(worldPosition))
                continue;

            // A new click replaces any earlier pending target.
            _pendingInteract = null;
            var leader = PartyLeader.Instance;
            if (leader == null)
                return true;

            double distance = InteractionDistance(npc, leader.GlobalPosition);
            GameLog.I($"[ContentSpawn] 点击 spawn={npc.SpawnId} distance={distance:F0} radius={npc.InteractionDistanceWorld}");
            if (distance <= npc.InteractionDistanceWorld)
            {
                // Fire-and-forget; Interact logs its own failures.
                _ = Interact(npc);
            }
            else
            {
                _pendingInteract = npc;
                // Reset so _Process waits for the leader to start moving before it treats standing
                // still as having stopped.
                _wasMoving = false;
                leader.MoveTo(GetVisualWorldPosition(npc));
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// The shimmer runs every frame. The pending target is dropped when its visual disappears, it
    /// becomes non-interactable or a battle starts.
    /// </summary>
    public override void _Process(double delta)
    {
        UpdateInspectableShimmer((float)delta);

        if (_pendingInteract is not { } npc)
            return;
        var leader = PartyLeader.Instance;
        if (leader == null)
            return;
        if (!HasInteractiveVisual(npc)
            || npc.View is { Interactable: false }
            || SceneManager.Instance.IsInBattle)
        {
            _pendingInteract = null;
            return;
        }
        if (InteractionDistance(npc, leader.GlobalPosition) <= npc.InteractionDistanceWorld)
        {
            _pendingInteract = null;
            _ = Interact(npc);
        }
        else if (_wasMoving && !leader.IsMoving)
        {
            _pendingInteract = null;
        }
        _wasMoving = leader.IsMoving;
    }

    /// <summary>
    /// Clears hover while the pointer is over UI or during battle. Otherwise the first hit in
    /// dictionary order becomes the hovered spawn; the magnifier and hint card appear only for
    /// inspectable spawns and evidence props.
    /// </summary>
    public void SetHoverAt(Vector2 worldPosition)
    {
        if (UiInputGuard.IsPointerOverUI()
            || (SceneManager.Instance?.IsInBattle ?? false))
        {
            ClearHover();
            return;
        }

        ActNpc? hit = null;
        foreach (var npc in _npcs.Values)
        {
            if (!HasInteractiveVisual(npc))
                continue;
            if (npc.View is { Interactable: false })
                continue;
            if (TryGetHitRect(npc, out var rect) && rect.HasPoint(worldPosition))
            {
                hit = npc;
                break;
            }
        }

        string? hitId = hit?.SpawnId;
        if (!string.Equals(hitId, _hoveredSpawnId, StringComparison.Ordinal))
        {
            // Restores the previous target's tint at once; UpdateInspectableShimmer also rewrites
            // tints each frame.
            if (!string.IsNullOrEmpty(_hoveredSpawnId) && _npcs.TryGetValue(_hoveredSpawnId!, out var prev) && prev.Node != null)
                prev.Node.Modulate = ClassicColorRules.WHITE;
            _hoveredSpawnId = hitId;
        }

        if (hit is { Node: { } visual } && (IsInspectableProp(hit) || hit.IsEvidenceProp))
        {
            EnsureInspectableOverlays();
            UpdateInspectCursor(showMagnifier: true);

            if (_hoverHintCard != null && _hoverHintLabel != null)
            {
                string title = !string.IsNullOrWhiteSpace(hit.View?.Name) ? hit.View!.Name! : string.IsNullOrWhiteSpace(hit.Name) ? "可查异物" : hit.Name;
                _hoverHintLabel.SetContent("查验 · " + title + "（点击勘查）");

                const float padL = 26f;
                float textW = _hoverHintLabel.Display?.ContentWidth ?? 0f;
                // The card is at least 250 px wide and grows with the text: 300 px of text gives
                // 26 + 300 + 10 = 336.
                float cardW = Mathf.Max(250f, padL + textW + 10f);
                const float cardH = 32f;

                OfficialSkinPresets.ApplyBox(_hoverHintLabel, padL, 0f, cardW - padL - 6f, cardH);
                _hoverHintLabel.RefreshText();

                var mouse = GetViewport().GetMousePosition();
                // Places the card 16 px right of and above the cursor, clamped 6 px inside the
                // game area; Mathf.Max keeps the upper bound at least 6 when the card is wider
                // than the screen.
                float px = Mathf.Clamp(mouse.X + 16f, 6f, Mathf.Max(6f, UIManager.GAME_W - cardW - 6f));
                float py = Mathf.Clamp(mouse.Y - cardH - 6f, 6f, Mathf.Max(6f, UIManager.GAME_H - cardH - 6f));

                OfficialSkinPresets.ApplyBox(_hoverHintCard, px, py, cardW, cardH);
                // The card stays hidden while the read bar is showing.
                _hoverHintCard.Visible = !_readingBarActive;
            }
        }
        else
        {
            UpdateInspectCursor(showMagnifier: false);
            if (_hoverHintCard != null)
                _hoverHintCard.Visible = false;
        }
    }

    public void ClearHover()
    {
        if (!string.IsNullOrEmpty(_hoveredSpawnId) && _npcs.TryGetValue(_hoveredSpawnId!, out var prev) && prev.Node != null)
            prev.Node.Modulate = ClassicColorRules.WHITE;
        _hoveredSpawnId = null;
        UpdateInspectCursor(showMagnifier: false);
        if (_hoverHintCard != null)
            _hoverHintCard.Visible = false;
    }

    /// <summary>
    /// No-op when the requested state already matches. If the magnifier texture is missing the flag
    /// stays false, so a later call retries. Restore order: official cursor manager, then battle
    /// cursor, then the system default.
    /// </summary>
    private void UpdateInspectCursor(bool showMagnifier)
    {
        if (showMagnifier == _magnifierCursorApplied) return;

        if (showMagnifier)
        {
            var magnifierTex = OfficialKitAssets.GetTexture(MagnifierIconPath);
            if (magnifierTex == null) return;
            var hotspot = magnifierTex.GetSize() * 0.5f;
            Input.SetCustomMouseCursor(magnifierTex, Input.CursorShape.Arrow, hotspot);
            _magnifierCursorApplied = true;
            return;
        }

        _magnifierCursorApplied = false;
        if (OfficialCursorManager.Instance is { } official)
            official.ApplyCurrent();
        else if (BattleCursorManager.Instance is { } battle)
            battle.Apply(battle.Current);
        else
            Input.SetCustomMouseCursor(null, Input.CursorShape.Arrow, default);
    }

    /// <summary>
    /// Per-frame hover effects, active only outside battle. Props animate the aura, sparkle and a
    /// 2.6 px icon bob. Plain spawns get a flat 1.35 brightness; inspectables and props get a
    /// pulsing warm tint.
    /// </summary>
    private void UpdateInspectableShimmer(float delta)
    {
        _shimmerElapsed += delta;
        bool inBattle = SceneManager.Instance?.IsInBattle ?? false;
        if (inBattle && _hoverHintCard != null)
            _hoverHintCard.Visible = false;

        foreach (var npc in _npcs.Values)
        {
            if (npc.Node == null || !GodotObject.IsInstanceValid(npc.Node))
                continue;
            if (!npc.Node.IsVisibleInTree())
                continue;

            bool isHovered = string.Equals(npc.SpawnId, _hoveredSpawnId, StringComparison.Ordinal) && !inBattle;

            if (npc.IsEvidenceProp)
            {
                npc.PropAura?.Step(delta, isHovered);
                if (npc.PropSparkle is { } sparkle && GodotObject.IsInstanceValid(sparkle))
                {
                    // The visibility change is applied only when it differs, so PlayLoop starts
                    // once per hover instead of every frame.
                    if (sparkle.Visible != isHovered)
                    {
                        sparkle.Visible = isHovered;
                        if (isHovered)
                            sparkle.PlayLoop();
                    }
                }
                if (npc.PropIconSprite is { } icon && GodotObject.IsInstanceValid(icon))
                {
                    float baseY = -18f;
                    float bob = isHovered ? 2.6f * Mathf.Sin(_shimmerElapsed * 4.2f) : 0f;
                    icon.Position = new Vector2(0f, baseY - bob);
                }
            }

            // Evidence props fail this test and continue into the pulsing tint below, as
            // inspectable spawns do.
            if (!IsInspectableProp(npc) && !npc.IsEvidenceProp)
            {
                if (isHovered)
                {
                    var highlight = ClassicColorRules.WHITE;
                    highlight.R = 1.35f;
                    highlight.G = 1.35f;
                    highlight.B = 1.35f;
                    npc.Node.Modulate = highlight;
                }
                else
                {
                    npc.Node.Modulate = ClassicColorRules.WHITE;
                }
                continue;
            }

            if (!isHovered)
            {
                npc.Node.Modulate = ClassicColorRules.WHITE;
                continue;
            }

            // At pulse 1 brightness is 1.38, giving RGB 1.38, 1.3248, 1.1868; the lower blue gives
            // the warm cast.
            float pulse = 0.5f + 0.5f * Mathf.Sin(_shimmerElapsed * 4.5f);
            float brightness = 1.24f + 0.14f * pulse;
            var c = ClassicColorRules.WHITE;
            c.R = brightness;
            c.G = brightness * 0.96f;
            c.B = brightness * 0.86f;
            npc.Node.Modulate = c;
        }
    }

    /// <summary>
    /// Matches by kind, by a prop_ or clue_ prefix or an "inspect" substring in the spawn id, or by
    /// keywords in the view title.
    /// </summary>
    private static bool IsInspectableProp(ActNpc npc)
    {
        if (string.Equals(npc.Kind, "inspectable_prop", StringComparison.OrdinalIgnoreCase))
            return true;
        if (npc.SpawnId.StartsWith("prop_", StringComparison.OrdinalIgnoreCase) ||
            npc.SpawnId.StartsWith("clue_", StringComparison.OrdinalIgnoreCase) ||
            npc.SpawnId.Contains("inspect", StringComparison.OrdinalIgnoreCase))
            return true;
        if (npc.View != null)
        {
            if (npc.View.Title.Contains("可查", StringComparison.Ordinal) ||
                npc.View.Title.Contains("线索", StringComparison.Ordinal) ||
                npc.View.Title.Contains("物证", StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Creates the overlay layer, hint card and read bar lazily; each part is rebuilt independently
    /// if it has been freed.
    /// </summary>
    private void EnsureInspectableOverlays()
    {
        if (_hudOverlayLayer == null || !GodotObject.IsInstanceValid(_hudOverlayLayer))
        {
            _hudOverlayLayer = new CanvasLayer
            {
                Name = "ContentInspectOverlayLayer",
                Layer = 88,
            };
            GetTree().Root.AddChild(_hudOverlayLayer);
        }

        if (_hoverHintCard == null || !GodotObject.IsInstanceValid(_hoverHintCard))
        {
            const float hintCardW = 250f;
            const float hintCardH = 32f;

            _hoverHintCard = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
                _hudOverlayLayer,
                "InspectHoverHintCard",
                "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            _hoverHintCard.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/94a7312589c13152908392cdfca26a27425882de59ffeb1fb73581c5274a592c.sp@官服原始_20261027_94:0x00000FDE:2408");
            _hoverHintCard.StretchFlag = 3;
            _hoverHintCard.PatchMargins = OfficialSkinPresets.TooltipCardPatch;
            _hoverHintCard.MouseFilter = Control.MouseFilterEnum.Ignore;
            OfficialSkinPresets.ApplyBox(_hoverHintCard, 0f, 0f, hintCardW, hintCardH);
            _hoverHintCard.Visible = false;
            _hoverHintCard.RefreshVisual();

            const float iconSize = 16f;
            _hoverMagnifierIcon = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
                _hoverHintCard,
                "InspectHoverMagnifier",
                "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            _hoverMagnifierIcon.FramePaths = OfficialSkinPresets.Frames(MagnifierIconPath);
            _hoverMagnifierIcon.StretchFlag = 0;
            _hoverMagnifierIcon.TintRgb = 0xFFD966;
            _hoverMagnifierIcon.MouseFilter = Control.MouseFilterEnum.Ignore;
            OfficialSkinPresets.ApplyBox(_hoverMagnifierIcon, 6f, (hintCardH - iconSize) * 0.5f, iconSize, iconSize);
            _hoverMagnifierIcon.RefreshVisual();

            // 26 px of padding, equal to padL in SetHoverAt, so the text starts right after the 16
            // px icon.
            const float textPadL = 6f + iconSize + 4f;
            _hoverHintLabel = OfficialModalHelper.CreateRichLabel(
                _hoverHintCard,
                "InspectHoverHintLabel",
                textPadL,
                0f,
                hintCardW - textPadL - 6f,
                hintCardH,
                string.Empty,
                16,
                0,
                true,
                0xFFD966,
                1);
            _hoverHintLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
        }

        if (_readBarBox == null || !GodotObject.IsInstanceValid(_readBarBox))
        {
            const float readW = 340f;
            const float readH = 60f;

            // Centres the 340×60 bar horizontally and places it 120 px above the bottom of the
            // game area.
            float readX = Mathf.Round((UIManager.GAME_W - readW) * 0.5f);
            float readY = Mathf.Round(UIManager.GAME_H - readH - 120f);

            _readBarBox = OfficialModalHelper.CreateSolidContainer(
                _hudOverlayLayer,
                "InspectReadBarBox",
                readX,
                readY,
                readW,
                readH,
                OfficialSolidContainerStyle.DarkDialog);
            _readBarBox.Visible = false;

            _readBarLabel = OfficialModalHelper.CreateRichLabel(
                _readBarBox,
                "InspectReadBarLabel",
                10f,
                4f,
                readW - 20f,
                24f,
                string.Empty,
                16,
                1,
                true,
                0xFFD966,
                1);
            _readBarLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

            _readBarProgress = OfficialSkinPresets.EnsureKitChild<OfficialProgressBar>(
                _readBarBox,
                "InspectReadBarProgress",
                "res://client/scripts/ui/official_kit/OfficialProgressBar.tscn");
            _readBarProgress.BgFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/25954e4c804f89cefc00d05aae90fc1309c13a78711ee873fb786096c20c1e5a.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000086:1288");
            _readBarProgress.BgStretchFlag = 3;
            _readBarProgress.FillFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/54792bcfbb91e59bc252acc9a71421ecb9e9c443d67e7f70eb24177500db904e.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000014D:3788");
            _readBarProgress.FillStretchFlag = 3;
            _readBarProgress.MouseFilter = Control.MouseFilterEnum.Ignore;
            OfficialSkinPresets.ApplyBox(_readBarProgress, 10f, 28f, readW - 20f, 26f);
            _readBarProgress.RefreshVisual();
        }
    }

    public override void _ExitTree()
    {
        // Restores the normal cursor so the magnifier does not outlive this node.
        UpdateInspectCursor(showMagnifier: false);
        if (Instance == this)
            Instance = null;
        base._ExitTree();
    }

    private void HideHoverAndReadOverlays()
    {
        UpdateInspectCursor(showMagnifier: false);
        if (_hoverHintCard != null && GodotObject.IsInstanceValid(_hoverHintCard))
            _hoverHintCard.Visible = false;
        if (_readBarBox != null && GodotObject.IsInstanceValid(_readBarBox))
            _readBarBox.Visible = false;
    }

    /// <summary>
    /// For a delta of (30, 40), Manhattan gives 70 and Euclidean gives 50, so the same radius
    /// reaches farther with the Euclidean metric.
    /// </summary>
    private static double InteractionDistance(ActNpc npc, Vector2 position)
    {
        var delta = GetVisualWorldPosition(npc) - position;
        return npc.DistanceMetric == "manhattan"
            ? Math.Abs(delta.X) + Math.Abs(delta.Y)
            : delta.Length();
    }

    /// <summary>兼容旧服务端：未带 ActivationId 时从 follower 前缀的 SpawnId 还原。</summary>
    private static string ResolveDtoActivationId(ContentSpawnSyncDto dto)
    {
        // Otherwise the id is parsed from "follower:<x>:<activation>". The prefix is 9 characters
        // long, so the search starts at index 9 and needs a non-empty middle and tail, e.g.
        // "follower:abc:act7" gives "act7" and "follower::x" gives "".
        if (!string.IsNullOrWhiteSpace(dto.ActivationId))
            return dto.ActivationId!;
        if (dto.SpawnId.StartsWith("follower:", StringComparison.Ordinal))
        {
            int colon = dto.SpawnId.IndexOf(':', 9);
            if (colon > 9 && colon + 1 < dto.SpawnId.Length)
                return dto.SpawnId[(colon + 1)..];
        }
        return "";
    }

    /// <summary>
    /// Records without both ids are not indexed. An activation keeps its first spawn unless that
    /// spawn is no longer in _npcs.
    /// </summary>
    private void IndexSpawnIdentity(ActNpc npc)
    {
        if (string.IsNullOrEmpty(npc.SpawnId) || string.IsNullOrEmpty(npc.ActivationId))
            return;
        _activationIdBySpawnId[npc.SpawnId] = npc.ActivationId;
        if (!_spawnIdByActivationId.TryGetValue(npc.ActivationId, out var existing) || !_npcs.ContainsKey(existing))
            _spawnIdByActivationId[npc.ActivationId] = npc.SpawnId;
    }

    /// <summary>
    /// When the departing spawn owned the activation mapping, another live spawn with the same
    /// activation takes it over; otherwise the mapping is dropped.
    /// </summary>
    private void UnindexSpawnIdentity(string spawnId)
    {
        if (!_activationIdBySpawnId.Remove(spawnId, out var actId))
            return;
        if (_spawnIdByActivationId.TryGetValue(actId, out var mapped) && mapped == spawnId)
        {
            _spawnIdByActivationId.Remove(actId);
            foreach (var (sid, aid) in _activationIdBySpawnId)
            {
                if (aid == actId && _npcs.ContainsKey(sid))
                {
                    _spawnIdByActivationId[actId] = sid;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Lookup order: exact spawn id, activation index, then a linear scan. The scan matches the
    /// activation id, a ":id:" segment in the spawn id or a ":id" ending, and the first match in
    /// dictionary order wins. For example "act7" finds "follower:abc:act7".
    /// </summary>
    private bool TryFindActNpc(string idOrActivationId, out ActNpc npc)
    {
        npc = null!;
        if (string.IsNullOrEmpty(idOrActivationId))
            return false;
        if (_npcs.TryGetValue(idOrActivationId, out npc!))
            return true;
        if (_spawnIdByActivationId.TryGetValue(idOrActivationId, out var sid) && _npcs.TryGetValue(sid, out npc!))
            return true;
        string suffix = $":{idOrActivationId}:";
        foreach (var candidate in _npcs.Values)
        {
            if (string.Equals(candidate.ActivationId, idOrActivationId, StringComparison.Ordinal)
                || candidate.SpawnId.Contains(suffix, StringComparison.Ordinal)
                || candidate.SpawnId.EndsWith(":" + idOrActivationId, StringComparison.Ordinal))
            {
                npc = candidate;
                return true;
            }
        }
        return false;
    }

    public NpcManager.NpcEntity? FindEntity(string spawnIdOrActivationId)
    {
        return TryFindActNpc(spawnIdOrActivationId, out var npc) ? npc.Entity : null;
    }

    public bool TryResolveSpawnId(string spawnIdOrActivationId, out string spawnId)
    {
        if (TryFindActNpc(spawnIdOrActivationId, out var npc))
        {
            spawnId = npc.SpawnId;
            return true;
        }
        spawnId = "";
        return false;
    }

    /// <summary>
    /// True for any known record on the bound map without an entity, which also covers hidden
    /// views, undrawn records and evidence props.
    /// </summary>
    public bool HasPendingSpawn(string spawnIdOrActivationId)
    {
        if (!TryFindActNpc(spawnIdOrActivationId, out var npc))
            return false;
        return npc.Entity == null && npc.MapId == _sceneId;
    }

    /// <summary>
    /// Only stores the view; nothing is redrawn.
    /// </summary>
    public void RememberView(string spawnId, ContentNpcStateDto view)
    {
        if (TryFindActNpc(spawnId, out var npc))
            npc.View = view;
    }

    /// <summary>
    /// Stores the view and draws the record if it has no node. Unlike OnSync it does not compare
    /// map or instance owner first, and it returns null for props, hidden views or a missing layer.
    /// </summary>
    public NpcManager.NpcEntity? EnsureView(ContentNpcStateDto view)
    {
        if (string.IsNullOrEmpty(view.SpawnId) || !TryFindActNpc(view.SpawnId, out var npc))
            return null;
        npc.View = view;
        if (npc.Node == null)
            SpawnVisual(npc);
        return npc.Entity;
    }

    /// <summary>客户端内容视角插值位置已覆盖 Entity 时，同步持久 Pose，避免下次 SpawnVisual 归位抖动。</summary>
    public void ApplyMotionPosition(string spawnId, Vector2 position)
    {
        // Changes only the stored pose, which the next SpawnVisual and the undrawn distance
        // fallback read; the live node is not moved.
        if (!TryFindActNpc(spawnId, out var npc))
            return;
        npc.Pose = new WorldPoseDto
        {
            SceneId = npc.MapId,
            X = position.X,
            Y = position.Y,
        };
    }

    /// <summary>
    /// Halts world movement or the leader, runs the read bar for inspectables and props and aborts
    /// if it is cancelled, then sends one interact request. The outcome is only logged.
    /// </summary>
    private async Task Interact(ActNpc npc)
    {
        if (npc.View is { Interactable: false })
            return;
        string spawnId = npc.SpawnId;
        var net = GetNodeOrNull<NetworkAutoload>("/root/NetworkAutoload");
        if (net == null) return;
        if (ContentPlayer.RequiresWorldHost)
        {
            await ContentPlayer.Instance!.StopWorld();
        }
        else
        {
            PartyLeader.Instance?.StopMove();
        }

        if (IsInspectableProp(npc) || npc.IsEvidenceProp)
        {
            if (!await RunInspectReadBarAsync(npc))
                return;

            var sfx = SfxManager.Instance;
            sfx?.PlayOfficialEvent("ui/ui/ui_check");
        }

        var resp = await net.SendRequestAsync<ContentInteractReqDto, ContentInteractRespDto>(
            "content_interact_request",
            new ContentInteractReqDto { SpawnId = spawnId, RequestId = Guid.NewGuid().ToString("N") });
        GameLog.I($"[ContentSpawn] 交互响应 spawn={spawnId} ok={resp?.Ok} error={resp?.Error}");
        if (resp?.Ok != true)
            GameLog.E("[ContentSpawn] 交互失败: " + resp?.Error);
    }

    /// <summary>
    /// Shows a 0.65 s progress bar (about 39 frames at 60 fps) and returns true only if it
    /// completes. It cancels on battle, leader movement, node loss, record removal or this node
    /// leaving the tree.
    /// </summary>
    private async Task<bool> RunInspectReadBarAsync(ActNpc npc)
    {
        // Returned before the try block, so a rejected call does not reset the flag or hide the
        // bar owned by the running one.
        if (_readingBarActive)
            return false;

        EnsureInspectableOverlays();
        _readingBarActive = true;

        if (_hoverHintCard != null && GodotObject.IsInstanceValid(_hoverHintCard))
            _hoverHintCard.Visible = false;

        string title = !string.IsNullOrWhiteSpace(npc.View?.Name) ? npc.View!.Name! : string.IsNullOrWhiteSpace(npc.Name) ? "可查异物" : npc.Name;
        if (_readBarLabel != null && GodotObject.IsInstanceValid(_readBarLabel))
            _readBarLabel.SetContent("正在勘查【" + title + "】...");
        _readBarProgress?.SetRatio(0f);
        if (_readBarBox != null && GodotObject.IsInstanceValid(_readBarBox))
            _readBarBox.Visible = true;

        const float durationSec = 0.65f;
        float elapsed = 0f;
        try
        {
            while (elapsed < durationSec)
            {
                // Waits a frame before checking, so a cancellation during the first frame is still
                // caught.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                if (!_readingBarActive || !IsInsideTree())
                    return false;
                if (SceneManager.Instance?.IsInBattle ?? false)
                    return false;
                var leader = PartyLeader.Instance;
                if (leader != null && leader.IsMoving)
                    return false;
                if (!_npcs.ContainsKey(npc.SpawnId) || npc.Node == null || !GodotObject.IsInstanceValid(npc.Node))
                    return false;

                elapsed += (float)GetProcessDeltaTime();
                _readBarProgress?.SetRatio(Mathf.Min(1f, elapsed / durationSec));
            }

            _readBarProgress?.SetRatio(1f);
            return true;
        }
        finally
        {
            // Runs on every exit path, so the flag and bar never stay set after a cancelled or
            // finished read.
            _readingBarActive = false;
            if (_readBarBox != null && GodotObject.IsInstanceValid(_readBarBox))
                _readBarBox.Visible = false;
        }
    }

}
