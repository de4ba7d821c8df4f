/*
 * Loads the map aura and footprint effects from a JSON `effects` element and installs them on
 * `fxn` once their asynchronous preparation finishes. Each loader captures `version` and re-checks
 * it after every await. The results are applied only if `fxn` is still valid, still in the tree,
 * and both its component and map-effects version counters still match; otherwise the prepared data
 * is dropped. Aura layers, aura triggers and footprints are accepted only with 1, 4 or 8
 * directions. `StagedActionScope` chooses a ground action from the owner's flight and moving flags
 * and tests (id, direction) keys against the staged playbacks and the active action.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

public partial class CharacterEntity : CharacterBody2D
{
    private sealed partial class MapEffectsLoadScope
    {
        internal async Task LoadAuraAsync()
        {
            if (!effects.TryGetProperty("aura", out var aura) || !aura.GetProperty("Ready").GetBoolean())
                return;
            try
            {
                var roleOffset = OfficialMapEffectPlayback.ParseActorOffset(aura);
                // The lower and upper layers are prepared one after the other. Either can come
                // back null, and each null layer is simply not created.
                var lower = await PrepareAuraLayerAsync(aura.GetProperty("Lower"));
                var upper = await PrepareAuraLayerAsync(aura.GetProperty("Upper"));
                // This staleness check runs after the awaits. If the node was freed, left the
                // tree, or either version counter moved on in the meantime, the newer load owns
                // the state, so this older result writes nothing.
                if (!GodotObject.IsInstanceValid(fxn) || !fxn.IsInsideTree()
                    || version != fxn._componentVersion || version != fxn._mapEffectsVersion)
                    return;

                fxn._mapAuraRoleOffset = roleOffset;
                if (lower != null)
                    fxn._lowerAura = fxn.NewAuraView(lower, "OfficialAuraLower", lower.UsesTopAnchor ? -31 : -21);
                if (upper != null)
                    fxn._upperAura = fxn.NewAuraView(upper, "OfficialAuraUpper", upper.UsesTopAnchor ? 31 : 21);
                if (lower != null || upper != null)
                {
                    // The start tick is recorded only when at least one layer was actually
                    // created.
                    fxn._mapAuraStart = fxn._mapEffectTick;
                    int shadowAlpha = aura.GetProperty("ShadowAlpha").GetInt32();
                    // Dividing by 255.99 maps 0..255 onto roughly 0..0.996. The 0.99 cap admits
                    // values up to 253 (253/255.99 ≈ 0.988) and rejects 254 (≈ 0.992). Values of
                    // 254, 255 or below 0 keep whatever shadow alpha was already set.
                    if (shadowAlpha >= 0 && shadowAlpha / 255.99 <= 0.99)
                        fxn._mapAuraShadowAlpha = (float)(shadowAlpha / 255.99);
                    GameLog.I("[MapAppearanceEffect] aura ready for ground map");
                }
            }
            catch (Exception e)
            {
                // Any missing property, wrong JSON kind or preparation failure is logged here and
                // swallowed, so the returned task still completes normally.
                GameLog.E("[MapAppearanceEffect] aura: " + e.Message);
            }
        }

        /// <summary>
        /// Returns null when the layer is absent or not a JSON object, or when its cycle or trigger
        /// direction count is not supported. Otherwise it defers to the shared layer preparation.
        /// </summary>
        internal async Task<OfficialMapEffectPlayback.Layer> PrepareAuraLayerAsync(JsonElement value)
        {
            if (value.ValueKind != JsonValueKind.Object)
                return null;

            int cycleDirections = value.GetProperty("Cycle").GetProperty("Directions").GetInt32();
            // For example, a cycle with 2 directions logs a message and yields null, so only the
            // other aura layer can appear.
            if (cycleDirections is not (1 or 4 or 8))
            {
                GameLog.I("[MapAppearanceEffect] aura layer awaiting original direction support");
                return null;
            }

            // The trigger is optional and is validated only when it is present as an object.
            if (value.TryGetProperty("Trigger", out var trigger) && trigger.ValueKind == JsonValueKind.Object
                && trigger.GetProperty("Directions").GetInt32() is not (1 or 4 or 8))
            {
                GameLog.I("[MapAppearanceEffect] aura trigger awaiting original direction support");
                return null;
            }

            return await OfficialMapEffectPlayback.PrepareLayerAsync(value, capabilities);
        }

        internal async Task LoadFootprintAsync()
        {
            if (!effects.TryGetProperty("footprint", out var footprint) || !footprint.GetProperty("Ready").GetBoolean())
                return;
            try
            {
                int directions = footprint.GetProperty("Source").GetProperty("Directions").GetInt32();
                // Any direction count other than 1, 4 or 8 leaves the footprint plan unset.
                if (directions is not (1 or 4 or 8))
                {
                    GameLog.I("[MapAppearanceEffect] footprint awaiting original direction mapping");
                    return;
                }

                var plan = await OfficialMapEffectPlayback.PrepareFootprintAsync(footprint, capabilities);
                if (!GodotObject.IsInstanceValid(fxn) || !fxn.IsInsideTree()
                    || version != fxn._componentVersion || version != fxn._mapEffectsVersion)
                    return;

                fxn._footprintPlan = plan;
                // The interval is clamped to at least 1, so a value of 0 or -3 becomes 1.
                fxn._footprintInterval = Math.Max(1, footprint.GetProperty("Interval").GetInt32());
                GameLog.I("[MapAppearanceEffect] footprint ready for ground map");
            }
            catch (Exception e)
            {
                GameLog.E("[MapAppearanceEffect] footprint: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Holds the prepared playbacks keyed by (action id, direction), plus the action list and the
    /// active action. Its predicates take (id, direction, flag) tuples and ignore the bool.
    /// </summary>
    private sealed class StagedActionScope
    {
        public Dictionary<(string, int), WasReader.ComponentPlayback> stagedPrepared;
        public bool hasFlight;
        public OfficialWardrobeLibrary.ActionChoice[] actions;
        public (string, int, OfficialWardrobeLibrary.ActionChoice) activeInfo;

        internal bool IsStaged((string, int, bool) s) =>
            stagedPrepared.ContainsKey((s.Item1, s.Item2));

        internal (string, int, OfficialWardrobeLibrary.ActionChoice) PickGroundAction(ref EntityScope scope)
        {
            var owner = scope.owner;
            // Flying with hasFlight while moving gives "fly_walk". Flying without hasFlight falls
            // back to plain "walk" or "stand".
            string desired = (owner._flying && hasFlight ? "fly_" : "") + (owner._moving ? "walk" : "stand");
            // If the desired id has no directions, the first action that has any direction is used
            // instead.
            var choice = actions.FirstOrDefault(action => action.Id == desired && action.Directions.Length != 0)
                ?? actions.FirstOrDefault(action => action.Directions.Length != 0);
            if (choice == null)
                return (desired, owner._currentDir, null);

            // The current direction is kept if the action supports it. For example, current 3
            // against directions [0,2,4,6] picks 0.
            int direction = choice.Directions.Contains(owner._currentDir) ? owner._currentDir : choice.Directions[0];
            return (choice.Id, direction, choice);
        }

        internal bool IsNotStaged((string, int, bool) s) =>
            !stagedPrepared.ContainsKey((s.Item1, s.Item2));

        internal bool IsActive((string, int, bool) s) =>
            s.Item1 == activeInfo.Item1 && s.Item2 == activeInfo.Item2;
    }

    private struct ScriptedPoseScope
    {
        public CharacterEntity owner;
        public bool scripted;
        public bool show;
        public JsonElement offsets;
        public int standY;
    }

    private struct PlaybackTick
    {
        public long tick;
        public WasReader.ComponentPlayback playback;
    }

    /// <summary>
    /// Wraps the owner so `PickGroundAction` can take it by ref.
    /// </summary>
    private struct EntityScope
    {
        public CharacterEntity owner;
    }
}
