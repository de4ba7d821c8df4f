/*
 * Runs the frame-by-frame timeline of a movie-script overlay: text bubbles that reveal character
 * by character, a scripted virtual mouse cursor with click effects, and a map-name banner. Step is
 * the per-frame driver. It stretches every full-screen host to the viewport, advances the mask,
 * map-mask and curtain tweens, and then steps the banner, the virtual mouse and each word entry
 * through reveal, hold and fade-out. ShowWordOfficialCore builds a bubble and a WordEntry whose
 * timing fields Step later consumes; script frame counts are converted at 30 frames per second.
 * Cursor and click frames are loaded once into static caches, and every node is checked with
 * IsInstanceValid before use.
 */
using System;
using System.Collections.Generic;
using DORSAREN.UI.OfficialKit;
using Godot;
using static DORSAREN.UI.OfficialKit.OfficialSkinPresets;




public partial class MovieScriptOverlayLayer : CanvasLayer
{
    /// <summary>
    /// Tries the frames of direction 0 in order and returns a texture for the first one that
    /// decodes to an image. Returns null for empty input, an invalid header, zero directions or
    /// frames, no decodable frame, or any exception thrown while parsing.
    /// </summary>
    private static ImageTexture DecodeFirstWasFrameTexture(byte[] raw)
    {
        if (raw == null || raw.Length == 0)
        {
            return null;
        }

        try
        {
            var was = WasReader.FromBytes(raw);
            if (!was.IsValid || was.DirectionNum <= 0 || was.FrameNum <= 0)
            {
                return null;
            }

            for (var i = 0; i < was.FrameNum; i++)
            {
                var frame = was.GetFrame(0, i);
                if (frame.HasValue && frame.Value.Img != null)
                {
                    return ImageTexture.CreateFromImage(frame.Value.Img);
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Decodes every frame of direction 0 of a pack entry into two parallel arrays: textures and
    /// draw offsets. A frame that fails to decode is left out of both arrays, so index i always
    /// refers to the same frame in each. Every failure path returns two empty arrays rather than
    /// null.
    /// </summary>
    private static (ImageTexture[] Frames, Vector2[] Offsets) DecodeWasSequenceFromPack(string packName, string wdfKey)
    {
        var raw = ResourcePackRegistry.Get(packName, wdfKey);
        if (raw == null || raw.Length == 0)
        {
            return (Array.Empty<ImageTexture>(), Array.Empty<Vector2>());
        }

        try
        {
            var was = WasReader.FromBytes(raw);
            if (!was.IsValid || was.DirectionNum <= 0 || was.FrameNum <= 0)
            {
                return (Array.Empty<ImageTexture>(), Array.Empty<Vector2>());
            }

            var textures = new List<ImageTexture>(was.FrameNum);
            var offsets = new List<Vector2>(was.FrameNum);
            for (var i = 0; i < was.FrameNum; i++)
            {
                var frame = was.GetFrame(0, i);
                if (!frame.HasValue || frame.Value.Img == null)
                {
                    continue;
                }

                var tex = ImageTexture.CreateFromImage(frame.Value.Img);
                if (tex == null)
                {
                    continue;
                }

                textures.Add(tex);
                // The frame's X and Y are negated so the offset can be added to an anchor point.
                // For example, X=16 and Y=20 give (-16,-20), so an anchor at (100,100) places the
                // frame's top-left corner at (84,80).
                offsets.Add(Vec(-frame.Value.X, -frame.Value.Y));
            }

            return textures.Count > 0
                ? (textures.ToArray(), offsets.ToArray())
                : (Array.Empty<ImageTexture>(), Array.Empty<Vector2>());
        }
        catch
        {
            return (Array.Empty<ImageTexture>(), Array.Empty<Vector2>());
        }
    }

    /// <summary>
    /// Returns early only when both the text and the background are blank, so a spec with only a
    /// background still produces an entry with an empty bubble of height 1. It then sizes the
    /// bubble, derives the reveal and hold timing, appends the entry, and re-lays out all entries
    /// together with the new one.
    /// </summary>
    private void ShowWordOfficialCore(OfficialWordSpec spec, float fadeInSec, float fadeOutSec)
    {
        EnsureNodes();
        if (string.IsNullOrWhiteSpace(spec.FormattedText) && string.IsNullOrWhiteSpace(spec.Bck))
        {
            return;
        }

        var vp = ResolveViewportSize();
        var effectiveFontId = spec.FontId;
        // A font size of zero or less falls back to 14.
        var effectiveFontSize = spec.FontSize > 0 ? spec.FontSize : 14;
        var effectiveMaxLinePx = spec.MaxLineLenPx;

        if (spec.AutoAdjust)
        {
            // Auto-adjust overrides the font id and replaces both the line-length limit and the
            // font size with the measured values.
            effectiveFontId = 5;
            (effectiveMaxLinePx, effectiveFontSize) = MeasureOfficialAutoAdjust(spec.FormattedText, spec.IsVertical);
        }

        var verticalColumnCount = 1;
        var displayText = spec.FormattedText ?? string.Empty;
        if (spec.IsVertical)
        {
            // The row limit is the number of character cells that fit in the viewport height minus
            // 220, with at least 200 px and at least 4 rows. Example: vp.Y=720 gives 500 px; font
            // 14 with LineSpace 2 gives a 20 px cell, so 25 rows. A MaxLineLenPx of 280 gives
            // 280/14=20 rows, and min(20,25)=20.
            var fixedHeight = MathF.Max(200f, vp.Y - 220f);
            var textCellHeight = MathF.Max(16f, effectiveFontSize + Math.Max(0, spec.LineSpace) + 4f);
            var autoRowsThatFit = Math.Max(4, (int)MathF.Floor(fixedHeight / textCellHeight));
            var verticalRowsLimit = effectiveMaxLinePx > 0.5f
                ? Math.Min(Math.Max(1, Mathf.RoundToInt(effectiveMaxLinePx / Math.Max(1, effectiveFontSize))), autoRowsThatFit)
                : autoRowsThatFit;
            // The column count returned here drives the box width calculated further down.
            displayText = FormatVerticalRichText(spec.FormattedText, verticalRowsLimit, out verticalColumnCount);
        }

        if (!string.IsNullOrWhiteSpace(spec.Bck))
        {
            // The background key is recorded even if no texture loads; the image is shown only
            // when a texture exists. Moving it to child index 0 draws it behind every bubble.
            var tex = TryLoadWordBckTexture(spec.Bck, spec.BckPath, out var bgKey);
            if (!string.IsNullOrEmpty(bgKey))
            {
                _activeWordBckKey = bgKey;
            }

            if (_wordBckImage != null && GodotObject.IsInstanceValid(_wordBckImage) && tex != null)
            {
                _wordBckImage.Texture = tex;
                _wordBckImage.Visible = true;
                _wordBckImage.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 1f);
                _wordHost.MoveChild(_wordBckImage, 0);
            }
        }

        var defaultColor = spec.DefaultColor;
        // Luminance uses the 0.299/0.587/0.114 weights. The outline and shadow are dropped only
        // when both the luminance and the brightest channel fall below OfficialMapNameFadeOutSec.
        var luminance = 0.299f * defaultColor.R + 0.587f * defaultColor.G + 0.114f * defaultColor.B;
        var maxChannel = MathF.Max(defaultColor.R, MathF.Max(defaultColor.G, defaultColor.B));
        var useOfficialShadow = !(luminance < OfficialMapNameFadeOutSec && maxChannel < OfficialMapNameFadeOutSec);

        (FontFile resolvedFont, var resolvedFontPath) = ResolveOfficialWordFont(effectiveFontId);

        var bubble = new RichTextDisplay
        {
            Name = $"MovieWord_{_words.Count + 1}",
        };
        bubble.SetInteractive(false);
        if (resolvedFont != null)
        {
            bubble.SetFont(resolvedFont);
        }

        bubble.SetFontSize(effectiveFontSize);
        if (spec.LineSpace > 0)
        {
            bubble.SetLineGap(spec.LineSpace);
        }

        bubble.SetDefaultColor(defaultColor);
        if (useOfficialShadow)
        {
            bubble.SetOutline(ClassicColorRules.BLACK, 2);
            bubble.SetShadow(ClassicColorRules.With(ClassicColorRules.BLACK, 0.72f), new Vector2I(1, 2));
        }
        else
        {
            bubble.SetOutline(ClassicColorRules.BLACK, 0);
            bubble.SetShadow(ClassicColorRules.BLACK, Vector2I.Zero);
        }

        float bubbleWidth;
        if (spec.IsVertical)
        {
            bubble.SetHorizontalCenter(true);
            // Each column is at least 44 px wide, or font+14 if that is larger. With several
            // columns the width is cols*(font+10)+(cols-1)*font, clamped between one column and
            // vp.X-48. Example: font 20 with 3 columns gives 3*30+2*20=130.
            var columnWidth = MathF.Max(effectiveFontSize + 14f, 44f);
            var verticalBoxWidth = verticalColumnCount <= 1
                ? columnWidth
                : Math.Clamp(verticalColumnCount * (effectiveFontSize + 10f) + (verticalColumnCount - 1) * effectiveFontSize, columnWidth, vp.X - 48f);
            bubble.SetFixedWidth(verticalBoxWidth);
            bubble.SetText(displayText);
            // The width is finalised after SetText so that the measured ContentWidth can widen the
            // box.
            bubbleWidth = verticalColumnCount <= 1
                ? MathF.Max(verticalBoxWidth, MathF.Min(effectiveFontSize + 24f, bubble.ContentWidth + 10f))
                : Math.Clamp(MathF.Max(verticalBoxWidth, bubble.ContentWidth + 14f), verticalBoxWidth, vp.X - 48f);
        }
        else
        {
            if (spec.AutoCenter)
            {
                bubble.SetHorizontalCenter(true);
            }
            else if (!spec.HasAlignStyle && spec.AlignStyle == 2)
            {
                bubble.SetHorizontalAlignment(HorizontalAlignment.Right);
            }
            else
            {
                bubble.SetHorizontalCenter(false);
            }

            // An explicit MaxLineLenPx is clamped to the range [2*font, vp.X-48]. Without one, the
            // wrap width is vp.X-96 with a floor of 320, so vp.X=1280 gives 1184.
            var naturalWrapWidth = MathF.Max(320f, vp.X - 96f);
            var wrapWidth = effectiveMaxLinePx > 1f
                ? Math.Clamp(effectiveMaxLinePx, effectiveFontSize * 2f, vp.X - 48f)
                : naturalWrapWidth;
            bubble.SetFixedWidth(wrapWidth);
            bubble.SetText(displayText);
            // Auto-centred text keeps the full wrap width so it centres across that width. Other
            // text shrinks to its content plus 16 px, but never below two font sizes.
            bubbleWidth = spec.AutoCenter
                ? wrapWidth
                : MathF.Min(wrapWidth, MathF.Max(effectiveFontSize * 2f, bubble.ContentWidth + 16f));
        }

        // Blank text, which means a background-only entry, gets a height of 1 px.
        var bubbleHeight = string.IsNullOrWhiteSpace(displayText)
            ? 1f
            : MathF.Max(effectiveFontSize + 8f, bubble.ContentHeight + 12f);
        bubble.SetHeight(bubbleHeight);
        bubble.Size = Vec(bubbleWidth, bubbleHeight);
        _wordHost.AddChild(bubble);

        var totalChars = bubble.RevealTotal;
        // PerFrames is script frames per character at 30 fps, so perSec is seconds per character.
        // Example: PerFrames 3 gives 0.1 s, so 50 characters take 5 s to reveal.
        var perSec = spec.PerFrames > 0
            ? spec.PerFrames / 30d
            : 0d;
        // A gradual reveal starts with 1 character visible. Passing -1 to SetRevealChars shows all
        // text at once.
        var revealCompleted = perSec <= 0.0001 || totalChars <= 0;
        var revealedChars = revealCompleted ? totalChars : 1;
        bubble.SetRevealChars(revealCompleted ? -1 : revealedChars);

        // A negative HideTimeFrames is an absolute deadline on the script clock. For example, -90
        // means hide at 3000 ms.
        var useScriptDeadline = spec.HideTimeFrames < 0;
        var hideAtScriptMs = useScriptDeadline
            ? -spec.HideTimeFrames * 1000d / 30d
            : 0d;
        double postRevealHoldSec;
        if (useScriptDeadline)
        {
            postRevealHoldSec = 0d;
        }
        else if (spec.HideTimeFrames > 0)
        {
            var configuredHideSec = spec.HideTimeFrames / 30d;
            if (spec.HideTimeAsEndStay)
            {
                postRevealHoldSec = configuredHideSec;
            }
            else
            {
                // The hold is extended to the next whole multiple of the hide period after the
                // reveal ends. Example: a 2 s period with a 5 s reveal gives floor(2.5)+1=3
                // periods, so 6-5=1 s of hold. A 4 s reveal gives 3 periods, so 6-4=2 s of hold.
                var hideBaseSec = revealCompleted
                    ? Math.Max(0f, fadeInSec)
                    : totalChars * perSec;
                var restarts = Math.Floor(hideBaseSec / Math.Max(0.001, configuredHideSec)) + 1d;
                postRevealHoldSec = Math.Max(0d, restarts * configuredHideSec - hideBaseSec);
            }
        }
        else
        {
            // Without a hide time, the bubble holds for FallbackDurationSec if that is above 0.05
            // s, and otherwise for 1 s.
            postRevealHoldSec = spec.FallbackDurationSec > 0.05 ? spec.FallbackDurationSec : 1d;
        }

        var entry = new WordEntry
        {
            Display = bubble,
            FadeInSec = MathF.Max(0f, fadeInSec),
            FadeOutSec = MathF.Max(0f, fadeOutSec),
            ElapsedSec = 0d,
            PerSec = perSec,
            TotalChars = totalChars,
            RevealedChars = revealedChars,
            RevealCompleted = revealCompleted,
            PostRevealHoldSec = postRevealHoldSec,
            PostRevealElapsedSec = 0d,
            UseScriptDeadline = useScriptDeadline,
            HideAtScriptMs = hideAtScriptMs,
            SpawnAtScriptMs = spec.SpawnAtScriptMs,
            FadeOutStarted = false,
            FadeOutElapsedSec = 0d,
            TargetX = spec.X,
            TargetY = spec.Y,
            AutoCenter = spec.AutoCenter,
            HasAlignStyle = spec.HasAlignStyle,
            AlignStyle = spec.AlignStyle,
            ScriptType = spec.ScriptType,
            FontSize = effectiveFontSize,
            IsVertical = spec.IsVertical,
            UseWorldCoords = spec.UseWorldCoords,
            MapHeightPx = spec.MapHeightPx,
            IsPixelCoords = spec.IsPixelCoords,
            FontId = effectiveFontId,
            FontPath = resolvedFontPath,
            VerticalColumnCount = verticalColumnCount,
        };
        // The bubble starts fully transparent when it has a fade-in, so Step's fade-in ramp is the
        // first thing that becomes visible.
        entry.Display.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, entry.FadeInSec > 0.001f ? 0f : 1f);
        _words.Add(entry);
        LayoutAllWordEntries(vp);
    }

    /// <summary>
    /// Resets any move in progress and the animation time. The image is sized to the first cached
    /// cursor frame, with a 32x32 fallback, and placed at whole pixels.
    /// </summary>
    public void ShowVirtualMouse(Vector2 screenPos)
    {
        EnsureNodes();
        EnsureVirtualCursorFramesLoaded();
        _virtualMouseVisible = true;
        _virtualMousePos = screenPos;
        _virtualMouseMoving = false;
        _virtualMouseAnimSec = 0d;
        if (_virtualMouseImage != null && GodotObject.IsInstanceValid(_virtualMouseImage))
        {
            if (_cachedCursorFrames != null && _cachedCursorFrames.Length > 0)
            {
                _virtualMouseImage.Texture = _cachedCursorFrames[0];
                var frameSize = _cachedCursorFrames[0].GetSize();
                ApplyBox(
                    _virtualMouseImage,
                    MathF.Round(_virtualMousePos.X),
                    MathF.Round(_virtualMousePos.Y),
                    frameSize.X > 0f ? frameSize.X : 32f,
                    frameSize.Y > 0f ? frameSize.Y : 32f);
            }
            else
            {
                ApplyBox(_virtualMouseImage, MathF.Round(_virtualMousePos.X), MathF.Round(_virtualMousePos.Y), 32f, 32f);
            }

            _virtualMouseImage.Visible = true;
        }
    }

    public void MoveVirtualMouse(Vector2 screenPos, float durationSec = 1f)
    {
        EnsureNodes();
        if (!_virtualMouseVisible)
        {
            // A hidden cursor is first shown at its last position, or at the viewport centre if
            // that position is still zero.
            ShowVirtualMouse(_virtualMousePos == Vector2.Zero ? ResolveViewportSize() * 0.5f : _virtualMousePos);
        }

        _virtualMouseMoveStart = _virtualMousePos;
        _virtualMouseMoveTarget = screenPos;
        _virtualMouseMoveElapsedSec = 0d;
        _virtualMouseMoveDurationSec = Math.Max(0f, durationSec);
        // A duration of 0.001 s or less moves the cursor at once. Otherwise the start, target and
        // duration fields are left for StepVirtualMouse to interpolate.
        _virtualMouseMoving = _virtualMouseMoveDurationSec > 0.001;
        if (!_virtualMouseMoving)
        {
            _virtualMousePos = screenPos;
            ApplyVirtualMousePosition();
        }
    }

    public void HideVirtualMouse()
    {
        _virtualMouseVisible = false;
        _virtualMouseMoving = false;
        if (_virtualMouseImage != null && GodotObject.IsInstanceValid(_virtualMouseImage))
        {
            _virtualMouseImage.Visible = false;
        }
        // Hiding the cursor also removes every pending click effect.
        ClearVirtualMouseClickFx();
    }

    public void ClickVirtualMouse()
    {
        EnsureNodes();
        EnsureVirtualClickFramesLoaded();

        // The counter increases even when no effect is spawned, so node names stay unique across
        // all calls.
        _virtualMouseClickCount++;
        if (_virtualMouseHost == null || !GodotObject.IsInstanceValid(_virtualMouseHost))
        {
            return;
        }

        if (_cachedClickFrames == null || _cachedClickFrames.Length == 0)
        {
            return;
        }

        var click = ClassicImage.Of(_cachedClickFrames[0]);
        click.Name = $"MovieVirtualMouseClick_{_virtualMouseClickCount}";
        click.ExpandMode = TextureRect.ExpandModeEnum.KeepSize;
        click.StretchMode = TextureRect.StretchModeEnum.Keep;
        click.MouseFilter = Control.MouseFilterEnum.Ignore;
        _virtualMouseHost.AddChild(click);

        // Each click gets its own node, anchored at the cursor position at the moment of the
        // click. The frame arrays are the shared static caches, not copies.
        var fx = new VirtualMouseClickFx
        {
            Node = click,
            Frames = _cachedClickFrames,
            Offsets = _cachedClickOffsets ?? Array.Empty<Vector2>(),
            AnchorScreenPos = _virtualMousePos,
            ElapsedSec = 0d,
            CurrentFrame = 0,
        };
        ApplyVirtualClickFxFrame(fx, 0);
        _virtualMouseClickFx.Add(fx);
    }

    private static void EnsureVirtualCursorFramesLoaded()
    {
        if (_cursorFramesLoaded)
        {
            return;
        }

        // The flag is set before loading, so a load that fails is never retried. The cache is
        // static and therefore shared by all instances. The offsets returned with the frames are
        // discarded.
        _cursorFramesLoaded = true;
        (_cachedCursorFrames, _) = OfficialUiTextureLoader.LoadClassicClipFramesWithOffsets(OfficialVirtualCursorKey);
    }

    private static void EnsureVirtualClickFramesLoaded()
    {
        if (_clickFramesLoaded)
        {
            return;
        }

        // A missing or undecodable pack entry leaves empty arrays, and ClickVirtualMouse then
        // returns without spawning anything.
        _clickFramesLoaded = true;
        var (frames, offsets) = DecodeWasSequenceFromPack("技能特效", OfficialVirtualClickFxKey);
        _cachedClickFrames = frames;
        _cachedClickOffsets = offsets;
    }

    private void ApplyVirtualMousePosition()
    {
        if (_virtualMouseImage == null || !GodotObject.IsInstanceValid(_virtualMouseImage))
        {
            return;
        }

        _virtualMouseImage.Position = Vec(MathF.Round(_virtualMousePos.X), MathF.Round(_virtualMousePos.Y));
    }

    private static void ApplyVirtualClickFxFrame(VirtualMouseClickFx fx, int frameIndex)
    {
        if (fx.Node == null || !GodotObject.IsInstanceValid(fx.Node) || fx.Frames.Length == 0)
        {
            return;
        }

        // An out-of-range frame index is clamped to the first or last frame. A frame with no
        // matching offset is drawn at offset zero, and a frame with a zero dimension falls back to
        // 32 px.
        var clampedIndex = Math.Clamp(frameIndex, 0, fx.Frames.Length - 1);
        var texture = fx.Frames[clampedIndex];
        fx.Node.Texture = texture;
        var frameSize = texture.GetSize();
        var offset = clampedIndex < fx.Offsets.Length ? fx.Offsets[clampedIndex] : Vector2.Zero;
        ApplyBox(
            fx.Node,
            MathF.Round(fx.AnchorScreenPos.X + offset.X),
            MathF.Round(fx.AnchorScreenPos.Y + offset.Y),
            frameSize.X > 0f ? frameSize.X : 32f,
            frameSize.Y > 0f ? frameSize.Y : 32f);
    }

    private void ClearVirtualMouseClickFx()
    {
        // Iterates in reverse. RemoveChild detaches each node immediately, while QueueFree only
        // frees it at the end of the frame.
        for (var i = _virtualMouseClickFx.Count - 1; i >= 0; i--)
        {
            var fx = _virtualMouseClickFx[i];
            if (fx.Node != null && GodotObject.IsInstanceValid(fx.Node))
            {
                fx.Node.GetParent()?.RemoveChild(fx.Node);
                fx.Node.QueueFree();
            }
        }

        _virtualMouseClickFx.Clear();
    }

    public void ShowMapNameBanner(string mapName, float autoHideSec = 3.0f)
    {
        EnsureNodes();
        // A null or blank name hides the banner instead of showing it.
        var name = (mapName ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(name))
        {
            HideMapNameBanner();
            return;
        }

        _mapNameActive = true;
        _mapNameText = name;
        _mapNameElapsedSec = 0d;
        // A hold of 0.05 s or less falls back to 3 s. The total time is the 0.35 s fade-in plus
        // the hold plus the fade-out, and StepMapNameBanner hides the banner once elapsed time
        // reaches it.
        _mapNameHoldSec = autoHideSec > 0.05f ? autoHideSec : 3.0d;
        _mapNameFadeInSec = 0.35f;
        _mapNameFadeOutSec = OfficialMapNameFadeOutSec;
        _mapNameTotalSec = _mapNameFadeInSec + _mapNameHoldSec + _mapNameFadeOutSec;
        _mapNameAlpha = 0f;
        _mapNamePhase = "fade_in";
        if (_mapNameLabel != null && GodotObject.IsInstanceValid(_mapNameLabel))
        {
            _mapNameLabel.ContentText = _mapNameText;
        }

        if (_mapNameRoot != null && GodotObject.IsInstanceValid(_mapNameRoot))
        {
            _mapNameRoot.Visible = true;
            _mapNameRoot.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, _mapNameAlpha);
        }

        LayoutMapNameBanner(ResolveViewportSize());
    }

    public void HideMapNameBanner()
    {
        _mapNameActive = false;
        _mapNameText = string.Empty;
        _mapNameElapsedSec = 0d;
        _mapNameTotalSec = 0d;
        _mapNameAlpha = 0f;
        _mapNamePhase = "hidden";

        if (_mapNameRoot != null && GodotObject.IsInstanceValid(_mapNameRoot))
        {
            _mapNameRoot.Visible = false;
            _mapNameRoot.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0f);
        }
    }

    private void LayoutMapNameBanner(Vector2 vp)
    {
        if (_mapNameRoot == null || !GodotObject.IsInstanceValid(_mapNameRoot))
        {
            return;
        }

        // Width is 26 px per character plus 88, clamped to 260..520. Example: 4 characters give
        // 192, raised to 260; 10 give 348; 20 give 608, capped at 520. The banner is centred
        // horizontally with its top at 20% of the viewport height.
        var bannerWidth = Math.Clamp(MathF.Max(260f, _mapNameText.Length * 26f + 88f), 260f, 520f);
        var bannerHeight = 48f;
        var x = MathF.Round((vp.X - bannerWidth) * 0.5f);
        var y = MathF.Round(vp.Y * 0.2f);
        ApplyBox(_mapNameRoot, x, y, bannerWidth, bannerHeight);
        if (_mapNameBg != null && GodotObject.IsInstanceValid(_mapNameBg))
        {
            // The nine-patch margins are clamped to the banner size so the margins cannot exceed
            // the box.
            _mapNameBg.PatchMargins = OfficialKitAssets.ClampPatchMargins(
                SectionHeaderBannerPatch,
                Vec(bannerWidth, bannerHeight));
            ApplyBox(_mapNameBg, 0f, 0f, bannerWidth, bannerHeight);
            _mapNameBg.RefreshVisual();
        }

        if (_mapNameLabel != null && GodotObject.IsInstanceValid(_mapNameLabel))
        {
            // The label is inset by 4 px at the top and the bottom.
            ApplyBox(_mapNameLabel, 0f, 4f, bannerWidth, bannerHeight - 8f);
        }
    }

    public void Step(double deltaSec)
    {
        // Passing NaN marks "no script clock", so entries with a deadline measure script time as
        // their spawn time plus their elapsed time.
        Step(deltaSec, double.NaN);
    }

    public void Step(double deltaSec, double scriptElapsedMs)
    {
        // A zero or negative delta does nothing at all, including no relayout.
        if (deltaSec <= 0)
        {
            return;
        }

        EnsureNodes();
        var vp = ResolveViewportSize();
        // Every host is resized on each step so the overlay follows changes to the viewport size.
        ApplyBox(_stageRoot, 0f, 0f, vp.X, vp.Y);
        ApplyBox(_screenFxHost, 0f, 0f, vp.X, vp.Y);
        ApplyBox(_videoHost, 0f, 0f, vp.X, vp.Y);
        if (_videoPlayer != null && GodotObject.IsInstanceValid(_videoPlayer))
        {
            ApplyBox(_videoPlayer, 0f, 0f, vp.X, vp.Y);
        }
        ApplyBox(_curtainChatRoot, 0f, 0f, vp.X, vp.Y);
        ApplyBox(_wordHost, 0f, 0f, vp.X, vp.Y);
        if (_virtualMouseHost != null && GodotObject.IsInstanceValid(_virtualMouseHost))
        {
            ApplyBox(_virtualMouseHost, 0f, 0f, vp.X, vp.Y);
        }

        if (_skipRoot != null && GodotObject.IsInstanceValid(_skipRoot))
        {
            ApplyBox(_skipRoot, 0f, 0f, vp.X, vp.Y);
        }
        LayoutSkipButton(vp);

        if (_maskActive)
        {
            _maskElapsed += deltaSec;
            // A duration of 0.0001 s or less jumps straight to the target. When t reaches 1, the
            // exact target values are applied and the tween stops, but ApplyMaskVisual still runs
            // on every step.
            var maskT = _maskDuration > 0.0001 ? Math.Clamp(_maskElapsed / _maskDuration, 0d, 1d) : 1d;
            var maskProgress = (float)maskT;
            _maskCurrentAlpha = Mathf.Lerp(_maskStartAlpha, _maskTargetAlpha, maskProgress);
            _maskCurrentRgb = LerpRgb24(_maskStartRgb, _maskTargetRgb, maskProgress);
            _maskTintRgb = _maskCurrentRgb;
            if (maskT >= 1d)
            {
                _maskCurrentAlpha = _maskTargetAlpha;
                _maskCurrentRgb = _maskTargetRgb;
                _maskTintRgb = _maskTargetRgb;
                _maskActive = false;
            }
        }
        ApplyMaskVisual(vp);

        if (_mapMaskActive)
        {
            _mapMaskElapsed += deltaSec;
            // Uses the same tween logic as the screen mask, with separate fields so the two masks
            // fade independently.
            var mapMaskT = _mapMaskDuration > 0.0001 ? Math.Clamp(_mapMaskElapsed / _mapMaskDuration, 0d, 1d) : 1d;
            var mapMaskProgress = (float)mapMaskT;
            _mapMaskCurrentAlpha = Mathf.Lerp(_mapMaskStartAlpha, _mapMaskTargetAlpha, mapMaskProgress);
            _mapMaskCurrentRgb = LerpRgb24(_mapMaskStartRgb, _mapMaskTargetRgb, mapMaskProgress);
            _mapMaskTintRgb = _mapMaskCurrentRgb;
            if (mapMaskT >= 1d)
            {
                _mapMaskCurrentAlpha = _mapMaskTargetAlpha;
                _mapMaskCurrentRgb = _mapMaskTargetRgb;
                _mapMaskTintRgb = _mapMaskTargetRgb;
                _mapMaskActive = false;
            }
        }
        ApplyMapMaskVisual(vp);

        if (_curtainAnimating)
        {
            _curtainElapsed += deltaSec;
            // The curtain progress interpolates linearly in the same way, and LayoutCurtainChat
            // re-lays out its chat only while that chat is active.
            var curtainT = _curtainDuration > 0.0001 ? Math.Clamp(_curtainElapsed / _curtainDuration, 0d, 1d) : 1d;
            _curtainCurrentProgress = Mathf.Lerp(_curtainStartProgress, _curtainTargetProgress, (float)curtainT);
            if (curtainT >= 1d)
            {
                _curtainCurrentProgress = _curtainTargetProgress;
                _curtainAnimating = false;
            }
        }
        ApplyCurtainVisual(vp);
        if (_curtainChatActive)
        {
            LayoutCurtainChat(vp);
        }

        StepMapNameBanner(deltaSec, vp);
        StepVirtualMouse(deltaSec);

        // Iterates in reverse so that RemoveAt does not skip the next entry. An entry whose node
        // was freed elsewhere is simply dropped.
        for (var i = _words.Count - 1; i >= 0; i--)
        {
            var entry = _words[i];
            if (entry.Display == null || !GodotObject.IsInstanceValid(entry.Display))
            {
                _words.RemoveAt(i);
                continue;
            }

            entry.ElapsedSec += deltaSec;
            var revealJustCompleted = 0d;
            if (!entry.RevealCompleted && entry.PerSec > 0.0001 && entry.TotalChars > 0)
            {
                var speedDurationSec = entry.TotalChars * entry.PerSec;
                // Characters shown are floor(elapsed/perSec)+1, clamped to the range 1..total.
                // Example: perSec 0.1 at 0.25 s shows 3 characters. Reaching the total switches to
                // -1, which means show everything.
                var nextRevealed = Math.Clamp((int)Math.Floor(entry.ElapsedSec / entry.PerSec) + 1, 1, entry.TotalChars);
                if (nextRevealed != entry.RevealedChars)
                {
                    entry.RevealedChars = nextRevealed;
                    entry.Display.SetRevealChars(nextRevealed >= entry.TotalChars ? -1 : nextRevealed);
                }

                if (entry.ElapsedSec >= speedDurationSec)
                {
                    entry.RevealCompleted = true;
                    entry.RevealedChars = entry.TotalChars;
                    entry.Display.SetRevealChars(-1);
                    // The overshoot past the reveal end is kept so that the hold counts from the
                    // exact moment the reveal finished, not from the start of this frame.
                    revealJustCompleted = Math.Max(0d, entry.ElapsedSec - speedDurationSec);
                }
            }

            var hideJustStarted = false;
            if (!entry.FadeOutStarted)
            {
                if (entry.UseScriptDeadline)
                {
                    // With a deadline, only the script clock decides when to hide, not the reveal
                    // state.
                    var scriptNowMs = double.IsNaN(scriptElapsedMs)
                        ? entry.SpawnAtScriptMs + entry.ElapsedSec * 1000d
                        : scriptElapsedMs;
                    if (scriptNowMs >= entry.HideAtScriptMs)
                    {
                        entry.FadeOutStarted = true;
                        entry.FadeOutElapsedSec = 0d;
                        hideJustStarted = true;
                    }
                }
                else if (entry.RevealCompleted)
                {
                    var advanceSec = revealJustCompleted > 0d ? revealJustCompleted : deltaSec;
                    // For an instant reveal with a fade-in, the hold is measured from the end of
                    // the fade-in, so the hold does not run while the bubble is still fading in.
                    if (entry.FadeInSec > 0.001f && entry.PerSec <= 0.0001)
                    {
                        var overFadeIn = entry.ElapsedSec - entry.FadeInSec;
                        entry.PostRevealElapsedSec = Math.Max(0d, overFadeIn);
                    }
                    else
                    {
                        entry.PostRevealElapsedSec += advanceSec;
                    }

                    if (entry.PostRevealElapsedSec >= entry.PostRevealHoldSec)
                    {
                        entry.FadeOutStarted = true;
                        // The time past the end of the hold carries into the fade-out, so a long
                        // frame does not delay the fade.
                        entry.FadeOutElapsedSec =
                            Math.Max(0d, entry.PostRevealElapsedSec - entry.PostRevealHoldSec);
                        hideJustStarted = true;
                    }
                }
            }

            if (entry.FadeOutStarted)
            {
                // On the frame where the fade-out starts, the delta is already included, so it is
                // not added a second time.
                if (!hideJustStarted)
                {
                    entry.FadeOutElapsedSec += deltaSec;
                }

                // A fade-out of 0.001 s or less removes the bubble the moment hiding starts.
                if (entry.FadeOutSec <= 0.001f || entry.FadeOutElapsedSec >= entry.FadeOutSec)
                {
                    entry.Display.GetParent()?.RemoveChild(entry.Display);
                    entry.Display.QueueFree();
                    _words.RemoveAt(i);
                    continue;
                }
            }

            float alpha;
            if (entry.FadeOutStarted)
            {
                // Alpha falls linearly from 1 to 0 over FadeOutSec, and the clamp below keeps it
                // within range.
                alpha = 1f - (float)(entry.FadeOutElapsedSec / entry.FadeOutSec);
            }
            else if (entry.FadeInSec > 0.001f && entry.ElapsedSec < entry.FadeInSec)
            {
                alpha = (float)(entry.ElapsedSec / entry.FadeInSec);
            }
            else
            {
                alpha = 1f;
            }

            var modulate = ClassicColorRules.With(ClassicColorRules.WHITE, Mathf.Clamp(alpha, 0f, 1f));
            entry.Display.Modulate = modulate;
        }

        // Layout runs only while entries remain. Once the last entry is gone, the shared word
        // background is hidden.
        if (_words.Count > 0)
        {
            LayoutAllWordEntries(vp);
        }
        else if (IsWordBckVisible)
        {
            HideSharedWordBck();
        }
    }

    private void StepMapNameBanner(double deltaSec, Vector2 vp)
    {
        if (!_mapNameActive)
        {
            return;
        }

        _mapNameElapsedSec += deltaSec;
        // Reaching the total time resets all banner state through HideMapNameBanner.
        if (_mapNameElapsedSec >= _mapNameTotalSec)
        {
            HideMapNameBanner();
            return;
        }

        var fadeEnd = _mapNameFadeInSec + _mapNameHoldSec;
        float alpha;
        // The phases run in order: fade-in, then hold, then fade-out. With a 3 s hold, the fade-in
        // ends at 0.35 s and the hold ends at 3.35 s; elapsed 0.2 s gives an alpha of about 0.57.
        // In fade-out, alpha is the remaining time divided by the fade-out duration.
        if (_mapNameElapsedSec < _mapNameFadeInSec && _mapNameFadeInSec > 0.0001d)
        {
            _mapNamePhase = "fade_in";
            alpha = Mathf.Clamp((float)(_mapNameElapsedSec / _mapNameFadeInSec), 0f, 1f);
        }
        else if (_mapNameElapsedSec < fadeEnd)
        {
            _mapNamePhase = "hold";
            alpha = 1f;
        }
        else
        {
            _mapNamePhase = "fade_out";
            var remaining = Math.Max(0d, _mapNameTotalSec - _mapNameElapsedSec);
            alpha = _mapNameFadeOutSec > 0.0001
                ? Mathf.Clamp((float)(remaining / _mapNameFadeOutSec), 0f, 1f)
                : 0f;
        }

        _mapNameAlpha = alpha;
        // The banner is re-laid out on every step so it stays centred if the viewport size
        // changes.
        LayoutMapNameBanner(vp);
        if (_mapNameRoot != null && GodotObject.IsInstanceValid(_mapNameRoot))
        {
            _mapNameRoot.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, alpha);
        }
    }
}
