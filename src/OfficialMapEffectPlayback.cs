/*
 * Turns JSON descriptions of map auras and footprints into sprite playback plans, then draws them
 * as child images of a Godot control for a preview. ConfigureAsync reads the playback's map-effect
 * data and builds Layer and Footprint plans through PrepareLayerAsync and PrepareFootprintAsync,
 * which register each sprite source and load it with or without palette operations. Tick then
 * turns frame time into a 30-per-second step counter, samples each plan and positions the images.
 * PlaceUnderlay and PlaceOverlay run afterwards to fix draw order. A load version shared by
 * ConfigureAsync and Clear makes results that finish after a newer load or a clear get discarded.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

/// <summary>纯播放语义。名称为官方光效成员保留，实际服务两类不同名载体。</summary>
public static class OfficialMapEffectPlayback
{
    /// <summary>
    /// Maps an alignment label to the divisor DrawAura uses: 0 keeps the anchor on the stand line,
    /// 1 lifts it by the full kernel height and 3 by a third of it. An unknown label throws, and
    /// ConfigureAsync catches and logs that.
    /// </summary>
    internal static int AlignmentDivisor(string value) => value switch
    {
        "相对底部" => 0,
        "相对顶部" => 1,
        "相对中心" => 3,
        _ => throw new NotSupportedException("未接入的官服地图光环对齐: " + value)
    };
    /// <summary>
    /// A one-shot clip: each frame lasts Step ticks, and once the age reaches DrawTicks no frame is
    /// returned, which is how footprint marks expire.
    /// </summary>
    public sealed record Footprint(WasReader.SpriteClip Clip, int Step, int DrawTicks, int FadeStep)
    {
        /// <summary>
        /// Frames are stored direction-major, so with Step 3 and tick 7 the result is frame 2
        /// inside the block for the mapped direction.
        /// </summary>
        public WasReader.SpriteFrame Sample(long tick, int sourceDirection)
        {
            if (tick >= DrawTicks) return null;
            var direction = MapDirection(sourceDirection, Clip.Directions);
            return Clip.Frames[direction * Clip.FramesPerDirection + (int)(tick / Step)];
        }
    }
    /// <summary>
    /// Pivots is null for a single-clip phase that is drawn directly. When it is set, it holds one
    /// offset per frame index and is used to place the separate parts together.
    /// </summary>
    public sealed record Phase(WasReader.SpriteClip[] Parts, (int X, int Y)[] Pivots);
    /// <summary>
    /// One looping schedule: CycleSteps ticks of the cycle phase, then TriggerSteps ticks of the
    /// trigger phase when a trigger exists, after which the loop starts over.
    /// </summary>
    public sealed record Layer(Phase Cycle, Phase Trigger, int Step, int CycleSteps, int TriggerSteps,
        bool HideCycle, bool HideTrigger, int CycleAnchorDivisor, int TriggerAnchorDivisor)
    {
        /// <summary>
        /// A negative TriggerSteps counts as 0, so Cycle 60 and Trigger 30 give a period of 90.
        /// </summary>
        long period => (long)CycleSteps + Math.Max(0, TriggerSteps);
        /// <summary>
        /// True when either phase is aligned to the top (1) or the center (3) rather than the
        /// bottom.
        /// </summary>
        public bool UsesKernelAnchor => CycleAnchorDivisor > 0 || TriggerAnchorDivisor > 0;
        public bool UsesTopAnchor => CycleAnchorDivisor == 1 || TriggerAnchorDivisor == 1;
        /// <summary>
        /// Start tick of the phase now playing. With period 90 and CycleSteps 60, tick 200 gives
        /// 180 (cycle), and tick 250 gives 180 + 60 = 240 (trigger).
        /// </summary>
        public long PhaseStart(long tick) => tick - tick % period + (Trigger is not null &&
            TriggerSteps > 0 && tick % period >= CycleSteps ? CycleSteps : 0);
        /// <summary>
        /// Uses the same trigger test as Select, so the anchor always follows the phase that is
        /// being drawn.
        /// </summary>
        public int AnchorDivisor(long tick) => Trigger is not null && TriggerSteps > 0 &&
            tick % period >= CycleSteps ? TriggerAnchorDivisor : CycleAnchorDivisor;
        /// <summary>
        /// Returns the active phase and a flat frame index, or null while that phase is hidden.
        /// With Step 2 and tick 250 in a 90/60 loop, the trigger is 10 ticks in, so the frame is 10
        /// / 2 = 5, taken modulo the frames per direction.
        /// </summary>
        public (Phase Phase, int Index)? Select(long tick, int sourceDirection)
        {
            var phase = tick % period;
            var trigger = Trigger is not null && TriggerSteps > 0 && phase >= CycleSteps;
            if (trigger ? HideTrigger : HideCycle) return null;
            var clip = trigger ? Trigger : Cycle;
            // Only the first part decides the frame count and direction count. The same index is
            // then applied to every part and to Pivots, so all of them must share that layout.
            var part = clip.Parts[0];
            var frame = (int)((trigger ? phase - CycleSteps : phase) / Step % part.FramesPerDirection);
            var direction = MapDirection(sourceDirection, part.Directions);
            return (clip, direction * part.FramesPerDirection + frame);
        }
        public WasReader.SpriteFrame Sample(long tick, int sourceDirection) =>
            Select(tick, sourceDirection) is { } selected ? selected.Phase.Parts[0].Frames[selected.Index] : null;
    }
    /// <summary>
    /// Wraps any direction, negative ones included, into the clip's range: 5 with 4 directions
    /// gives 1, and -1 with 8 gives 7. A clip with a single direction always gives 0.
    /// </summary>
    public static int MapDirection(int sourceDirection, int clipDirections)
        => clipDirections <= 1 ? 0 : ((sourceDirection % clipDirections) + clipDirections) % clipDirections;

    /// <summary>
    /// Takes the first two numbers of ActorOffset. Any other shape gives a zero offset.
    /// </summary>
    public static Vector2 ParseActorOffset(JsonElement aura) =>
        aura.ValueKind == JsonValueKind.Object && aura.TryGetProperty("ActorOffset", out var offset) &&
            offset.ValueKind == JsonValueKind.Array && offset.GetArrayLength() >= 2
            ? new Vector2(offset[0].GetSingle(), offset[1].GetSingle())
            : Vector2.Zero;
    /// <summary>
    /// Returns null when Ready is false. Speed is clamped to at least 1, so the division in
    /// Footprint.Sample always has a nonzero divisor.
    /// </summary>
    public static async Task<Footprint> PrepareFootprintAsync(JsonElement footprint, JsonElement capabilities)
    {
        if (!footprint.GetProperty("Ready").GetBoolean()) return null;
        var clip = await PrepareSpriteAsync(footprint.GetProperty("Source"),
            footprint.GetProperty("Palette"), capabilities);
        OfficialComponentRuntime.Sources.Trim();
        return new(clip, Math.Max(1, footprint.GetProperty("Speed").GetInt32()),
            footprint.GetProperty("DrawTicks").GetInt32(), footprint.GetProperty("FadeSpeed").GetInt32());
    }

    /// <summary>
    /// Returns null when the layer or its Schedule is not an object. Hidden and Alignment are read
    /// as pairs in the order [cycle, trigger]. A missing required property throws from GetProperty.
    /// </summary>
    public static async Task<Layer> PrepareLayerAsync(
        JsonElement layer, JsonElement capabilities)
    {
        if (layer.ValueKind != JsonValueKind.Object) return null;
        var schedule = layer.GetProperty("Schedule");
        if (schedule.ValueKind != JsonValueKind.Object) return null;
        var palette = layer.GetProperty("Palette");
        // The cycle is prepared before the trigger, and both use the same palette element.
        var cycle = await PreparePhaseAsync(layer.GetProperty("Cycle"), palette, capabilities);
        var trigger = layer.TryGetProperty("Trigger", out var triggerSource) && triggerSource.ValueKind == JsonValueKind.Object
            ? await PreparePhaseAsync(triggerSource, palette, capabilities)
            : null;
        OfficialComponentRuntime.Sources.Trim();
        var hidden = layer.GetProperty("Hidden");
        var alignment = layer.GetProperty("Alignment");
        return new(cycle, trigger, schedule.GetProperty("StepsPerFrame").GetInt32(),
            schedule.GetProperty("CycleSteps").GetInt32(), schedule.GetProperty("TriggerSteps").GetInt32(),
            hidden[0].GetInt32() != 0, hidden[1].GetInt32() != 0,
            AlignmentDivisor(alignment[0].GetString()), AlignmentDivisor(alignment[1].GetString()));
    }

    /// <summary>
    /// Without Parts, the source is a single sprite and gets no pivots. With Parts, a palette
    /// object is rejected; the parts load concurrently, Task.WhenAll keeps their order, and Frames
    /// supplies one pivot pair per frame.
    /// </summary>
    private static async Task<Phase> PreparePhaseAsync(JsonElement source, JsonElement palette,
        JsonElement capabilities)
    {
        if (!source.TryGetProperty("Parts", out var partSources))
        {
            var clip = await PrepareSpriteAsync(source, palette, capabilities);
            return new(new[] { clip }, null);
        }
        if (palette.ValueKind == JsonValueKind.Object)
            throw new NotSupportedException("未接入的官服TPG调色命令");
        var parts = await Task.WhenAll(partSources.EnumerateArray().Select(part => PrepareSpriteAsync(part, palette, capabilities)));
        var pivots = source.GetProperty("Frames").EnumerateArray()
            .Select(frame => (frame[0].GetInt32(), frame[1].GetInt32())).ToArray();
        return new(parts, pivots);
    }

    /// <summary>
    /// Registers the sprite to get its key and waits until that source is available. It then
    /// prepares the clip plainly, or applies the palette Operations using the two capability flags.
    /// </summary>
    private static async Task<WasReader.SpriteClip> PrepareSpriteAsync(JsonElement sprite, JsonElement palette,
        JsonElement capabilities)
    {
        var sha = OfficialComponentRuntime.RegisterSource(sprite);
        await OfficialComponentRuntime.EnsureSourceAvailableAsync(sha);
        return palette.ValueKind != JsonValueKind.Object
            ? await OfficialComponentRuntime.Sources.PrepareAsync(sha)
            : await OfficialComponentRuntime.Sources.PreparePaletteOperationsAsync(sha, palette.GetProperty("Operations"),
                capabilities.GetProperty("adaptive_palette_ranges").GetBoolean(),
                capabilities.GetProperty("tcp2_oversaturated").GetBoolean());
    }

    public sealed class PreviewStage
    {
        /// <summary>
        /// Caches one adapted frame for each sprite frame, so later ticks reuse the same object for
        /// the texture lookup. An entry is dropped together with its sprite frame.
        /// </summary>
        private static readonly ConditionalWeakTable<WasReader.SpriteFrame, OfficialWardrobeLibrary.Frame> previewFrames = new();
        /// <summary>
        /// Root shows single-clip frames itself. When a phase has pivots, Root becomes an empty
        /// positioned container and the child Parts show the pieces.
        /// </summary>
        private sealed class AuraNode
        {
            public readonly Layer Plan;
            public readonly ClassicImage Root;
            public readonly ClassicImage[] Parts;
            public AuraNode(Layer plan, ClassicImage root, ClassicImage[] parts)
                => (Plan, Root, Parts) = (plan, root, parts);
        }
        /// <summary>
        /// StartTick gives the mark's age for Footprint.Sample, and Drift is its accumulated offset
        /// from the origin.
        /// </summary>
        private sealed class FootprintMark
        {
            public readonly ClassicImage View;
            public readonly long StartTick;
            public Vector2 Drift;
            public FootprintMark(ClassicImage view, long startTick) => (View, StartTick) = (view, startTick);
        }
        private readonly Control _stage;
        /// <summary>
        /// Set by ConfigureAsync and incremented by Clear. It is compared after the awaits, so a
        /// load that has been superseded does nothing.
        /// </summary>
        private int _loadVersion;
        /// <summary>
        /// Carries the fraction of a step left over between Tick calls.
        /// </summary>
        private double _stepAcc;
        private long _tick, _auraStart, _nextFootprintTick;
        private string _lastAction = "";
        private Vector2 _roleOffset;
        private Vector2[] _scriptGroundOffsets;
        private AuraNode _lower, _upper;
        private Footprint _footprintPlan;
        /// <summary>
        /// Default gap between footprints, in ticks, used until a footprint plan supplies its own
        /// Interval.
        /// </summary>
        private int _footprintInterval = 6;
        private readonly List<FootprintMark> _footprints = new();

        public PreviewStage(Control stage) => _stage = stage;

        /// <summary>
        /// All parsing goes into locals, and fields are written only after the version check. If an
        /// exception is thrown, it is logged and the stage stays in the cleared state from the
        /// start of the method.
        /// </summary>
        public async Task ConfigureAsync(WasReader.ComponentPlayback playback, int version)
        {
            _loadVersion = version;
            ClearVisuals();
            // Returns quietly when there is no playback, the stage has been freed, or no
            // map-effect data exists.
            if (playback is null || !GodotObject.IsInstanceValid(_stage) || !playback.TryGetMapEffects(out var preview, out var capabilities)) return;
            var hasAura = preview.TryGetProperty("aura", out var aura) &&
                aura.ValueKind == JsonValueKind.Object && aura.TryGetProperty("Ready", out var auraReady) && auraReady.GetBoolean();
            var hasFootprint = preview.TryGetProperty("footprint", out var footprint) &&
                footprint.ValueKind == JsonValueKind.Object && footprint.TryGetProperty("Ready", out var footprintReady) && footprintReady.GetBoolean();
            if (!hasAura && !hasFootprint) return;
            try
            {
                Layer lowerPlan = null, upperPlan = null;
                Footprint footprintPlan = null;
                var footprintInterval = 6;
                var roleOffset = Vector2.Zero;
                Vector2[] scriptOffsets = null;
                if (hasAura)
                {
                    roleOffset = ParseActorOffset(aura);
                    // Ground needs at least three [x, y] pairs. Only the first three are kept, and
                    // DrawAura picks one of them by alignment.
                    if (aura.TryGetProperty("ScriptOffsets", out var offsets) && offsets.ValueKind == JsonValueKind.Object &&
                        offsets.TryGetProperty("Ground", out var ground) && ground.ValueKind == JsonValueKind.Array && ground.GetArrayLength() >= 3)
                    {
                        scriptOffsets = new Vector2[3];
                        for (var i = 0; i < 3; i++) scriptOffsets[i] = new(ground[i][0].GetSingle(), ground[i][1].GetSingle());
                    }
                    lowerPlan = await PreparePreviewLayer(aura.GetProperty("Lower"), capabilities);
                    upperPlan = await PreparePreviewLayer(aura.GetProperty("Upper"), capabilities);
                }
                // Footprints are prepared only for sources with 1, 4 or 8 directions. Otherwise
                // the plan stays null and no footprints are drawn.
                if (hasFootprint && footprint.GetProperty("Source").GetProperty("Directions").GetInt32() is 1 or 4 or 8)
                {
                    footprintPlan = await PrepareFootprintAsync(footprint, capabilities);
                    footprintInterval = Math.Max(1, footprint.GetProperty("Interval").GetInt32());
                }
                // A newer ConfigureAsync or Clear ran during the awaits, or the stage is gone, so
                // these results are dropped.
                if (version != _loadVersion || !GodotObject.IsInstanceValid(_stage)) return;
                _roleOffset = roleOffset;
                _scriptGroundOffsets = scriptOffsets;
                _lower = lowerPlan is null ? null : CreateAuraNode(lowerPlan, "PreviewAuraLower");
                _upper = upperPlan is null ? null : CreateAuraNode(upperPlan, "PreviewAuraUpper");
                _footprintPlan = footprintPlan;
                _footprintInterval = footprintInterval;
                // Resets the counters so the new effects start at tick 0 and a footprint appears
                // on the first Tick.
                _stepAcc = 0; _tick = 0; _auraStart = 0; _nextFootprintTick = 0; _lastAction = "";
            }
            catch (Exception ex) { GameLog.W("[OfficialMall.MapEffect] " + ex.Message); }
        }

        /// <summary>
        /// Skips a layer whose cycle or trigger direction count is not 1, 4 or 8, returning null
        /// rather than failing the whole load.
        /// </summary>
        private static async Task<Layer> PreparePreviewLayer(JsonElement value, JsonElement capabilities)
        {
            if (value.ValueKind != JsonValueKind.Object) return null;
            if (value.GetProperty("Cycle").GetProperty("Directions").GetInt32() is not (1 or 4 or 8)) return null;
            var hasTrigger = value.TryGetProperty("Trigger", out var trigger) && trigger.ValueKind == JsonValueKind.Object;
            if (hasTrigger && trigger.GetProperty("Directions").GetInt32() is not (1 or 4 or 8)) return null;
            return await PrepareLayerAsync(value, capabilities);
        }

        /// <summary>
        /// Creates an empty image with premultiplied material that ignores the mouse, and attaches
        /// it to the given parent.
        /// </summary>
        private ClassicImage CreatePreviewImage(Node parent, string name = null)
        {
            var image = ClassicImage.Of(null);
            image.Material = OfficialAssemblyMaterial.Premultiplied();
            image.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            image.MouseFilter = Control.MouseFilterEnum.Ignore;
            image.ZIndex = 0;
            if (!string.IsNullOrEmpty(name)) image.Name = name;
            parent.AddChild(image);
            return image;
        }

        /// <summary>
        /// Part images are created only when some phase has pivots, and there are enough of them
        /// for the phase with the most parts.
        /// </summary>
        private AuraNode CreateAuraNode(Layer plan, string name)
        {
            var root = CreatePreviewImage(_stage, name);
            root.Size = Vector2.Zero;
            var max = Math.Max(plan.Cycle.Pivots != null ? plan.Cycle.Parts.Length : 0,
                plan.Trigger?.Pivots != null ? plan.Trigger.Parts.Length : 0);
            return max == 0 ? new(plan, root, []) :
                new(plan, root, Enumerable.Range(0, max).Select(_ => CreatePreviewImage(root)).ToArray());
        }

        /// <summary>
        /// Converts time to 30 steps per second while keeping the remainder. For example, delta
        /// 0.05 adds 1.5, which gives 1 step and carries 0.5; the next 0.05 then gives 2 steps.
        /// </summary>
        public void Tick(double delta, WasReader.ComponentPlayback playback, Vector2 origin, int direction, string action)
        {
            if (!GodotObject.IsInstanceValid(_stage) || (_lower is null && _upper is null && _footprintPlan is null)) return;
            // A change of action sets the next footprint to the current tick, so a mark appears at
            // once.
            if (action != _lastAction) { _lastAction = action; _nextFootprintTick = _tick; }
            _stepAcc += delta * 30;
            var steps = (int)_stepAcc;
            _stepAcc -= steps;
            _tick += steps;

            DrawAura(_lower, playback, origin, direction);
            DrawAura(_upper, playback, origin, direction);
            TickFootprints(delta, origin, direction, action);
        }

        /// <summary>
        /// Hides the root while the active phase is hidden. Otherwise it draws either a single
        /// frame on the root or positioned parts beneath it.
        /// </summary>
        private void DrawAura(AuraNode node, WasReader.ComponentPlayback playback, Vector2 origin, int direction)
        {
            if (node is null) return;
            var auraTick = _tick - _auraStart;
            var selected = node.Plan.Select(auraTick, direction);
            if (!selected.HasValue) { node.Root.Visible = false; return; }
            node.Root.Visible = true;
            var divisor = node.Plan.AnchorDivisor(auraTick);
            // With script offsets, divisor 1 picks Ground[2], 0 picks Ground[0] and any other
            // value picks Ground[1]. Without them, the stand Y is lifted by the kernel Y divided
            // by the divisor, so a kernel of 90 with divisor 3 lifts it by 30.
            var anchor = _scriptGroundOffsets != null
                ? origin + _scriptGroundOffsets[divisor switch { 1 => 2, 0 => 0, _ => 1 }] + _roleOffset
                : origin + new Vector2(0, (playback?.MapAuraStandY ?? 0) + (divisor == 0 ? 0 : -(playback?.MapAuraKernelY ?? 0) / divisor)) + _roleOffset;
            var selection = selected.GetValueOrDefault();
            // Hides the part images so that only the root frame shows.
            if (selection.Phase.Pivots is null)
            {
                foreach (var part in node.Parts) ApplyFrame(part, null, Vector2.Zero);
                ApplyFrame(node.Root, selection.Phase.Parts[0].Frames[selection.Index], anchor);
                return;
            }
            // Places the root at the anchor minus this frame's pivot, and draws the parts at zero
            // relative to it. Part images beyond this phase's part count are hidden.
            var pivot = selection.Phase.Pivots[selection.Index];
            node.Root.Texture = null;
            node.Root.Size = Vector2.Zero;
            node.Root.Position = anchor - new Vector2(pivot.Item1, pivot.Item2);
            for (var i = 0; i < node.Parts.Length; i++)
                ApplyFrame(node.Parts[i], i < selection.Phase.Parts.Length ? selection.Phase.Parts[i].Frames[selection.Index] : null, Vector2.Zero);
        }

        /// <summary>
        /// Adds a mark when the tick reaches the next footprint tick, keeping at most five and
        /// dropping the oldest first. Idle spacing is max(2 × interval, DrawTicks / 2 + 6), so
        /// interval 6 with DrawTicks 40 gives 26 ticks.
        /// </summary>
        private void TickFootprints(double delta, Vector2 origin, int direction, string action)
        {
            if (_footprintPlan is null) return;
            var walking = action is "walk" or "fly_walk";
            if (_tick >= _nextFootprintTick)
            {
                while (_footprints.Count >= 5)
                {
                    var removed = _footprints[0]; _footprints.RemoveAt(0);
                    removed.View.Texture = null;
                    if (GodotObject.IsInstanceValid(_stage) && removed.View.GetParent() == _stage) _stage.RemoveChild(removed.View);
                    removed.View.QueueFree();
                }
                _footprints.Add(new(CreatePreviewImage(_stage, "PreviewFootprint"), _tick));
                var advanceTicks = walking ? _footprintInterval :
                    Math.Max(_footprintInterval * 2, _footprintPlan.DrawTicks / 2 + 6);
                _nextFootprintTick = _tick + Math.Max(1, advanceTicks);
            }
            // Points opposite the facing direction, so walking trails slide behind the figure.
            var backward = -DirectionUnitVector(direction);
            // Walks the list backwards so that RemoveAt(i) does not skip the next mark.
            for (var i = _footprints.Count - 1; i >= 0; i--)
            {
                var mark = _footprints[i];
                var live = _tick - mark.StartTick;
                var frame = _footprintPlan.Sample(live, direction);
                // The mark is older than DrawTicks, so its image is detached and freed.
                if (frame is null)
                {
                    mark.View.Texture = null;
                    if (GodotObject.IsInstanceValid(_stage) && mark.View.GetParent() == _stage) _stage.RemoveChild(mark.View);
                    mark.View.QueueFree();
                    _footprints.RemoveAt(i);
                    continue;
                }
                // Drifts at 46 pixels per second, capped at 42 pixels, which is reached after
                // about 0.91 s. While idle the drift is zero, so marks sit on the moving origin.
                if (walking)
                {
                    // 官方拖尾在其脚印方向向量上移动；这里保持同一有界漂移，而不是向随机方向散开。
                    mark.Drift += backward * (float)(delta * 46);
                    if (mark.Drift.LengthSquared() > 42f * 42f) mark.Drift = mark.Drift.Normalized() * 42f;
                }
                else mark.Drift = Vector2.Zero;
                ApplyFrame(mark.View, frame, origin + mark.Drift);
            }
        }

        /// <summary>
        /// Hides the view for a null or zero-sized frame. Otherwise the key is negated into an
        /// offset, so a frame with KeyX 10 is drawn 10 pixels left of the anchor, putting its key
        /// point on the anchor.
        /// </summary>
        private static void ApplyFrame(ClassicImage view, WasReader.SpriteFrame frame, Vector2 anchor)
        {
            if (view is null) return;
            if (frame is null || frame.Width == 0 || frame.Height == 0)
            {
                view.Texture = null;
                view.Visible = false;
                return;
            }
            var adapted = previewFrames.GetValue(frame, f => new OfficialWardrobeLibrary.Frame(
                -f.KeyX, -f.KeyY, f.Width, f.Height, f.Pixels, f.Auxiliary));
            view.Texture = OfficialComponentTextures.Get(adapted);
            DORSAREN.UI.OfficialKit.OfficialSkinPresets.ApplyBox(view, anchor.X + adapted.X, anchor.Y + adapted.Y, adapted.Width, adapted.Height);
            view.Visible = true;
        }

        /// <summary>
        /// Directions 0–3 are diagonals and 4–7 are axis directions, with y growing downward. Any
        /// unknown value points down.
        /// </summary>
        private static Vector2 DirectionUnitVector(int dir) => dir switch
        {
            0 => new Vector2(0.7071f, 0.7071f),
            1 => new Vector2(-0.7071f, 0.7071f),
            2 => new Vector2(-0.7071f, -0.7071f),
            3 => new Vector2(0.7071f, -0.7071f),
            4 => new Vector2(0, 1),
            5 => new Vector2(-1, 0),
            6 => new Vector2(0, -1),
            7 => new Vector2(1, 0),
            _ => new Vector2(0, 1)
        };

        /// <summary>
        /// Moves the footprints and then the lower aura to consecutive child indices from
        /// nextIndex, and advances nextIndex so the caller can place later children after them.
        /// </summary>
        public void PlaceUnderlay(ref int nextIndex)
        {
            if (!GodotObject.IsInstanceValid(_stage)) return;
            foreach (var mark in _footprints) PlaceChild(mark.View, ref nextIndex);
            PlaceChild(_lower?.Root, ref nextIndex);
        }

        public void PlaceOverlay(ref int nextIndex)
        {
            if (!GodotObject.IsInstanceValid(_stage)) return;
            PlaceChild(_upper?.Root, ref nextIndex);
        }

        /// <summary>
        /// Skips children that are missing, freed or not directly under the stage, so nextIndex
        /// counts only the children actually placed.
        /// </summary>
        private void PlaceChild(Control child, ref int nextIndex)
        {
            if (child is null || !GodotObject.IsInstanceValid(child) || child.GetParent() != _stage) return;
            if (child.GetIndex() != nextIndex) _stage.MoveChild(child, nextIndex);
            nextIndex++;
        }

        /// <summary>
        /// Incrementing the version makes any ConfigureAsync still awaiting discard its results.
        /// </summary>
        public void Clear()
        {
            _loadVersion++;
            ClearVisuals();
        }

        /// <summary>
        /// Detaches each node before QueueFree so it disappears and releases its child index right
        /// away, then resets the timing state. The version and footprint interval are left as they
        /// are.
        /// </summary>
        private void ClearVisuals()
        {
            foreach (var node in new[] { _lower, _upper })
            {
                if (node is null || !GodotObject.IsInstanceValid(node.Root)) continue;
                node.Root.Texture = null;
                if (GodotObject.IsInstanceValid(_stage) && node.Root.GetParent() == _stage) _stage.RemoveChild(node.Root);
                node.Root.QueueFree();
            }
            _lower = null; _upper = null;
            foreach (var mark in _footprints)
            {
                if (!GodotObject.IsInstanceValid(mark.View)) continue;
                mark.View.Texture = null;
                if (GodotObject.IsInstanceValid(_stage) && mark.View.GetParent() == _stage) _stage.RemoveChild(mark.View);
                mark.View.QueueFree();
            }
            _footprints.Clear();
            _footprintPlan = null;
            _scriptGroundOffsets = null;
            _roleOffset = Vector2.Zero;
            _stepAcc = 0; _tick = 0; _auraStart = 0; _nextFootprintTick = 0; _lastAction = "";
        }
    }
}
