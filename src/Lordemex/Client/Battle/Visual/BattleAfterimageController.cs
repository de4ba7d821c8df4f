/*
 * Turns a battle unit's current look into fading "ghost" copies on the battle stage, and keeps
 * those Godot nodes in step with a BattleAfterimageState that does the bookkeeping. Spawning
 * snapshots the unit's textured sprite layers and asks the state for an entry. If the state
 * accepts, a ghost node is built and filed under the entry id. Tick advances the state, frees
 * expired or stale nodes, updates the alpha of live ones and starts new spawns for active dash
 * trails. Clearing a unit or everything removes state entries first and then the matching nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Lordemex.SharedLogic.Presentation;
using DORSAREN.UI.OfficialKit;

namespace Lordemex.Client.Battle.Visual
{
    /// <summary>
    /// Godot-side presenter for battle afterimages.
    /// Captures a snapshot of the actor's current pose and spawns a fading ghost node.
    /// Limits the number of active afterimages in total and per unit.
    /// </summary>
    public sealed class BattleAfterimageController
    {
        /// <summary>
        /// Called on every spawn; when it returns no live node, the ghost is parented to the
        /// entity's own parent.
        /// </summary>
        private readonly Func<Node2D> _resolveStage;
        /// <summary>
        /// Maps a unit id to its entity; results that are not live are treated as missing, so
        /// callers only ever see null or a usable node.
        /// </summary>
        private readonly Func<int, BattleUnitEntity> _resolveUnit;
        /// <summary>
        /// Optional per-unit sprite that takes priority over the entity's Model when taking a
        /// snapshot; it may be null.
        /// </summary>
        private readonly Func<int, Sprite2D> _resolveActiveActorSprite;
        /// <summary>
        /// Ghost nodes keyed by their state entry id, so expiry, replacement and clearing can find
        /// the node for each id the state reports.
        /// </summary>
        private readonly Dictionary<long, Node2D> _nodes = new();

        /// <summary>
        /// Holds entries, dash trail sessions and the spawn caps; this controller only mirrors its
        /// results into the scene.
        /// </summary>
        public BattleAfterimageState State { get; }

        public BattleAfterimageController(
            Func<Node2D> resolveStage,
            Func<int, BattleUnitEntity> resolveUnit,
            Func<int, Sprite2D> resolveActiveActorSprite = null,
            int maxTotalAfterimages = 48,
            int maxPerUnitAfterimages = 12)
        {
            _resolveStage = resolveStage ?? throw new ArgumentNullException(nameof(resolveStage));
            _resolveUnit = resolveUnit ?? throw new ArgumentNullException(nameof(resolveUnit));
            _resolveActiveActorSprite = resolveActiveActorSprite;
            // The total and per-unit caps come from the constructor (48 and 12 by default); the
            // two fixed arguments are passed through unchanged.
            State = new BattleAfterimageState(
                maxTotalAfterimages,
                maxPerUnitAfterimages,
                28f,
                0.03);
        }

        /// <summary>
        /// Stays true while the state has pending work or any node is still tracked, so Tick keeps
        /// running until orphaned nodes are cleaned up.
        /// </summary>
        public bool HasActiveVisuals => State.HasActiveWork || _nodes.Count > 0;

        public int ActiveNodeCount => _nodes.Count;

        /// <summary>
        /// Begins a continuous dash trail for the given unit.
        /// </summary>
        public void BeginDashTrail(
            int unitId,
            double durationSec,
            BattleAfterimageStyle style = BattleAfterimageStyle.NonDamage,
            bool spawnImmediate = false,
            Vector2? overrideOriginWorldPos = null)
        {
            // A unit id of 0 is ignored, so no trail session is created for it.
            if (unitId == 0)
            {
                return;
            }

            BattleUnitEntity entity = ResolveLiveEntity(unitId);
            // The trail origin is the override position if one is given, otherwise the live
            // entity's position; it is null if the entity could not be resolved.
            WorldPoint? origin = overrideOriginWorldPos.HasValue
                ? new WorldPoint(overrideOriginWorldPos.Value.X, overrideOriginWorldPos.Value.Y)
                : entity is null ? null : new WorldPoint(entity.Position.X, entity.Position.Y);

            State.BeginDashTrail(unitId, durationSec, style, origin);

            // An immediate spawn skips the throttle and uses the override position, so the first
            // ghost appears exactly at the trail origin.
            if (spawnImmediate)
            {
                TrySpawnForUnit(unitId, style, bypassThrottle: true, overrideWorldPos: overrideOriginWorldPos);
            }
        }

        /// <summary>
        /// Ends a continuous dash trail.
        /// </summary>
        public void EndDashTrail(int unitId)
        {
            State.EndDashTrail(unitId);
        }

        /// <summary>
        /// Evaluates a linear dash movement tick to spawn throttled spatial trails.
        /// </summary>
        public bool OnLinearMovementSampled(
            int unitId,
            Vector2 from,
            Vector2 to,
            float progress,
            BattleAfterimageStyle style = BattleAfterimageStyle.NonDamage)
        {
            // Samples in the first and last 2% of the move never spawn, e.g. progress 0.01 or 0.99
            // returns false, while 0.5 goes on to a throttled spawn.
            if (progress <= 0.02f || progress >= 0.98f)
            {
                // Skip spawning near the start and end of the movement.
                return false;
            }

            return TrySpawnForUnit(unitId, style, bypassThrottle: false);
        }

        /// <summary>
        /// Spawns a custom afterimage immediately or under throttle.
        /// </summary>
        public bool TrySpawnForUnit(
            int unitId,
            BattleAfterimageStyle style,
            bool bypassThrottle = false,
            double? lifetimeSec = null,
            float? initialAlpha = null,
            Vector2? overrideWorldPos = null)
        {
            // Spawning needs, in order, a live entity, a live parent node, a non-empty snapshot
            // and the state's approval; a failure at any step returns false with nothing added to
            // the scene.
            BattleUnitEntity entity = ResolveLiveEntity(unitId);
            if (entity is null)
            {
                return false;
            }

            // A stage that is missing or dead falls back to the entity's parent; the IsLive check
            // below also rejects a null parent.
            Node stageNode = ResolveLiveStage();
            if (stageNode is null)
            {
                // Fallback to entity parent if no explicit stage is provided.
                stageNode = entity.GetParent();
            }

            if (!IsLive(stageNode))
            {
                return false;
            }

            // Hidden sprites are captured only for an unthrottled MainStateReset spawn; every
            // other call snapshots visible layers only.
            if (!TryCaptureUnitSnapshot(unitId, entity, allowHiddenSnapshot: bypassThrottle && style == BattleAfterimageStyle.MainStateReset, out Vector2 localAnchorOffset, out List<CapturedLayer> layers))
            {
                return false;
            }

            if (layers.Count == 0)
            {
                return false;
            }

            // The ghost's root sits at the base position plus the sprite's local offset, e.g. an
            // entity at (100, 50) with an actor sprite at (0, -20) gives (100, 30).
            Vector2 absoluteWorldPos = (overrideWorldPos ?? entity.Position) + localAnchorOffset;
            // One below the entity's z so the ghost draws behind it, clamped to Godot's z-index
            // range of -4096 to 4096; an entity at z 0 yields -1.
            int capturedZIndex = Math.Clamp(entity.ZIndex - 1, -4096, 4096);

            // The state decides whether the spawn is allowed and reports any entries it replaced;
            // a true result with a null entry is also treated as a refusal.
            if (!State.TrySpawn(
                ownerUnitId: unitId,
                worldX: absoluteWorldPos.X,
                worldY: absoluteWorldPos.Y,
                scaleX: entity.Scale.X,
                scaleY: entity.Scale.Y,
                capturedZIndex: capturedZIndex,
                style: style,
                createdEntry: out BattleAfterimageEntry createdEntry,
                replacedEntryIds: out IReadOnlyList<long> replacedEntryIds,
                lifetimeSec: lifetimeSec,
                initialAlpha: initialAlpha,
                bypassThrottle: bypassThrottle) || createdEntry is null)
            {
                return false;
            }

            // Destroy replaced nodes synchronously
            DestroyNodes(replacedEntryIds);

            // Build ghost node
            Node2D ghost = BuildGhostNode(createdEntry, layers);

            // Add to scene
            stageNode.AddChild(ghost);
            // Registering under the entry id lets later Tick results and replacement lists reach
            // this node.
            _nodes[createdEntry.Id] = ghost;

            return true;
        }

        public void Tick(double deltaSeconds)
        {
            if (!HasActiveVisuals)
            {
                return;
            }

            // Expired ids are destroyed first, so the alive pass below never updates a node that
            // is about to be freed.
            BattleAfterimageTickResult result = State.Tick(deltaSeconds);

            // 1. Destroy expired nodes immediately
            DestroyNodes(result.ExpiredIds);

            // 2. Update alive nodes
            var aliveIds = new HashSet<long>();
            for (int i = 0; i < result.AliveEntries.Count; i++)
            {
                BattleAfterimageEntry entry = result.AliveEntries[i];
                aliveIds.Add(entry.Id);
                if (_nodes.TryGetValue(entry.Id, out Node2D node))
                {
                    // A node freed from outside is dropped from the map and skipped, while its id
                    // still counts as alive.
                    if (!IsLive(node))
                    {
                        _nodes.Remove(entry.Id);
                        continue;
                    }

                    node.Modulate = ResolveAfterimageModulate(entry.Style, entry.CurrentAlpha);
                }
            }

            // 3. Continuous Dash Trail spawning
            if (State.ActiveTrailCount > 0)
            {
                // Snapshot the active dash sessions to process new throttled spawns
                var sessions = State.ActiveDashTrails.ToArray();
                // The loop runs over a copied array because ending trails and spawning during the
                // loop can change the state's collections.
                foreach (BattleDashTrailSession session in sessions)
                {
                    BattleUnitEntity entity = ResolveLiveEntity(session.UnitId);
                    if (entity is null)
                    {
                        // A unit that no longer resolves has its trail ended rather than kept
                        // open.
                        State.EndDashTrail(session.UnitId);
                        continue;
                    }

                    // A hidden unit keeps its session but produces no ghosts until it is visible
                    // again.
                    if (!entity.Visible)
                    {
                        continue;
                    }

                    var currentPos = new WorldPoint(entity.Position.X, entity.Position.Y);
                    bool shouldSpawn = false;

                    // The first sample of a session always spawns; after that, a spawn needs the
                    // unit to have moved at least MinSpawnDistancePx, e.g. with a threshold of 40,
                    // a move from (0,0) to (30,40) measures 50 and spawns.
                    if (session.LastSampledPos is null)
                    {
                        shouldSpawn = true;
                    }
                    else
                    {
                        double dist = session.LastSampledPos.Value.DistanceTo(currentPos);
                        if (dist >= State.MinSpawnDistancePx)
                        {
                            shouldSpawn = true;
                        }
                    }

                    if (shouldSpawn)
                    {
                        if (TrySpawnForUnit(session.UnitId, session.Style, bypassThrottle: false))
                        {
                            // The newest entry is taken from the end of ActiveEntries and marked
                            // alive, so the stale sweep below does not destroy the node that was
                            // just created this tick.
                            BattleAfterimageEntry lastSpawned = State.ActiveEntries.Count > 0
                                ? State.ActiveEntries[^1]
                                : null;
                            if (lastSpawned is not null)
                            {
                                aliveIds.Add(lastSpawned.Id);
                            }
                        }
                    }
                }
            }

            // Clean up nodes that are no longer in the alive list
            if (_nodes.Count > aliveIds.Count)
            {
                var staleIds = _nodes.Keys.Where(id => !aliveIds.Contains(id)).ToArray();
                foreach (long id in staleIds)
                {
                    DestroySingleNode(id);
                }
            }
        }

        /// <summary>
        /// Clears all visual afterimages owned by a specific unit.
        /// </summary>
        public void ClearUnit(int unitId)
        {
            // The state returns the ids of the entries it removed; only those nodes are freed, so
            // other units' ghosts are left alone.
            IReadOnlyList<long> removedIds = State.ClearUnit(unitId);
            DestroyNodes(removedIds);
        }

        /// <summary>
        /// Clears all afterimages and dash trails.
        /// </summary>
        public void ClearAll()
        {
            IReadOnlyList<long> removedIds = State.ClearAll();
            DestroyNodes(removedIds);
            // Nodes the state no longer reports are freed as well, so the map always ends up
            // empty.
            if (_nodes.Count > 0)
            {
                foreach (Node2D node in _nodes.Values)
                {
                    if (IsLive(node))
                    {
                        node.QueueFree();
                    }
                }
                _nodes.Clear();
            }
        }

        /// <summary>
        /// The active actor sprite is tried first, then the entity's Model children. The anchor
        /// offset is the chosen source's local position, which the caller adds to the entity's
        /// world position.
        /// </summary>
        private bool TryCaptureUnitSnapshot(
            int unitId,
            BattleUnitEntity entity,
            bool allowHiddenSnapshot,
            out Vector2 localAnchorOffset,
            out List<CapturedLayer> layers)
        {
            layers = new List<CapturedLayer>(4);
            localAnchorOffset = Vector2.Zero;

            // Try high-priority active battle actor sprite first (if registered)
            Sprite2D activeActor = _resolveActiveActorSprite?.Invoke(unitId);
            // A registered actor sprite is used only if it is live and visible, unless hidden
            // capture is allowed.
            if (IsLive(activeActor) && (activeActor.Visible || allowHiddenSnapshot))
            {
                localAnchorOffset = activeActor.Position;
                bool isActorPremul = IsPremultipliedMaterial(activeActor.Material);

                // Capture root layer
                if (activeActor.Texture is not null)
                {
                    // The root layer keeps the actor's own scale at local origin, with z 0 as the
                    // base that child z-indexes are relative to.
                    layers.Add(new CapturedLayer
                    {
                        Texture = activeActor.Texture,
                        LocalPosition = Vector2.Zero,
                        Offset = activeActor.Offset,
                        Scale = activeActor.Scale,
                        FlipH = activeActor.FlipH,
                        FlipV = activeActor.FlipV,
                        ZIndex = 0,
                        Centered = activeActor.Centered,
                        Premultiplied = isActorPremul
                    });
                }

                // Capture visible sprite child layers with their z-indexes
                foreach (Sprite2D child in activeActor.GetChildren(false).OfType<Sprite2D>())
                {
                    // Children are skipped when they are not live, when they are hidden (unless
                    // hidden capture is allowed), when they draw behind their parent, or when they
                    // have no texture.
                    if (!IsLive(child) || (!child.Visible && !allowHiddenSnapshot))
                    {
                        continue;
                    }

                    if (child.ShowBehindParent || child.Texture is null)
                    {
                        continue;
                    }

                    // Ghost sprites are flat siblings under one root, so each child's scale is
                    // multiplied by the actor's, e.g. actor 2 × child 0.5 gives 1.
                    layers.Add(new CapturedLayer
                    {
                        Texture = child.Texture,
                        LocalPosition = child.Position,
                        Offset = child.Offset,
                        Scale = OfficialSkinPresets.Vec(activeActor.Scale.X * child.Scale.X, activeActor.Scale.Y * child.Scale.Y),
                        FlipH = child.FlipH,
                        FlipV = child.FlipV,
                        ZIndex = child.ZIndex,
                        Centered = child.Centered,
                        Premultiplied = IsPremultipliedMaterial(child.Material) || isActorPremul
                    });
                }

                // If the actor sprite produced no layers, capture falls through to the Model
                // instead of failing.
                if (layers.Count > 0)
                {
                    return true;
                }
            }

            // Fallback to Godot puppet (Model root)
            if (entity.Model is not null && IsLive(entity.Model) && (entity.Model.Visible || allowHiddenSnapshot))
            {
                localAnchorOffset = entity.Model.Position;

                foreach (Sprite2D child in entity.Model.GetChildren(false).OfType<Sprite2D>())
                {
                    if (!IsLive(child) || (!child.Visible && !allowHiddenSnapshot))
                    {
                        continue;
                    }

                    if (child.ShowBehindParent || child.Texture is null)
                    {
                        continue;
                    }

                    layers.Add(new CapturedLayer
                    {
                        Texture = child.Texture,
                        LocalPosition = child.Position,
                        Offset = child.Offset,
                        Scale = OfficialSkinPresets.Vec(entity.Model.Scale.X * child.Scale.X, entity.Model.Scale.Y * child.Scale.Y),
                        FlipH = child.FlipH,
                        FlipV = child.FlipV,
                        ZIndex = child.ZIndex,
                        Centered = child.Centered,
                        Premultiplied = IsPremultipliedMaterial(child.Material)
                    });
                }

                if (layers.Count > 0)
                {
                    return true;
                }
            }

            // False when neither source gave a layer; the caller then spawns nothing.
            return false;
        }

        /// <summary>
        /// One Node2D holds a sprite per captured layer. Its position, scale, z and tint come from
        /// the state entry, so the state stays the source of truth for placement.
        /// </summary>
        private static Node2D BuildGhostNode(BattleAfterimageEntry entry, List<CapturedLayer> layers)
        {
            // ZAsRelative is false so the clamped z is absolute and does not add to the stage's
            // own z-index.
            var root = new Node2D
            {
                Name = $"Pan10Afterimage_{entry.Id}",
                Position = OfficialSkinPresets.Vec(entry.X, entry.Y),
                Scale = OfficialSkinPresets.Vec(entry.ScaleX, entry.ScaleY),
                ZAsRelative = false,
                ZIndex = Math.Clamp(entry.ZIndex, -4096, 4096),
                Modulate = ResolveAfterimageModulate(entry.Style, entry.CurrentAlpha)
            };

            // Set diagnostic metadata
            root.SetMeta("pan10_kind", "afterimage");
            // Unit and style are stored as metadata on the node, where other code can read them.
            root.SetMeta("pan10_unit", entry.UnitId);
            root.SetMeta("pan10_style", entry.Style.ToString());

            for (int i = 0; i < layers.Count; i++)
            {
                CapturedLayer layer = layers[i];
                var ghostSprite = new Sprite2D
                {
                    Centered = layer.Centered,
                    Texture = layer.Texture,
                    Position = layer.LocalPosition,
                    Offset = layer.Offset,
                    Scale = layer.Scale,
                    FlipH = layer.FlipH,
                    FlipV = layer.FlipV,
                    ZIndex = layer.ZIndex
                };

                // Premultiplied layers get a matching material so their copies blend like the
                // source sprite.
                if (layer.Premultiplied)
                {
                    ghostSprite.Material = OfficialAssemblyMaterial.Premultiplied();
                }

                root.AddChild(ghostSprite);
            }

            return root;
        }

        /// <summary>
        /// MainStateReset ghosts use their own base colour and all other styles use white; alpha is
        /// clamped first, so 1.3 becomes 1 and -0.2 becomes 0.
        /// </summary>
        private static Color ResolveAfterimageModulate(BattleAfterimageStyle style, float alpha)
        {
            float clampedAlpha = Math.Clamp(alpha, 0f, 1f);

            Color glowColor;
            if (style == BattleAfterimageStyle.MainStateReset)
            {
                glowColor = ClassicColorRules.MONEY_T2;
            }
            else
            {
                glowColor = ClassicColorRules.WHITE;
            }

            return ClassicColorRules.With(glowColor, clampedAlpha);
        }

        private static bool IsPremultipliedMaterial(Material material)
        {
            // Detection is a plain ordinal search for the Godot render mode name in the shader
            // source; any other material type returns false.
            if (material is ShaderMaterial shaderMaterial && shaderMaterial.Shader is { } shader)
            {
                string code = shader.Code;
                if (!string.IsNullOrEmpty(code) && code.Contains("blend_premul_alpha", StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Each id goes through DestroySingleNode, so ids with no tracked node are skipped.
        /// </summary>
        private void DestroyNodes(IReadOnlyList<long> ids)
        {
            for (int i = 0; i < ids.Count; i++)
            {
                DestroySingleNode(ids[i]);
            }
        }

        private void DestroySingleNode(long id)
        {
            // The map entry is always removed, but QueueFree is called only on a node that is
            // still live, which avoids freeing a node twice.
            if (_nodes.Remove(id, out Node2D node))
            {
                if (IsLive(node))
                {
                    node.QueueFree();
                }
            }
        }

        private Node2D ResolveLiveStage()
        {
            // The delegate is called on every spawn, so a stage that is replaced later is picked
            // up without rebuilding the controller.
            Node2D stage = _resolveStage();
            if (!IsLive(stage))
            {
                return null;
            }

            return stage;
        }

        private BattleUnitEntity ResolveLiveEntity(int unitId)
        {
            // This is called for each spawn and each trail session on every tick, so entity
            // lookups reflect the current scene.
            BattleUnitEntity entity = _resolveUnit(unitId);
            if (!IsLive(entity))
            {
                return null;
            }

            return entity;
        }

        private static bool IsLive(Node node)
        {
            // A node counts as live only if it is non-null, its native instance is still valid and
            // it is not already queued for deletion.
            return node is not null && GodotObject.IsInstanceValid(node) && !node.IsQueuedForDeletion();
        }

        /// <summary>
        /// A value snapshot of one sprite's drawing settings, taken when a ghost spawns, so later
        /// changes to the source sprite do not alter existing ghosts.
        /// </summary>
        private readonly record struct CapturedLayer(
            Texture2D Texture,
            Vector2 LocalPosition,
            Vector2 Offset,
            Vector2 Scale,
            bool FlipH,
            bool FlipV,
            int ZIndex,
            bool Premultiplied,
            bool Centered);
    }
}
