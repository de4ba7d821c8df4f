/*
 * Builds the flattened rows of the status encyclopedia list and animates a preview of one status
 * on a layered sprite stage. ExpandStatusGroup appends a group header and, when the group is open,
 * its entries to _statusVirtualRows, while it records the first listed entry and whether the
 * selected id is still listed. StatusAnimStage.ShowPreview decodes the status layers, the legacy
 * slice and an idle clip of the preview actor, then registers one sprite per usable image on a
 * lazily created OfficialModelStage. _Process accumulates elapsed time, and SampleAtTime
 * recomputes every sprite's frame, position, jitter, alpha and palette tint from that time alone.
 * ClearStage resets all of this shared state, and ShowPreview calls it first.
 */
using DORSAREN.Data;
using DORSAREN.UI;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Encyclopedia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

public partial class EncyclopediaPanel : BasePanel
{
    private static readonly string[] SKILL_STATES = { "全部", "已全部开发", "已开发动画", "未开发", "待更新", "不开发" };
    private static readonly string[] STATUS_STATES = { "全部", "已开发", "未开发", "待更新", "不开发" };
    private static readonly string[] PET_CATS = { "普通召唤兽", "稀有召唤兽", "普通神兽", "生肖神兽", "门派神兽", "珍藏神兽",
        "超级神兽", "限定神兽", "泡泡灵仙", "孩子", "其他模型" };

    /// <summary>
    /// One row of the flattened status list: header rows have IsGroup true and no Entry, and entry
    /// rows carry their Entry plus the GroupName of the header above them.
    /// </summary>
    private readonly struct StatusVirtualRow
    {
        public bool IsGroup { get; init; }
        public string GroupName { get; init; }
        public StatusEncyclopediaEntry? Entry { get; init; }
        public string Caption { get; init; }
    }

    /// <summary>
    /// 展开一个状态组，并把组头/每个状态条目插入虚拟行表。
    /// 仅修改 <see cref="_statusVirtualRows"/> / <paramref name="firstEntry"/> / <paramref name="selectedStillVisible"/>。
    /// 选中态保留：若当前选中项属于本次列表则 <paramref name="selectedStillVisible"/>=true。
    /// </summary>
    private void ExpandStatusGroup(
        string grpName,
        List<StatusEncyclopediaEntry> items,
        bool autoExpandAll,
        ref StatusEncyclopediaEntry? firstEntry,
        ref bool selectedStillVisible)
    {
        // autoExpandAll forces the group open without adding it to _expandedStatusGroups. The
        // header is added even for an empty group, e.g. "▶ name (0)".
        bool exp = autoExpandAll || _expandedStatusGroups.Contains(grpName);
        string mark = exp ? "▼" : "▶";
        _statusVirtualRows.Add(new StatusVirtualRow
        {
            IsGroup = true,
            GroupName = grpName,
            Caption = $"{mark} {grpName} ({items.Count})"
        });
        // A collapsed group contributes only its header, so its items never set firstEntry or
        // selectedStillVisible, and a selection inside it counts as not visible.
        if (!exp) return;
        foreach (var sItem in items)
        {
            // Because firstEntry is passed by ref and only filled while null, it keeps the
            // earliest entry across every group expanded with the same variable.
            firstEntry ??= sItem;
            // Exact ordinal id match against the current selection.
            if (string.Equals(sItem.Id, _selectedStatusId, StringComparison.Ordinal))
                selectedStillVisible = true;
            _statusVirtualRows.Add(new StatusVirtualRow
            {
                IsGroup = false,
                GroupName = grpName,
                Entry = sItem,
                Caption = "  " + sItem.Name
            });
        }
    }

    /// <summary>
    /// 技能/召唤兽侧栏绘制：仅当有值时@params：标签、值、值颜色
    /// </summary>
    private static void AppendDetailLine(
        StringBuilder sb,
        string label,
        string value,
        int valRgb = 0xFFFFFF)
    {
        // A blank or whitespace value drops the whole line, label included.
        if (string.IsNullOrWhiteSpace(value)) return;
        // The label is always drawn in 0xFFD966 followed by a full-width colon, and the value uses
        // valRgb, white by default.
        sb.Append(
            OfficialSkinPresets.WrapColor(0xFFD966, label + "：", "#D"))
            .Append(OfficialSkinPresets.WrapColor(valRgb, value, "#D"))
            .Append('\n');
    }

    // ---------- 状态预览舞台：预览角色 + 状态叠加图层 + 旧切片 ----------
    private sealed partial class StatusAnimStage : Control
    {
        /// <summary>
        /// Created on demand by EnsureLayeredStage and kept across ClearStage so the node is
        /// reused.
        /// </summary>
        private OfficialModelStage? _layeredStage;
        private WasAnimCache.Entry? _actorAnim;
        /// <summary>
        /// Actor DTO kept after ShowPreview so SampleAtTime can read its CenterOffset and
        /// TopOffset.
        /// </summary>
        private BattleActorClipViewDto? _actorClip;
        private WasAnimCache.Entry? _legacyAnim;
        private StatusEncyclopediaPreviewViewDto? _preview;
        private ShaderMaterial? _paletteMaterial;
        private double _elapsed;
        private bool _hasContent;

        /// <summary>
        /// HI is the handle returned by AddLayeredSprite, paired with the layer's timing data and
        /// decoded frames.
        /// </summary>
        private readonly List<
            (int HI, StatusEncyclopediaLayerDto LayerDto, WasAnimCache.Entry Pic)
        > _layers = new();
        /// <summary>
        /// -1 means no sprite is registered, and SampleAtTime only draws a handle that is 0 or
        /// greater.
        /// </summary>
        private int _actorHandle = -1;
        private int _legacyHandle = -1;

        private OfficialModelStage EnsureLayeredStage()
        {
            // The stage is rebuilt when it has been freed, not only when it is null. The flags
            // turn off its pedestal, buttons, own playback and mouse input, so it draws only what
            // SampleAtTime pushes.
            if (_layeredStage == null || !GodotObject.IsInstanceValid(_layeredStage))
            {
                _layeredStage = OfficialSkinPresets.EnsureKitChild<OfficialModelStage>(
                    this, "LayeredStage",
                    "res://client/scripts/ui/official_kit/OfficialModelStage.tscn");
                _layeredStage.ShowPedestal = false;
                _layeredStage.ShowRotateButtons = false;
                _layeredStage.ShowPreviewButton = false;
                _layeredStage.ClickToCycleAction = false;
                _layeredStage.Playing = false;
                _layeredStage.MouseFilter = MouseFilterEnum.Ignore;
            }
            // Size is synced on every call so the stage tracks this control's resizing.
            _layeredStage.StageWidth = Size.X;
            _layeredStage.StageHeight = Size.Y;
            return _layeredStage;
        }

        public void ClearStage()
        {
            // Resets all preview state, clears the stage's sprites but keeps the node, then hides
            // the control and stops _Process.
            _hasContent = false;
            _preview = null;
            _actorHandle = -1;
            _actorAnim = null;
            _actorClip = null;
            _legacyHandle = -1;
            _legacyAnim = null;
            _elapsed = 0;
            _paletteMaterial = null;
            _layers.Clear();
            if (_layeredStage != null && GodotObject.IsInstanceValid(_layeredStage))
            {
                _layeredStage.ClearLayeredSprites();
                _layeredStage.Visible = false;
            }
            Visible = false;
            SetProcess(false);
        }

        private static bool HasValidTexture(WasAnimCache.Entry anim)
        {
            // An entry is usable only when it is valid and has at least one non-null texture.
            if (!anim.IsValid || anim.Textures.Length == 0) return false;
            return Array.Exists(anim.Textures, t => t != null);
        }

        private static Texture2D? PickFrameOrFallback(Texture2D[] textures, int idx)
        {
            // Returns the frame at idx when present, otherwise the first non-null texture, or null
            // if none exist. For example, idx 2 in [null, A, null] gives A.
            if (idx >= 0 && idx < textures.Length && textures[idx] != null)
                return textures[idx];
            for (int i = 0; i < textures.Length; i++)
                if (textures[i] != null) return textures[i];
            return null;
        }

        public bool ShowPreview(StatusEncyclopediaPreviewViewDto preview)
        {
            // Clearing first means every early false return leaves the stage hidden and empty.
            ClearStage();
            if (preview == null || !preview.HasAnimation) return false;

            var officialLayers = new
                List<(StatusEncyclopediaLayerDto Dto, WasAnimCache.Entry Pic)>();
            if (preview.Layers != null)
            {
                foreach (var layerDto in preview.Layers)
                {
                    var pic = StatusEncyclopediaSource.DecodeOfficialLayer(
                        layerDto.AssetRef, layerDto.PairedSpRows);
                    // Layers whose decode yields no usable texture are dropped without error.
                    if (HasValidTexture(pic)) officialLayers.Add((layerDto, pic));
                }
            }

            WasAnimCache.Entry? legacyClip = null;
            if (preview.LegacySlice != null)
            {
                var pic = StatusEncyclopediaSource.DecodeLegacySlice(preview.LegacySlice);
                if (HasValidTexture(pic)) legacyClip = pic;
            }

            // A palette, alpha or jitter program counts as content even when no image decoded.
            bool hasPalette = preview.PaletteProgram != null
                || preview.AlphaProgram != null
                || preview.JitterProgram != null;
            if (officialLayers.Count == 0 && legacyClip == null && !hasPalette)
                return false;

            WasAnimCache.Entry? actorClip = null;
            BattleActorActionClipViewDto? idleClip = null;
            if (preview.PreviewActor?.Actions != null)
            {
                // The idle action key defaults to "guard". If that key is absent, the first entry
                // the dictionary enumerates is used.
                string idleKey = string.IsNullOrEmpty(preview.PreviewActor.Idle)
                    ? "guard" : preview.PreviewActor.Idle;
                if (!preview.PreviewActor.Actions.TryGetValue(idleKey, out idleClip))
                {
                    foreach (var kv in preview.PreviewActor.Actions)
                    { idleClip = kv.Value; break; }
                }
                if (idleClip != null)
                {
                    var pic = StatusEncyclopediaSource.DecodeActorClip(idleClip);
                    if (HasValidTexture(pic)) actorClip = pic;
                }
            }

            // Fields are assigned only after all early returns, so a rejected preview never leaves
            // partial state.
            _preview = preview;
            _actorClip = preview.PreviewActor;
            _actorAnim = actorClip;
            _legacyAnim = legacyClip;

            var stage = EnsureLayeredStage();
            stage.ClearLayeredSprites();
            stage.Visible = true;

            // The actor sprite sits at z 10 and gets the battle palette material only when a
            // PaletteProgram exists; otherwise its material is null.
            if (_actorAnim != null)
            {
                if (preview.PaletteProgram != null)
                    _paletteMaterial = OfficialAssemblyMaterial.BattlePalette();
                _actorHandle = stage.AddLayeredSprite(
                    "PreviewTurtleActor",
                    10,
                    _paletteMaterial);
            }

            // Each layer's z comes from its attachment and bias, and blend "add" (any case) makes
            // it additive. The handle is stored with its DTO and frames for per-frame sampling.
            for (int i = 0; i < officialLayers.Count; i++)
            {
                var (layerDto, pic) = officialLayers[i];
                var layout = StatusPreviewLayout.ResolveOfficialLayer(
                    layerDto.Attachment, layerDto.LayerBias);
                bool additive = string.Equals(layerDto.Blend, "add", StringComparison.OrdinalIgnoreCase);
                int hi = stage.AddLayeredSprite(
                    $"StatusLayer_{i}", layout.ZIndex, null, additive);
                _layers.Add((hi, layerDto, pic));
            }

            if (_legacyAnim != null)
            {
                // Cp falls back to true when the slice does not provide it.
                var layout = StatusPreviewLayout.ResolveLegacyLayer(
                    preview.LegacySlice?.Cp ?? true, preview.LegacySlice?.Py);
                _legacyHandle = stage.AddLayeredSprite(
                    "StatusLegacySlice", layout.ZIndex);
            }

            _hasContent = true;
            _elapsed = 0;
            Visible = true;
            SetProcess(true);
            // Sampling at time 0 puts the first frames on screen before the first _Process tick.
            SampleAtTime(0);
            return true;
        }

        public override void _Process(double delta)
        {
            if (!_hasContent || !Visible) return;
            _elapsed += delta;
            SampleAtTime(_elapsed);
        }

        private void SampleAtTime(double tSec)
        {
            // Without a live stage, nothing can be drawn.
            if (_layeredStage == null || !GodotObject.IsInstanceValid(_layeredStage))
                return;
            _layeredStage.StageWidth = Size.X;
            _layeredStage.StageHeight = Size.Y;
            // The anchor sits at the horizontal center and 72% of the height; a 200×300 control
            // gives (100, 216).
            float cx = Mathf.Round(Size.X * 0.5f);
            float cy = Mathf.Round(Size.Y * 0.72f);
            float jitterX = 0, jitterY = 0;
            var jitter = _preview?.JitterProgram;
            if (jitter != null)
            {
                // Time is converted to 60-per-second ticks and divided by IntervalTicks, so the
                // offset changes once per interval. For example, 1.0 s with interval 15 gives seed
                // 4. The range is MinPx..MaxPx inclusive and at least 1, X takes h % range, and Y
                // takes the next range-sized digit. Only the actor sprite receives this jitter.
                long seed = (long)(tSec * 60) / Math.Max(1, jitter.IntervalTicks);
                int range = Math.Max(1, jitter.MaxPx - jitter.MinPx + 1);
                uint h = unchecked((uint)seed * 0x127409Fu ^ 0x9e3779b9u);
                h ^= h >> 13;
                h *= 0x5bd1e995u;
                h ^= h >> 15;
                jitterX = jitter.MinPx + (int)(h % (uint)range);
                jitterY = jitter.MinPx + (int)((h / (uint)range) % (uint)range);
            }

            float alpha = 1f;
            var alphaProgram = _preview?.AlphaProgram;
            if (alphaProgram != null)
            {
                // One cycle fades from 1 to TargetAlpha, holds for 1.2 s, then fades back, and
                // each fade lasts at least 0.15 s. With FadeTicks 30 the fade is 0.5 s and the
                // cycle is 2.2 s; at t = 1.9 the phase is past 1.7, giving a lerp back toward 1 at
                // weight 0.4. Only the actor uses this alpha.
                double fadeSec = Math.Max(0.15, alphaProgram.FadeTicks / 60.0);
                double holdSec = 1.2;
                double phase = tSec % (fadeSec * 2 + holdSec);
                if (phase < fadeSec)
                    alpha = Mathf.Lerp(1f, alphaProgram.TargetAlpha, (float)(phase / fadeSec));
                else if (phase < fadeSec + holdSec)
                    alpha = alphaProgram.TargetAlpha;
                else
                    alpha = Mathf.Lerp(alphaProgram.TargetAlpha, 1f,
                        (float)((phase - fadeSec - holdSec) / fadeSec));
            }

            if (_paletteMaterial != null && _preview?.PaletteProgram != null)
            {
                var pal = _preview.PaletteProgram;
                // Elapsed ticks are divided by SourceFrameTicks, then wrapped by PeriodFrames;
                // both divisors are at least 1.
                long srcFrame = (long)(tSec * 60) / Math.Max(1, pal.SourceFrameTicks)
                    % Math.Max(1, pal.PeriodFrames);
                // The gold window is [ResetFrame, GoldFrame), and it wraps when ResetFrame is
                // larger. For example, Reset 8, Gold 2 and period 10 give frames 8, 9, 0 and 1.
                bool goldPhase = pal.ResetFrame <= pal.GoldFrame
                    ? srcFrame >= pal.ResetFrame && srcFrame < pal.GoldFrame
                    : srcFrame >= pal.ResetFrame || srcFrame < pal.GoldFrame;
                // During the gold window the shader gets (RgAdd, RgMultiplier); outside it, zero.
                _paletteMaterial.SetShaderParameter("official_light_gold", goldPhase
                    ? OfficialSkinPresets.Vec(pal.RgAdd, pal.RgMultiplier)
                    : Vector2.Zero);
            }

            if (_actorHandle >= 0 && _actorAnim is
                { IsValid: true, Textures.Length: > 0 } actor)
            {
                // Actor frames advance every 0.1 s whatever the clip data says; t = 0.35 with 4
                // textures gives frame 3.
                int frameIdx = (int)(tSec / 0.1) % actor.Textures.Length;
                var tex = PickFrameOrFallback(actor.Textures, frameIdx);
                if (tex != null)
                {
                    // The frame data index follows the texture actually chosen, so a fallback
                    // texture uses its own pivot. The pivot is negated to serve as the sprite
                    // offset.
                    int actualIdx = actor.Textures[frameIdx] != null
                        ? frameIdx
                        : Array.IndexOf(actor.Textures, tex);
                    WasReader.FrameData fd = actor.Frames[actualIdx];
                    _layeredStage.UpdateLayeredSpriteFrame(
                        _actorHandle, tex,
                        OfficialSkinPresets.Vec(-fd.X, -fd.Y),
                        OfficialSkinPresets.Vec(cx + jitterX, cy + jitterY),
                        alpha);
                }
            }

            // Without actor offsets of length two, the layers assume center (0, -12) and top -32.
            // A top offset is used only when it is negative.
            float actorCenterX = _actorClip?.CenterOffset is { Length: >= 2 } co
                ? co[0] : 0f;
            float actorCenterY = _actorClip?.CenterOffset is { Length: >= 2 } co2
                ? co2[1] : -12f;
            float actorTopY = _actorClip?.TopOffset is { Length: >= 2 } tp
                               && tp[1] < 0
                ? tp[1] : -32f;
            foreach (var (hi, layerDto, pic) in _layers)
            {
                if (hi < 0 || pic.Textures.Length == 0)
                    continue;
                // Layers step at least every 2 ticks, and Frames, when positive, caps the frame
                // count. For example, FrameTick 4, Frames 6, 10 textures and t = 1 s give 60 / 4 =
                // 15, and 15 % 6 = 3.
                int perFrameTicks = Math.Max(2, layerDto.FrameTick);
                int frameCap = Math.Min(pic.Textures.Length,
                    layerDto.Frames > 0
                        ? layerDto.Frames
                        : pic.Textures.Length);
                if (frameCap <= 0) continue;
                int idx = (int)((long)(tSec * 60) / perFrameTicks % frameCap);
                var tex = PickFrameOrFallback(pic.Textures, idx);
                if (tex == null) continue;
                int actualIdx = pic.Textures[idx] != null
                    ? idx
                    : Array.IndexOf(pic.Textures, tex);
                WasReader.FrameData fd = pic.Frames[actualIdx];
                // The layout is recomputed from the actor's offsets each sample so attached layers
                // follow the actor anchor; the layers get no jitter or alpha.
                var layout = StatusPreviewLayout.ResolveOfficialLayer(
                    layerDto.Attachment, layerDto.LayerBias,
                    actorCenterX, actorCenterY, actorTopY);
                _layeredStage.UpdateLayeredSpriteFrame(
                    hi, tex,
                    OfficialSkinPresets.Vec(-fd.X, -fd.Y),
                    OfficialSkinPresets.Vec(cx + layout.OffsetX, cy + layout.OffsetY));
            }

            if (_legacyHandle >= 0 && _legacyAnim is
                { IsValid: true, Textures.Length: > 0 } legacy)
            {
                // The legacy slice uses the same fixed 0.1 s frame step and fallback as the actor.
                int frameIdx = (int)(tSec / 0.1) % legacy.Textures.Length;
                var tex = PickFrameOrFallback(legacy.Textures, frameIdx);
                if (tex != null)
                {
                    int actualIdx = legacy.Textures[frameIdx] != null
                        ? frameIdx
                        : Array.IndexOf(legacy.Textures, tex);
                    WasReader.FrameData fd = legacy.Frames[actualIdx];
                    // The legacy position is re-resolved from the slice's Cp and Py on every
                    // sample, with Cp again defaulting to true.
                    var layout = StatusPreviewLayout.ResolveLegacyLayer(
                        _preview?.LegacySlice?.Cp ?? true, _preview?.LegacySlice?.Py);
                    _layeredStage.UpdateLayeredSpriteFrame(
                        _legacyHandle, tex,
                        OfficialSkinPresets.Vec(-fd.X, -fd.Y),
                        OfficialSkinPresets.Vec(cx + layout.OffsetX, cy + layout.OffsetY));
                }
            }
        }
    }
}
