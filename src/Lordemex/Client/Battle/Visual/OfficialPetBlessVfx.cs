/*
 * Plays a timed overhead effect on a battle unit: an optional ball animation and a row of up to
 * four icon slots, all read from a timeline op's JSON fields. Preload requests the same asset
 * paths from WasAnimCache ahead of time. Play replaces any earlier instance on the unit, parses
 * the slots and builds one sprite layer per animation. _Process then steps every layer at 12
 * frames per second and fades the node in, holds and fades out, freeing it after 2.3 seconds of
 * speed-scaled time. The ball's steady top edge, cached per ball id, decides how high the icon row
 * sits, and the resulting Y values are exposed as properties.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using Lordemex.Client.UI;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.Client.Battle.Visual
{
    public sealed partial class OfficialPetBlessVfx : Node2D
    {
        /// <summary>
        /// One frame step is about 0.0833 s of speed-scaled time.
        /// </summary>
        private const float FrameIntervalSec = 1f / 12f;
        private const float FadeInSec = 0.25f;
        private const float HoldSec = 1.7f;
        private const float FadeOutSec = 0.35f;
        /// <summary>
        /// Lifetime is 0.25 + 1.7 + 0.35 = 2.3 s of scaled time, after which _Process frees the
        /// node.
        /// </summary>
        private const float TotalDurationSec = FadeInSec + HoldSec + FadeOutSec;

        /// <summary>
        /// Gap kept between the ball's top edge and the icon row's half height.
        /// </summary>
        private const float VerticalClearancePx = 4f;
        /// <summary>
        /// Used through Mathf.Min when there is no ball, so the row centre sits at least 120 px
        /// above the unit's origin.
        /// </summary>
        private const float FallbackOverheadNoBallY = -120f;
        /// <summary>
        /// Keeps the row centre from going above global Y 36 when the unit is inside the tree.
        /// </summary>
        private const float ViewportTopMarginPx = 36f;

        /// <summary>
        /// Four slots span 4 * 50 + 3 * 4 = 212 px.
        /// </summary>
        private const float SlotWidth = 50f;
        private const float SlotGap = 4f;

        private const string ItemBgPath = "技能/特效库/pet_bless_item_bg.was";
        private const string ZiguangPath = "技能/特效库/pet_bless_ziguang.was";
        private const string XunhuanzhuanPath = "技能/特效库/pet_bless_xunhuanzhuan.was";

        private readonly List<WasLayerState> _layers = new();
        private Func<float>? _speedSupplier;
        private double _elapsedSec;

        /// <summary>
        /// Local Y of the ball's topmost opaque row, or 0 when no usable ball was built.
        /// </summary>
        public float ComputedBallTopY { get; private set; }
        public float ComputedIconRowY { get; private set; }
        public float ComputedIconRowBottomY { get; private set; }

        /// <summary>
        /// Requests the fixed assets, the ball only for ids 12091 to 12099, and a zishu animation
        /// for every array item with a positive id; unlike ParseSlots, it has no four-item cap.
        /// </summary>
        public static void Preload(TimelineOp op)
        {
            WasAnimCache.GetOrDecodeSkillFx(ItemBgPath);
            WasAnimCache.GetOrDecodeSkillFx(ZiguangPath);
            WasAnimCache.GetOrDecodeSkillFx(XunhuanzhuanPath);
            if (op.Fields.TryGetValue("cjjn_ball_id", out var ballEl)
                && ballEl.ValueKind == JsonValueKind.Number
                && ballEl.TryGetInt32(out var ballId)
                && ballId >= 12091 && ballId <= 12099)
            {
                WasAnimCache.GetOrDecodeSkillFx($"技能/特效库/pet_bless_cjjn_{ballId}.was");
            }
            if (!op.Fields.TryGetValue("evolved_skills", out var slotsEl) || slotsEl.ValueKind != JsonValueKind.Array)
                return;
            foreach (var item in slotsEl.EnumerateArray())
            {
                if (item.TryGetProperty("zishu_id", out var sidEl)
                    && sidEl.ValueKind == JsonValueKind.Number
                    && sidEl.TryGetInt32(out var sid)
                    && sid > 0)
                {
                    WasAnimCache.GetOrDecodeSkillFx($"技能/特效库/pet_bless_zishu_{sid}.was");
                }
            }
        }

        /// <summary>
        /// Silently does nothing when the unit is invalid or there is nothing to show.
        /// </summary>
        public static void Play(
            BattleUnitEntity unit,
            TimelineOp op,
            Func<float>? speedSupplier = null)
        {
            if (!GodotObject.IsInstanceValid(unit))
                return;

            // Keeps one instance per unit. RemoveChild runs before QueueFree so the old node stops
            // holding the name at once and the new node can take the same name.
            var existing = unit.GetNodeOrNull<Node>("OfficialPetBlessVfx");
            if (existing != null && GodotObject.IsInstanceValid(existing))
            {
                unit.RemoveChild(existing);
                existing.QueueFree();
            }

            var slots = ParseSlots(op);
            int ballId = 0;
            if (op.Fields.TryGetValue("cjjn_ball_id", out var ballEl)
                && ballEl.ValueKind == JsonValueKind.Number
                && ballEl.TryGetInt32(out var rawBall))
                ballId = rawBall;
            // A ball id outside 12091 to 12099 is dropped only when there are also no slots; slots
            // alone still play.
            if (slots.Count == 0 && (ballId < 12091 || ballId > 12099))
                return;

            var vfx = new OfficialPetBlessVfx
            {
                Name = "OfficialPetBlessVfx",
                ZIndex = 1000,
                _speedSupplier = speedSupplier,
            };
            // Layers are built before the node joins the unit, so the unit's GlobalPosition used
            // for clamping is read here.
            vfx.BuildLayers(unit, slots, ballId);
            unit.AddChild(vfx);
        }

        /// <summary>
        /// Returns at most four slots in array order, and items with neither a name nor a positive
        /// zishu_id are skipped.
        /// </summary>
        private static List<EvolvedSlotSpec> ParseSlots(TimelineOp op)
        {
            var list = new List<EvolvedSlotSpec>(4);
            if (!op.Fields.TryGetValue("evolved_skills", out var slotsEl) || slotsEl.ValueKind != JsonValueKind.Array)
                return list;
            foreach (var item in slotsEl.EnumerateArray())
            {
                // Only kept items count toward the cap: with six items where the second is empty,
                // items 1, 3, 4 and 5 are kept.
                if (list.Count >= 4) break;
                string name = item.TryGetProperty("name", out var nameEl)
                              && nameEl.ValueKind == JsonValueKind.String
                    ? nameEl.GetString() ?? ""
                    : "";
                int zishuId = item.TryGetProperty("zishu_id", out var sidEl)
                              && sidEl.ValueKind == JsonValueKind.Number
                              && sidEl.TryGetInt32(out var sid)
                    ? sid : 0;
                if (string.IsNullOrEmpty(name) && zishuId <= 0)
                    continue;
                list.Add(new EvolvedSlotSpec(name, zishuId));
            }
            return list;
        }

        /// <summary>
        /// Builds the ball layer first, then works out the row height from the ball or the unit's
        /// head, then adds the per-slot layers in draw order.
        /// </summary>
        private void BuildLayers(BattleUnitEntity unit, List<EvolvedSlotSpec> slots, int ballId)
        {
            bool ballOk = false;
            float instanceBallTopY = float.PositiveInfinity;

            if (ballId >= 12091 && ballId <= 12099)
            {
                var ballEntry = WasAnimCache.GetOrDecodeSkillFx($"技能/特效库/pet_bless_cjjn_{ballId}.was");
                if (ballEntry.IsValid && ballEntry.Textures.Length > 0)
                {
                    float ballTopY = ComputeSteadyBallTopY(ballId, ballEntry);
                    if (float.IsFinite(ballTopY))
                    {
                        ballOk = true;
                        instanceBallTopY = ballTopY;
                    }
                    // The ball layer is added even when no finite top was found, but the row then
                    // falls back to head-based placement.
                    AddWasLayer(ballEntry, Vector2.Zero, loop: false, additive: false, useWasKeypoint: true);
                }
            }

            ComputedBallTopY = ballOk ? instanceBallTopY : 0f;

            var bgEntry = slots.Count > 0
                ? WasAnimCache.GetOrDecodeSkillFx(ItemBgPath)
                : null;
            var ziguangEntry = slots.Count > 0
                ? WasAnimCache.GetOrDecodeSkillFx(ZiguangPath)
                : null;
            var xunhuanEntry = slots.Count > 0
                ? WasAnimCache.GetOrDecodeSkillFx(XunhuanzhuanPath)
                : null;

            float bgH = bgEntry is { IsValid: true, Textures.Length: > 0 } && bgEntry.Textures[0] != null
                ? bgEntry.Textures[0]!.GetHeight()
                : 0f;
            float halo2H = xunhuanEntry is { IsValid: true, Textures.Length: > 0 } && xunhuanEntry.Textures[0] != null
                ? xunhuanEntry.Textures[0]!.GetHeight()
                : 0f;
            // Half the tallest slot graphic, never below 27: a 60 px background and an 80 px halo
            // give 40.
            float iconHalfH = Mathf.Max(27f, Mathf.Max(bgH, halo2H) * 0.5f);
            // With a ball top at -90 and iconHalfH 40, the centre is -90 - 40 - 4 = -134; with no
            // ball it is the higher of -120 and the head top minus iconHalfH minus 8.
            float slotCenterY = ballOk
                ? instanceBallTopY - iconHalfH - VerticalClearancePx
                : Mathf.Min(FallbackOverheadNoBallY, unit.GetBubbleHeadTopOffsetY() - iconHalfH - 8f);
            // For a unit at global Y 100 the limit is -(100 - 36) = -64, so -134 becomes -64.
            float clampedSlotCenterY = unit.IsInsideTree() && unit.GlobalPosition.Y > ViewportTopMarginPx
                ? Mathf.Max(slotCenterY, -(unit.GlobalPosition.Y - ViewportTopMarginPx))
                : slotCenterY;
            ComputedIconRowY = clampedSlotCenterY;
            ComputedIconRowBottomY = clampedSlotCenterY + iconHalfH;

            if (slots.Count > 0)
            {
                // Centres the row on x = 0. For three slots totalW is 158, leftBackdrop is -79 and
                // the centres are -54, 0 and 54.
                float totalW = slots.Count * SlotWidth + (slots.Count - 1) * SlotGap;
                float leftBackdrop = -totalW * 0.5f;
                for (int i = 0; i < slots.Count; i++)
                {
                    float x = leftBackdrop + (SlotWidth * 0.5f) + i * (SlotWidth + SlotGap);
                    var slotPos = new Vector2(x, clampedSlotCenterY);

                    // Per slot the draw order is background, ziguang, then icon, with the additive
                    // halo on top.
                    if (bgEntry != null && bgEntry.IsValid)
                        AddWasLayer(bgEntry, slotPos, loop: true, additive: false);
                    if (ziguangEntry != null && ziguangEntry.IsValid)
                        AddWasLayer(ziguangEntry, slotPos, loop: true, additive: false);

                    var spec = slots[i];
                    var zishuEntry = spec.ZishuId > 0
                        ? WasAnimCache.GetOrDecodeSkillFx($"技能/特效库/pet_bless_zishu_{spec.ZishuId}.was")
                        : null;
                    // A decoded zishu animation is used when valid; otherwise a named slot falls
                    // back to a static icon looked up by the two keys.
                    if (zishuEntry != null && zishuEntry.IsValid)
                    {
                        AddWasLayer(zishuEntry, slotPos, loop: true, additive: false);
                    }
                    else if (!string.IsNullOrEmpty(spec.Name))
                    {
                        var icon = new Sprite2D { Position = slotPos, Centered = true };
                        AddChild(icon);
                        OfficialSkillIconLoader.BindNode(
                            icon,
                            new[]
                            {
                                DORSAREN.Data.SkillEncyclopediaSource.PetIconKey(spec.Name),
                                spec.Name
                            },
                            fallbackTex =>
                            {
                                icon.Texture = fallbackTex;
                                icon.Visible = fallbackTex != null;
                                if (fallbackTex != null)
                                {
                                    var sz = fallbackTex.GetSize();
                                    // Shrinks large icons to fit a 40 px box while keeping aspect:
                                    // 80 x 60 gives scale 0.5 and draws at 40 x 30. Smaller icons
                                    // keep their size.
                                    if (sz.X > 40f || sz.Y > 40f)
                                    {
                                        float scale = Mathf.Min(40f / Mathf.Max(1f, sz.X), 40f / Mathf.Max(1f, sz.Y));
                                        icon.Scale = new Vector2(scale, scale);
                                    }
                                }
                            });
                    }

                    if (xunhuanEntry != null && xunhuanEntry.IsValid)
                        AddWasLayer(xunhuanEntry, slotPos, loop: true, additive: true);
                }
            }

            // Starts fully transparent so nothing pops in before the first _Process sets the
            // fade-in alpha.
            Modulate = ClassicColorRules.TRANSPARENT;
        }

        /// <summary>
        /// Keypoint layers are left uncentred because ApplyFrame places them through Offset.
        /// Additive layers get their own Add-blend material.
        /// </summary>
        private void AddWasLayer(
            WasAnimCache.Entry entry,
            Vector2 pos,
            bool loop,
            bool additive,
            bool useWasKeypoint = false)
        {
            var sprite = new Sprite2D
            {
                Position = pos,
                Centered = !useWasKeypoint,
            };
            if (additive)
            {
                sprite.Material = new CanvasItemMaterial
                {
                    BlendMode = CanvasItemMaterial.BlendModeEnum.Add
                };
            }

            var layer = new WasLayerState
            {
                Sprite = sprite,
                Entry = entry,
                Loop = loop,
                UseWasKeypoint = useWasKeypoint,
                FrameIndex = FindFirstValidFrame(entry, 0),
            };
            // Applies the first frame before the sprite is added so it is visible from the first
            // draw.
            ApplyFrame(layer);
            AddChild(sprite);
            _layers.Add(layer);
        }

        public override void _Process(double delta)
        {
            // The per-instance supplier wins over the global multiplier, and values at or below
            // 0.01 count as 1 so the effect cannot stall.
            float speed = _speedSupplier?.Invoke() ?? BattleScene.全局速度倍率;
            if (speed <= 0.01f)
                speed = 1f;
            double scaled = delta * speed;
            _elapsedSec += scaled;

            if (_elapsedSec >= TotalDurationSec)
            {
                QueueFree();
                return;
            }

            float alpha;
            // Fade-out example: at 2.125 s the alpha is 1 - (2.125 - 1.95) / 0.35 = 0.5.
            if (_elapsedSec < FadeInSec)
                alpha = (float)(_elapsedSec / FadeInSec);
            else if (_elapsedSec < FadeInSec + HoldSec)
                alpha = 1f;
            else
                alpha = Math.Clamp(
                    (float)(1.0 - (_elapsedSec - FadeInSec - HoldSec) / FadeOutSec),
                    0f,
                    1f);
            Modulate = ClassicColorRules.With(Colors.White, alpha);

            float scaledDelta = (float)scaled;
            foreach (var layer in _layers)
            {
                var entry = layer.Entry;
                // Single-frame layers have nothing to advance.
                if (entry.Textures.Length <= 1)
                    continue;

                layer.FrameElapsed += scaledDelta;
                if (layer.FrameElapsed < FrameIntervalSec)
                    continue;

                // A long frame can advance several frames while the remainder carries over: 0.2 s
                // gives step 2 and leaves about 0.0333 s.
                int step = (int)(layer.FrameElapsed / FrameIntervalSec);
                layer.FrameElapsed -= step * FrameIntervalSec;
                int total = entry.Textures.Length;
                int next = layer.FrameIndex + step;
                // Looping layers wrap and skip empty frames, so with 8 frames, index 7 plus 2
                // steps gives 9 % 8 = 1. Non-looping layers hold the last index.
                if (next >= total)
                {
                    next = layer.Loop
                        ? FindFirstValidFrame(entry, next % total)
                        : total - 1;
                }
                if (next == layer.FrameIndex)
                    continue;
                layer.FrameIndex = next;
                ApplyFrame(layer);
            }
        }

        /// <summary>
        /// Scans from startIdx to the end, then from 0, and returns the first non-null texture
        /// index, or 0 when none exists.
        /// </summary>
        private static int FindFirstValidFrame(WasAnimCache.Entry entry, int startIdx)
        {
            var frames = entry.Textures;
            if (frames.Length == 0)
                return 0;
            int start = Math.Clamp(startIdx, 0, frames.Length - 1);
            for (int i = start; i < frames.Length; i++)
            {
                if (frames[i] != null)
                    return i;
            }
            for (int i = 0; i < frames.Length; i++)
            {
                if (frames[i] != null)
                    return i;
            }
            return 0;
        }

        /// <summary>
        /// An out-of-range index or a null texture leaves the sprite's previous texture in place.
        /// </summary>
        private static void ApplyFrame(WasLayerState layer)
        {
            if (layer.FrameIndex < 0 || layer.FrameIndex >= layer.Entry.Textures.Length)
                return;
            var tex = layer.Entry.Textures[layer.FrameIndex];
            if (tex == null)
                return;
            layer.Sprite.Texture = tex;
            if (layer.UseWasKeypoint
                && layer.FrameIndex < layer.Entry.Frames.Length)
            {
                // A non-zero keypoint is negated so the keypoint lands on the sprite's position,
                // and a zero keypoint centres the texture instead.
                var fr = layer.Entry.Frames[layer.FrameIndex];
                if (fr.X != 0 || fr.Y != 0)
                    layer.Sprite.Offset = new Vector2(-fr.X, -fr.Y);
                else
                    layer.Sprite.Offset = -tex.GetSize() * 0.5f;
            }
            else
            {
                layer.Sprite.Offset = Vector2.Zero;
            }
        }

        private sealed record EvolvedSlotSpec(string Name, int ZishuId);

        private sealed class WasLayerState
        {
            public Sprite2D Sprite = null!;
            public WasAnimCache.Entry Entry = null!;
            public bool Loop;
            public bool UseWasKeypoint;
            public int FrameIndex;
            public float FrameElapsed;
        }

        /// <summary>
        /// Shared by all instances and keyed by ball id; only finite results are stored, so failed
        /// scans are retried later.
        /// </summary>
        private static readonly Dictionary<int, float> SteadyBallTopCache = new();

        /// <summary>
        /// Finds how far the ball reaches upward in its settled, late frames. For 20 frames the
        /// scan covers indices 12 to 18, and under 10 frames it covers all of them.
        /// </summary>
        private static float ComputeSteadyBallTopY(int ballId, WasAnimCache.Entry entry)
        {
            if (SteadyBallTopCache.TryGetValue(ballId, out var cached))
                return cached;

            int total = entry.Textures.Length;
            if (total == 0)
                return float.PositiveInfinity;
            int minIdx = total >= 10 ? total * 6 / 10 : 0;
            int maxIdx = total >= 10 ? total - 2 : total - 1;
            if (maxIdx < minIdx)
            {
                minIdx = 0;
                maxIdx = total - 1;
            }

            float finalOnlyTopY = float.PositiveInfinity;
            float explicitTopY = float.PositiveInfinity;
            for (int i = minIdx; i <= maxIdx && i < total; i++)
            {
                var tex = entry.Textures[i];
                if (tex == null)
                    continue;

                // Same anchor rule as ApplyFrame: the keypoint Y, or half the texture height when
                // the keypoint is zero.
                float offsetY = i < entry.Frames.Length && (entry.Frames[i].X != 0 || entry.Frames[i].Y != 0)
                    ? entry.Frames[i].Y
                    : tex.GetHeight() * 0.5f;
                // The texture's top edge relative to the anchor, kept as a fallback when no pixel
                // passes the alpha test.
                explicitTopY = Mathf.Min(explicitTopY, -offsetY);

                // The pixel scan reads each sampled frame's texture back into an Image, row by
                // row.
                using var image = tex.GetImage();
                if (image == null || image.IsEmpty())
                    continue;

                int width = image.GetWidth();
                int height = image.GetHeight();
                // Finds the first row from the top with any pixel at alpha 0.4 or more: with
                // offsetY 100 and first opaque row 12, localY is -88. The minimum over all sampled
                // frames wins.
                for (int y = 0; y < height; y++)
                {
                    bool hasOpaque = false;
                    for (int x = 0; x < width; x++)
                    {
                        if (image.GetPixel(x, y).A >= 0.4f)
                        {
                            hasOpaque = true;
                            break;
                        }
                    }
                    if (hasOpaque)
                    {
                        float localY = y - offsetY;
                        finalOnlyTopY = Mathf.Min(finalOnlyTopY, localY);
                        break;
                    }
                }
            }

            // 采样范围是 [0.6, frameCount-2];找不到不透明像素时退回显式关键点上边界。
            float topY = float.IsFinite(finalOnlyTopY) ? finalOnlyTopY : explicitTopY;
            if (float.IsFinite(topY))
                SteadyBallTopCache[ballId] = topY;
            return topY;
        }

    }
}
