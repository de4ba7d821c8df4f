/*
 * Runs the per-frame visuals of a scripted movie overlay and places its on-screen elements.
 * StepVirtualMouse moves the scripted cursor, cycles its frames and plays click effects.
 * ResetAllImmediate clears the mask, map-mask and curtain state and hides their nodes. The Apply
 * and Layout methods take a viewport size and place the tinted masks, the letterbox curtains, the
 * curtain chat, the skip button and the floating word entries. Chat and word placement read the
 * current curtain heights so text stays clear of the bars, and static helpers pick word fonts,
 * reflow rich text into vertical columns and blend packed 24-bit colours.
 */
using System;
using Godot;
using DORSAREN.UI.OfficialKit;

public partial class MovieScriptOverlayLayer : CanvasLayer
{
    /// <summary>
    /// Advances three things by deltaSec: a linear cursor glide from _virtualMouseMoveStart to
    /// _virtualMouseMoveTarget, the cursor's frame cycle, and the click effects. Click effects keep
    /// ticking even while the cursor is hidden, so effects already spawned still finish and get
    /// freed.
    /// </summary>
    private void StepVirtualMouse(double deltaSec)
    {
        if (_virtualMouseVisible)
        {
            if (_virtualMouseMoving)
            {
                _virtualMouseMoveElapsedSec += deltaSec;
                // Progress is elapsed time over duration, clamped to 0..1. A duration near zero
                // jumps straight to 1, so the move finishes this frame. Example: 0.15 s elapsed of
                // a 0.3 s move gives t = 0.5, halfway along.
                double t = _virtualMouseMoveDurationSec > 0.0001
                    ? Math.Clamp(_virtualMouseMoveElapsedSec / _virtualMouseMoveDurationSec, 0.0, 1.0)
                    : 1.0;
                _virtualMousePos = _virtualMouseMoveStart.Lerp(_virtualMouseMoveTarget, (float)t);
                if (t >= 1.0)
                {
                    // Snaps exactly onto the target so Lerp rounding can't leave the cursor a
                    // fraction short, then ends the move.
                    _virtualMousePos = _virtualMouseMoveTarget;
                    _virtualMouseMoving = false;
                }
                ApplyVirtualMousePosition();
            }
            // The frame cycle runs only with at least two cached frames; with one frame the
            // texture is left as it is.
            if (_virtualMouseImage != null
                && GodotObject.IsInstanceValid(_virtualMouseImage)
                && _cachedCursorFrames != null && _cachedCursorFrames.Length > 1)
            {
                _virtualMouseAnimSec += deltaSec;
                // Counts whole frame periods elapsed and wraps by the frame count. Example: if
                // VirtualCursorFrameSec were 0.1 with 4 frames, 0.53 s gives 5 % 4 = frame 1.
                int curFrame = (int)(_virtualMouseAnimSec / VirtualCursorFrameSec) % _cachedCursorFrames.Length;
                _virtualMouseImage.Texture = _cachedCursorFrames[curFrame];
            }
        }

        // Walks the list backwards so RemoveAt does not shift entries that are still to be
        // visited.
        for (int i = _virtualMouseClickFx.Count - 1; i >= 0; i--)
        {
            VirtualMouseClickFx fx = _virtualMouseClickFx[i];
            // Drops entries whose node is gone or that have no frames, without touching them
            // further.
            if (fx.Node == null || !GodotObject.IsInstanceValid(fx.Node) || fx.Frames.Length == 0)
            {
                _virtualMouseClickFx.RemoveAt(i);
                continue;
            }
            fx.ElapsedSec += deltaSec;
            // Click effects play once: the frame index is not wrapped. Once it passes the last
            // frame, the node is detached from its parent, queued for freeing and removed from the
            // list.
            int frame = (int)(fx.ElapsedSec / VirtualClickFrameSec);
            if (frame >= fx.Frames.Length)
            {
                Node? parent = fx.Node.GetParent();
                parent?.RemoveChild(fx.Node);
                fx.Node.QueueFree();
                _virtualMouseClickFx.RemoveAt(i);
                continue;
            }
            // Reapplies the frame only when the index changes, so the texture is not set again on
            // every tick.
            if (frame != fx.CurrentFrame)
            {
                fx.CurrentFrame = frame;
                ApplyVirtualClickFxFrame(fx, frame);
            }
        }
    }

    /// <summary>
    /// Puts the overlay back to idle at once. It stops the clip, hides the chat (clearing its
    /// slots), the map-name banner and the cursor, and restores the default curtain heights. It
    /// then zeroes every mask and curtain animation field, clears the words, and hides whichever of
    /// the mask, curtain and skip-button nodes still exist.
    /// </summary>
    public void ResetAllImmediate()
    {
        StopVideoClip();
        HideCurtainChat(clearSlots: true);
        HideMapNameBanner();
        HideVirtualMouse();
        // Scripts can change the curtain heights, so they go back to the default constants here;
        // the curtain progress of 0 set below keeps both bars collapsed.
        _upCurtainHeight = OfficialUpCurtainHeight;
        _downCurtainHeight = OfficialDownCurtainHeight;
        _maskActive = false;
        _maskCurrentAlpha = 0f;
        _maskStartAlpha = 0f;
        _maskTargetAlpha = 0f;
        _maskStartRgb = 0;
        _maskTargetRgb = 0;
        _maskCurrentRgb = 0;
        _maskTintRgb = 0;
        _mapMaskActive = false;
        _mapMaskCurrentAlpha = 0f;
        _mapMaskStartAlpha = 0f;
        _mapMaskTargetAlpha = 0f;
        _mapMaskStartRgb = 0;
        _mapMaskTargetRgb = 0;
        _mapMaskCurrentRgb = 0;
        _mapMaskTintRgb = 0;
        _curtainAnimating = false;
        _curtainCurrentProgress = 0f;
        _curtainStartProgress = 0f;
        _curtainTargetProgress = 0f;
        ClearActiveWordsImmediate();
        // Zeroing the fields does not change the node until the next ApplyMaskVisual, so the
        // node's alpha and visibility are set here directly.
        if (_maskRect != null && GodotObject.IsInstanceValid(_maskRect))
        {
            _maskRect.AlphaByte = 0;
            _maskRect.Visible = false;
        }
        if (_mapMaskRect != null && GodotObject.IsInstanceValid(_mapMaskRect))
        {
            _mapMaskRect.AlphaByte = 0;
            _mapMaskRect.Visible = false;
        }
        if (_curtainTop != null && GodotObject.IsInstanceValid(_curtainTop))
        {
            _curtainTop.Visible = false;
        }
        if (_curtainBottom != null && GodotObject.IsInstanceValid(_curtainBottom))
        {
            _curtainBottom.Visible = false;
        }
        if (_skipButton != null && GodotObject.IsInstanceValid(_skipButton))
        {
            _skipButton.Hide();
        }
    }

    /// <summary>
    /// Pushes the current full-screen mask state onto _maskRect. The alpha is rounded and clamped
    /// to a byte, the tint is the packed RGB, and the box covers the viewport (or vpOverride when
    /// given).
    /// </summary>
    private void ApplyMaskVisual(Vector2? vpOverride = null)
    {
        if (_maskRect == null || !GodotObject.IsInstanceValid(_maskRect))
            return;

        Vector2 vp = vpOverride ?? ResolveViewportSize();
        int alphaByte = Mathf.Clamp(Mathf.RoundToInt(_maskCurrentAlpha), 0, 255);
        int tintR = (_maskTintRgb >> 16) & 0xFF;
        int tintG = (_maskTintRgb >> 8) & 0xFF;
        int tintB = _maskTintRgb & 0xFF;
        // Brightness uses the 299/587/114 weights scaled by 1000, so the 128000 threshold is 128
        // on the 0..255 scale. Example: 0x808080 gives 128000 and counts as light, while 0x7F7F7F
        // gives 127000 and does not.
        int luma = tintR * 299 + tintG * 587 + tintB * 114;
        _maskUsingLightPreset = luma >= 128000;

        // A solid white base with zero patch margins leaves the tint alone to decide the colour
        // across the whole box.
        _maskRect.UseSolidWhiteBase = true;
        _maskRect.PatchMargins = Vector4I.Zero;
        _maskRect.StretchFlag = 3;
        _maskRect.TintRgb = _maskTintRgb;
        _maskRect.AlphaByte = alphaByte;
        // At alpha 0 the rect is hidden and RefreshVisual is skipped, although its box is still
        // updated.
        _maskRect.Visible = alphaByte > 0;

        OfficialSkinPresets.ApplyBox(_maskRect, 0f, 0f, vp.X, vp.Y);
        if (_maskRect.Visible)
            _maskRect.RefreshVisual();
    }

    /// <summary>
    /// Does the same for the map mask, without the brightness check. When the rect sits under a
    /// Node2D, the rect is laid out in that parent's space rather than the screen's.
    /// </summary>
    private void ApplyMapMaskVisual(Vector2? vpOverride = null)
    {
        if (_mapMaskRect == null || !GodotObject.IsInstanceValid(_mapMaskRect))
            return;

        Vector2 vp = vpOverride ?? ResolveViewportSize();
        int alphaByte = Mathf.Clamp(Mathf.RoundToInt(_mapMaskCurrentAlpha), 0, 255);

        _mapMaskRect.UseSolidWhiteBase = true;
        _mapMaskRect.PatchMargins = Vector4I.Zero;
        _mapMaskRect.StretchFlag = 3;
        _mapMaskRect.TintRgb = _mapMaskTintRgb;
        _mapMaskRect.AlphaByte = alphaByte;
        _mapMaskRect.Visible = alphaByte > 0;

        if (_customMapMaskParent != null
            && GodotObject.IsInstanceValid(_customMapMaskParent)
            && _customMapMaskParent is Node2D)
        {
            // In that space the box is made four times the viewport on each side, at least 4096
            // px, and centred on the follow camera, or on the viewport centre when there is no
            // camera. Example: a 1280×720 viewport gives a 5120×4096 box.
            float coverW = Mathf.Max(vp.X * 4f, 4096f);
            float coverH = Mathf.Max(vp.Y * 4f, 4096f);
            Vector2 center = FollowCamera.Instance != null ? FollowCamera.Instance.GlobalPosition : vp * 0.5f;
            OfficialSkinPresets.ApplyBox(_mapMaskRect, Mathf.Round(center.X - coverW * 0.5f), Mathf.Round(center.Y - coverH * 0.5f), coverW, coverH);
        }
        else
        {
            OfficialSkinPresets.ApplyBox(_mapMaskRect, 0f, 0f, vp.X, vp.Y);
        }

        if (_mapMaskRect.Visible)
            _mapMaskRect.RefreshVisual();
    }

    /// <summary>
    /// The shown bar height is the configured height scaled by the 0..1 animation progress and
    /// rounded to whole pixels. Example: 80 px at progress 0.5 gives 40.
    /// </summary>
    private float ResolveTopCurtainHeight(Vector2 vp)
    {
        return Mathf.Round(_upCurtainHeight * _curtainCurrentProgress);
    }

    private float ResolveBottomCurtainHeight(Vector2 vp)
    {
        return Mathf.Round(_downCurtainHeight * _curtainCurrentProgress);
    }

    private void ApplyCurtainVisual(Vector2 vp)
    {
        if (_curtainTop == null || _curtainBottom == null)
            return;

        float topH = ResolveTopCurtainHeight(vp);
        float bottomH = ResolveBottomCurtainHeight(vp);
        // A bar under 1 px counts as closed. When both bars are closed, both are hidden and no
        // boxes are applied.
        bool any = topH >= 1f || bottomH >= 1f;
        if (!any)
        {
            _curtainTop.Visible = false;
            _curtainBottom.Visible = false;
            return;
        }

        _curtainTop.Visible = topH >= 1f;
        _curtainBottom.Visible = bottomH >= 1f;
        if (_curtainTop.Visible)
        {
            // The top bar hangs from y 0, and the bottom bar sits flush with the viewport's bottom
            // edge.
            OfficialSkinPresets.ApplyBox(_curtainTop, 0f, 0f, vp.X, topH);
            _curtainTop.RefreshVisual();
        }

        if (_curtainBottom.Visible)
        {
            OfficialSkinPresets.ApplyBox(_curtainBottom, 0f, vp.Y - bottomH, vp.X, bottomH);
            _curtainBottom.RefreshVisual();
        }
    }

    private void LayoutCurtainChat(Vector2 vp)
    {
        // Lays out the chat only while it is active. The root fills the viewport, portraits and
        // nameplates stand on the top edge of the bottom curtain, and the body text sits inside
        // the bar below that edge.
        if (!_curtainChatActive || _curtainChatRoot == null || !GodotObject.IsInstanceValid(_curtainChatRoot))
        {
            return;
        }

        OfficialSkinPresets.ApplyBox(_curtainChatRoot, 0f, 0f, vp.X, vp.Y);
        // With the curtains hidden, the full configured bottom height is used, so the chat lands
        // where it would with the curtain fully open.
        float bottomCurtainH = IsCurtainVisible
            ? ResolveBottomCurtainHeight(vp)
            : _downCurtainHeight;
        float bottomCurtainTop = vp.Y - bottomCurtainH;
        SyncCurtainSlotVisuals();

        // The nameplate asset choice is made once and cached in the two flags. Both nameplate
        // backgrounds get their frames at that moment, and later calls reuse the result.
        if (!_curtainNameplateAssetResolved)
        {
            _curtainNameplateAssetResolved = true;
            _curtainNameplateHasCustomAsset = OfficialUiTextureLoader.HasClassicPackAsset(CurtainNameplateWdfKey)
                || OfficialKitAssets.GetTexture(CurtainNameplateAsset) != null;
            string nameplatePath = _curtainNameplateHasCustomAsset
                ? CurtainNameplateAsset
                : "res://client/assets/官服原始/dddb8fb5d1e5a33af3a4d359f98be09485649968b96afc2b13b3e1123feda877.tp@官服原始_20261027_dd:0x000014FD:3552"; // [官方原版校准参数][VERIFIED] 真实幕布对话铭牌资源
            for (int i = 0; i < 2; i++)
            {
                if (_curtainNameplateBgs[i] != null && GodotObject.IsInstanceValid(_curtainNameplateBgs[i]))
                {
                    _curtainNameplateBgs[i].FramePaths = OfficialSkinPresets.Frames(nameplatePath);
                }
            }
        }
        // The speaker in _curtainActiveSlotIndex is drawn white, and the other slot is dimmed with
        // this grey tint.
        Color dialogCurtainTint = OfficialKitAssets.Rgb(0x00B8B8B8, 255);
        for (int i = 0; i < 2; i++)
        {
            CurtainSlotState state = _curtainSlots[i];
            ClassicImage? portrait = GetCurtainSlotPortrait(i);
            // These defaults apply when the portrait has no texture. Slot 0 sits 20 px from the
            // left, and slot 1 is right-aligned 20 px from the edge but never left of x 20.
            // Example: an 800 px wide viewport puts slot 1 at 800 − 20 − 156 = 624.
            float portraitW = 156f;
            float portraitH = 172f;
            float portraitX = i == 0 ? 20f : Mathf.Max(20f, vp.X - 20f - portraitW);
            if (portrait != null && GodotObject.IsInstanceValid(portrait) && portrait.Visible && portrait.Texture != null)
            {
                Vector2 textureSize = portrait.Texture.GetSize();
                portraitW = textureSize.X > 0f ? textureSize.X : 156f;
                portraitH = textureSize.Y > 0f ? textureSize.Y : 172f;
                portraitX = i == 0 ? 20f : Mathf.Max(20f, vp.X - 20f - portraitW);
                // The portrait's bottom rests on the top edge of the bottom curtain, sized to the
                // texture's own pixels.
                float portraitY = Mathf.Round(bottomCurtainTop - portraitH);
                OfficialSkinPresets.ApplyBox(portrait, portraitX, portraitY, portraitW, portraitH);
            }

            OfficialNineSlice? nameplate = _curtainNameplateBgs[i];
            OfficialRichText? speakerLabel = _curtainSpeakerLabels[i];
            bool hasSpeaker = state != null && !string.IsNullOrWhiteSpace(state.Name);
            if (nameplate != null && GodotObject.IsInstanceValid(nameplate))
            {
                nameplate.Visible = hasSpeaker;
                if (hasSpeaker)
                {
                    string speakerName = state!.Name;
                    // The plate widens by 18 px per character plus 28 px of padding, kept between
                    // the native width and 280. Example: a 20-character name gives 388, which is
                    // capped to 280.
                    float plateW = Math.Clamp(
                        Mathf.Max(CurtainNameplateNativeWidth, speakerName.Length * 18f + 28f),
                        CurtainNameplateNativeWidth,
                        280f);
                    float plateH = CurtainNameplateNativeHeight;
                    // A visible portrait centres the plate over it; otherwise the plate is placed
                    // against its side margin. The clamp below then keeps it 20 px inside the
                    // viewport.
                    float plateCenterX = portrait != null && GodotObject.IsInstanceValid(portrait) && portrait.Visible
                        ? portraitX + portraitW * 0.5f
                        : i == 0
                            ? 20f + plateW * 0.5f
                            : vp.X - 20f - plateW * 0.5f;
                    float plateX = Math.Clamp(
                        Mathf.Round(plateCenterX - plateW * 0.5f),
                        20f,
                        Mathf.Max(20f, vp.X - 20f - plateW));
                    float plateY = Mathf.Round(bottomCurtainTop - plateH);
                    Vector4I nameplatePatch = _curtainNameplateHasCustomAsset
                        ? CurtainNameplatePatch
                        : OfficialSkinPresets.DialogTitlePlatePatch;
                    nameplate.PatchMargins = OfficialKitAssets.ClampPatchMargins(
                        nameplatePatch,
                        OfficialSkinPresets.Vec(plateW, plateH));
                    nameplate.AlphaByte = 255;
                    nameplate.Modulate = i == _curtainActiveSlotIndex ? ClassicColorRules.WHITE : dialogCurtainTint;
                    OfficialSkinPresets.ApplyBox(nameplate, plateX, plateY, plateW, plateH);
                    nameplate.RefreshVisual();
                    // The speaker label takes the same box and tint as its plate, so the name is
                    // drawn over the plate.
                    if (speakerLabel != null && GodotObject.IsInstanceValid(speakerLabel))
                    {
                        speakerLabel.ContentText = speakerName;
                        speakerLabel.Visible = true;
                        speakerLabel.Modulate = i == _curtainActiveSlotIndex ? ClassicColorRules.WHITE : dialogCurtainTint;
                        OfficialSkinPresets.ApplyBox(speakerLabel, plateX, plateY, plateW, plateH);
                    }
                }
                else if (speakerLabel != null && GodotObject.IsInstanceValid(speakerLabel))
                {
                    speakerLabel.Visible = false;
                }
            }
            else if (speakerLabel != null && GodotObject.IsInstanceValid(speakerLabel))
            {
                speakerLabel.Visible = false;
            }
        }

        // The body starts 20 px below the bottom curtain's top edge, is the width minus 40 (at
        // least 260), and reaches to 6 px above the screen bottom (at least 44). Example: an
        // 800×600 viewport with the curtain top at 480 gives a box at y 500, 760 wide and 94 high.
        float sampleBodyX = 20f;
        float sampleBodyY = Mathf.Round(bottomCurtainTop + 20f);
        float sampleBodyW = Mathf.Max(260f, vp.X - 40f);
        float sampleBodyH = Mathf.Max(44f, vp.Y - sampleBodyY - 6f);
        if (_curtainBodyText != null && GodotObject.IsInstanceValid(_curtainBodyText))
        {
            _curtainBodyText.SetFixedWidth(sampleBodyW);
            _curtainBodyText.SetHeight(sampleBodyH);
            OfficialSkinPresets.ApplyBox(_curtainBodyText, sampleBodyX, sampleBodyY, sampleBodyW, sampleBodyH);
        }
    }

    private void LayoutSkipButton(Vector2 vp)
    {
        float skipButtonY = 16f;
        // Pins the button 16 px from the top and 24 px from the right edge, but never left of x 24
        // on narrow viewports.
        float skipButtonX = Mathf.Max(24f, vp.X - SkipButtonWidth - 24f);
        if (_skipButton != null && GodotObject.IsInstanceValid(_skipButton))
        {
            OfficialSkinPresets.ApplyBox(_skipButton, skipButtonX, skipButtonY, SkipButtonWidth, 32f);
        }
    }

    private void LayoutAllWordEntries(Vector2 vp)
    {
        // The word background is scaled to the full viewport height, keeping its aspect, and
        // centred horizontally. Example: a 200×600 texture on a 1280×720 viewport becomes 240 wide
        // at x 520.
        if (_wordBckImage != null
            && GodotObject.IsInstanceValid(_wordBckImage)
            && _wordBckImage.Visible
            && _wordBckImage.Texture != null)
        {
            Vector2 textureSize = _wordBckImage.Texture.GetSize();
            if (textureSize.X > 0f && textureSize.Y > 0f)
            {
                float stripWidth = Mathf.Round(textureSize.X * (vp.Y / textureSize.Y));
                float stripX = Mathf.Round((vp.X - stripWidth) * 0.5f);
                OfficialSkinPresets.ApplyBox(_wordBckImage, stripX, 0f, stripWidth, vp.Y);
            }
        }

        if (_words.Count == 0)
            return;

        // With the curtains shown, each safe margin is the larger of the configured height and the
        // current animated height plus 6; otherwise it is 18 px.
        float topSafe = IsCurtainVisible
            ? Mathf.Max(_upCurtainHeight, ResolveTopCurtainHeight(vp) + 6f)
            : 18f;
        float bottomSafe = IsCurtainVisible
            ? Mathf.Max(_downCurtainHeight, ResolveBottomCurtainHeight(vp) + 6f)
            : 18f;
        // Keeps at least OfficialUpCurtainHeight of room below topSafe, even on viewports too
        // short for both margins.
        float bottomLimit = Mathf.Max(topSafe + OfficialUpCurtainHeight, vp.Y - bottomSafe);

        var autoCenterWords = new System.Collections.Generic.List<WordEntry>();
        var worldPositionedWords = new System.Collections.Generic.List<(WordEntry entry, Vector2 anchor, float width, float height)>();

        foreach (WordEntry entry in _words)
        {
            if (entry.Display == null || !GodotObject.IsInstanceValid(entry.Display))
                continue;

            RichTextDisplay display = entry.Display;
            // Uses the laid-out width when it is above 1. Otherwise the width is estimated from
            // content width plus 16, at least OfficialDownCurtainHeight and at most the viewport
            // width minus 48.
            float label_w = display.Size.X > 1f
                ? display.Size.X
                : Mathf.Min(vp.X - 48f, Mathf.Max(OfficialDownCurtainHeight, display.ContentWidth + 16f));
            float label_h = Mathf.Max(entry.FontSize + 8f, display.ContentHeight + 12f);

            // The order of these checks sets priority: align style first, then auto-centre, then
            // world coordinates (only for ScriptType 0), then script coordinates, and last plain
            // clamped screen coordinates.
            if (entry.HasAlignStyle)
            {
                display.Position = ComputeOfficialAdjustObjPosition(vp, OfficialSkinPresets.Vec(label_w, label_h), entry.AlignStyle, entry.TargetX, entry.TargetY);
                continue;
            }
            if (entry.AutoCenter)
            {
                autoCenterWords.Add(entry);
                continue;
            }
            if (entry.UseWorldCoords && entry.ScriptType == 0)
            {
                float anchorX;
                float anchorY;
                if (entry.IsPixelCoords)
                {
                    anchorX = entry.TargetX;
                    anchorY = entry.TargetY;
                }
                else
                {
                    // Non-pixel targets are tile units of 20 px. When the map height is known, Y
                    // is measured up from the map bottom and floored at 0. Example: TargetY 10
                    // with MapHeightPx 600 gives 400.
                    anchorX = entry.TargetX * 20f;
                    anchorY = entry.MapHeightPx > 0f
                        ? Mathf.Max(0f, entry.MapHeightPx - entry.TargetY * 20f)
                        : entry.TargetY * 20f;
                }
                worldPositionedWords.Add((entry, OfficialSkinPresets.Vec(anchorX, anchorY), label_w, label_h));
                continue;
            }

            if (entry.ScriptType != 0)
            {
                // Targets written for an 800×600 screen are shifted by half the size difference; X
                // is then centred on the label and Y raised by the font size minus 1. Example:
                // vp.X 1280, TargetX 400 and a 200 px label give 400 + 240 − 100 = 540.
                float targetX = entry.TargetX - (800f - vp.X) * 0.5f - label_w * 0.5f;
                float targetY = entry.TargetY - (600f - vp.Y) * 0.5f - Mathf.Max(0f, entry.FontSize - 1);
                float clampedX = Math.Clamp(targetX, 24f, Mathf.Max(24f, vp.X - label_w - 24f));
                float clampedY = Math.Clamp(targetY, topSafe, Mathf.Max(topSafe, bottomLimit - label_h));
                display.Position = OfficialSkinPresets.Vec(Mathf.Round(clampedX), Mathf.Round(clampedY));
                continue;
            }

            float simpleX = Math.Clamp(entry.TargetX, 24f, Mathf.Max(24f, vp.X - label_w - 24f));
            float simpleY = Math.Clamp(entry.TargetY, topSafe, Mathf.Max(topSafe, bottomLimit - label_h));
            display.Position = OfficialSkinPresets.Vec(Mathf.Round(simpleX), Mathf.Round(simpleY));
        }

        if (autoCenterWords.Count > 0)
        {
            // The last auto-centre entry is centred vertically in the safe band. Earlier entries
            // stack upwards from it, each 10 px above the previous one, and each is clamped into
            // the band.
            WordEntry last = autoCenterWords[autoCenterWords.Count - 1];
            float blockH = Mathf.Max(36f, last.Display.ContentHeight + 12f);
            float curY = Mathf.Round((vp.Y - blockH) * 0.5f);
            curY = Math.Clamp(curY, topSafe, Mathf.Max(topSafe, bottomLimit - blockH));
            for (int i = autoCenterWords.Count - 1; i >= 0; i--)
            {
                WordEntry e = autoCenterWords[i];
                RichTextDisplay rt = e.Display;
                float w = rt.Size.X > 1f ? rt.Size.X : Mathf.Max(OfficialDownCurtainHeight, rt.ContentWidth + 16f);
                float h = Mathf.Max(36f, rt.ContentHeight + 12f);
                float x = Mathf.Round((vp.X - w) * 0.5f);
                float y = i == autoCenterWords.Count - 1 ? curY : Math.Clamp(curY - h - 10f, topSafe, Mathf.Max(topSafe, bottomLimit - h));
                rt.Position = OfficialSkinPresets.Vec(x, Mathf.Round(y));
                curY = y;
            }
        }

        if (worldPositionedWords.Count > 0)
        {
            // The average anchor serves as the group's centre. Fallback placement keeps each
            // word's offset from it around a point at the horizontal centre, 30% down the screen.
            Vector2 avgAnchor = Vector2.Zero;
            for (int i = 0; i < worldPositionedWords.Count; i++)
                avgAnchor += worldPositionedWords[i].anchor;
            avgAnchor /= worldPositionedWords.Count;

            bool hasCamera = FollowCamera.Instance != null;
            var placedRects = new System.Collections.Generic.List<(Rect2 rect, float targetX, bool isVertical)>(worldPositionedWords.Count);
            for (int i = 0; i < worldPositionedWords.Count; i++)
            {
                var item = worldPositionedWords[i];
                Vector2 screenPos;

                if (hasCamera)
                {
                    // The converted position is used only when it lies within half a viewport
                    // beyond any edge; anchors farther out fall back to the grouped placement.
                    Vector2 mainPos = SpeechBubble.SubViewportToMain(item.anchor);
                    if (mainPos.X >= -vp.X * 0.5f && mainPos.X <= vp.X * 1.5f
                        && mainPos.Y >= -vp.Y * 0.5f && mainPos.Y <= vp.Y * 1.5f)
                    {
                        screenPos = mainPos;
                    }
                    else
                    {
                        screenPos = OfficialSkinPresets.Vec(vp.X * 0.5f, Mathf.Round(vp.Y * 0.3f)) + (item.anchor - avgAnchor);
                    }
                }
                else
                {
                    screenPos = OfficialSkinPresets.Vec(vp.X * 0.5f, Mathf.Round(vp.Y * 0.3f)) + (item.anchor - avgAnchor);
                }

                // Vertical words are centred on the anchor's X, while horizontal words start at
                // it.
                float placedX = item.entry.IsVertical ? screenPos.X - item.width * 0.5f : screenPos.X;
                float placedY = screenPos.Y;
                float safeMinX = 24f;
                float safeMaxX = Mathf.Max(safeMinX, vp.X - item.width - 24f);
                float safeMaxY = Mathf.Max(topSafe, bottomLimit - item.height);
                placedX = Math.Clamp(placedX, safeMinX, safeMaxX);
                placedY = Math.Clamp(placedY, topSafe, safeMaxY);

                // Runs at most one pass per word already placed. Each pass moves the candidate
                // away from the first placed rect it touches (with the candidate grown by 2 px)
                // and stops on the first pass with no overlap.
                for (int iteration = 0; iteration < placedRects.Count; iteration++)
                {
                    bool intersected = false;
                    Rect2 candidateRect = new Rect2(placedX, placedY, item.width, item.height);
                    for (int j = 0; j < placedRects.Count; j++)
                    {
                        var (otherRect, otherTargetX, otherVertical) = placedRects[j];
                        if (!candidateRect.Grow(2f).Intersects(otherRect))
                            continue;

                        // If either word is vertical, the candidate moves sideways 10 px clear, to
                        // the side given by comparing TargetX, and tries the other side when that
                        // one leaves the safe range. Otherwise it stacks 6 px below the other
                        // rect, or above it when below would pass safeMaxY.
                        if (item.entry.IsVertical || otherVertical)
                        {
                            float sideX = item.entry.TargetX <= otherTargetX
                                ? otherRect.Position.X - item.width - 10f
                                : otherRect.Position.X + otherRect.Size.X + 10f;
                            if (sideX < safeMinX)
                                sideX = otherRect.Position.X + otherRect.Size.X + 10f;
                            else if (sideX > safeMaxX)
                                sideX = otherRect.Position.X - item.width - 10f;
                            placedX = Math.Clamp(sideX, safeMinX, safeMaxX);
                        }
                        else
                        {
                            float stackedY = otherRect.Position.Y + otherRect.Size.Y + 6f;
                            if (stackedY > safeMaxY)
                                stackedY = otherRect.Position.Y - item.height - 6f;
                            placedY = Math.Clamp(stackedY, topSafe, safeMaxY);
                        }

                        intersected = true;
                        break;
                    }
                    if (!intersected)
                        break;
                }

                float finalX = Mathf.Round(placedX);
                float finalY = Mathf.Round(placedY);
                item.entry.Display.Position = OfficialSkinPresets.Vec(finalX, finalY);
                // Records the final rounded rect so later words steer around this one.
                placedRects.Add((new Rect2(finalX, finalY, item.width, item.height), item.entry.TargetX, item.entry.IsVertical));
            }
        }
    }

    /// <summary>
    /// 字体编号 1..5 映射到对应字体文件，其余回退到 client0_hkyt_w5。
    /// </summary>
    public static string ResolveOfficialWordFontPath(int fontId)
    {
        return fontId switch
        {
            1 => "res://client/assets/fonts/official_main_hyb1gjm.ttf",
            2 => "res://client/assets/fonts/official_main_cdmxk.ttf",
            3 => "res://client/assets/fonts/official_main_hkyt.ttf",
            4 => "res://client/assets/fonts/official_main_hyj4gjm.ttf",
            5 => "res://client/assets/fonts/official_main_hyh1gjm.ttf",
            _ => "res://client/assets/fonts/official_client0_hkyt_w5.ttf",
        };
    }

    /// <summary>
    /// Loads the mapped font; if that gives null, it loads the default font instead. The returned
    /// path is the one actually tried last, and the font can still be null.
    /// </summary>
    private static (FontFile? font, string path) ResolveOfficialWordFont(int fontId)
    {
        string path = ResolveOfficialWordFontPath(fontId);
        FontFile? file = OfficialKitAssets.GetFont(path);
        if (file != null)
            return (file, path);
        string fallback = "res://client/assets/fonts/official_client0_hkyt_w5.ttf";
        return (OfficialKitAssets.GetFont(fallback), fallback);
    }

    /// <summary>
    /// 把富文本拆分成列：换行与 #r 另起一列，超过每列字数时换列，颜色/单字母标签附着到其后的可视字符。
    /// 单列时每个字单独一行；多列时逐行输出，列从右到左排列，列间与空位以 U+3000 填充。
    /// </summary>
    private static string FormatVerticalRichText(string formattedText, int maxCharsPerCol, out int columnCount)
    {
        // Empty or null input returns an empty string with a column count of 1.
        columnCount = 1;
        if (string.IsNullOrEmpty(formattedText))
            return string.Empty;

        var columns = new System.Collections.Generic.List<System.Collections.Generic.List<(string color, string visible)>>
        {
            new System.Collections.Generic.List<(string, string)>(),
        };

        string currentColor = string.Empty;
        for (int i = 0; i < formattedText.Length; i++)
        {
            char c = formattedText[i];
            if (c == '\r')
                continue;
            if (c == '\n')
            {
                // A newline starts a new column only when the current one has content, so repeated
                // breaks never make empty columns.
                if (columns[columns.Count - 1].Count > 0)
                    columns.Add(new System.Collections.Generic.List<(string, string)>());
                continue;
            }
            if (c == '#' && i + 1 < formattedText.Length)
            {
                char next = formattedText[i + 1];
                if (next == '#')
                {
                    // "##" is kept as one two-character cell so the pair never splits across rows;
                    // it counts toward the column length like a visible character.
                    if (maxCharsPerCol > 0 && columns[columns.Count - 1].Count >= maxCharsPerCol)
                        columns.Add(new System.Collections.Generic.List<(string, string)>());
                    columns[columns.Count - 1].Add((currentColor, "##"));
                    i++;
                    continue;
                }
                if (next == 'r')
                {
                    if (columns[columns.Count - 1].Count > 0)
                        columns.Add(new System.Collections.Generic.List<(string, string)>());
                    i++;
                    continue;
                }
                // "#c" or "#C" followed by six hex digits is taken as an 8-character colour tag.
                // Failing that, any letter after '#' is a 2-character tag. Either kind sets the
                // colour for the cells that follow and takes no cell itself.
                if (next == 'c' || next == 'C')
                {
                    if (i + 7 < formattedText.Length && IsHexRun(formattedText, i + 2, 6))
                    {
                        currentColor = formattedText.Substring(i, 8);
                        i += 7;
                        continue;
                    }
                }
                if (char.IsLetter(next))
                {
                    currentColor = formattedText.Substring(i, 2);
                    i++;
                    continue;
                }
            }

            string visible;
            // A surrogate pair forms one cell, so a character outside the BMP is never split.
            if (char.IsHighSurrogate(c) && i + 1 < formattedText.Length && char.IsLowSurrogate(formattedText[i + 1]))
            {
                visible = formattedText.Substring(i, 2);
                i++;
            }
            else
            {
                visible = c.ToString();
            }

            // A full column starts a new one before this cell is added. Example: "ABCDE" with 2
            // per column gives the columns AB, CD and E.
            if (maxCharsPerCol > 0 && columns[columns.Count - 1].Count >= maxCharsPerCol)
                columns.Add(new System.Collections.Generic.List<(string, string)>());

            columns[columns.Count - 1].Add((currentColor, visible));
        }

        // Drops a trailing empty column, such as the one left by a final newline.
        if (columns.Count > 1 && columns[columns.Count - 1].Count == 0)
            columns.RemoveAt(columns.Count - 1);

        columnCount = Math.Max(1, columns.Count);
        var sb = new System.Text.StringBuilder(formattedText.Length * 2);
        // 单列：每个字单独一行。
        if (columns.Count == 1)
        {
            var onlyColumn = columns[0];
            string renderedColor = string.Empty;
            for (int i = 0; i < onlyColumn.Count; i++)
            {
                if (i > 0)
                    sb.Append('\n');
                var (cellColor, cellVisible) = onlyColumn[i];
                // A tag is written only when the colour changes to a non-empty one, so a single
                // column never emits "#D".
                if (!string.Equals(cellColor, renderedColor, System.StringComparison.Ordinal) && !string.IsNullOrEmpty(cellColor))
                {
                    sb.Append(cellColor);
                    renderedColor = cellColor;
                }
                sb.Append(cellVisible);
            }
            return sb.ToString();
        }

        // 多列：逐行输出，列从右到左，列间与空位补 U+3000。
        int maxRows = 0;
        foreach (var col in columns)
            if (col.Count > maxRows) maxRows = col.Count;

        string renderedInRtl = string.Empty;
        for (int row = 0; row < maxRows; row++)
        {
            if (row > 0)
                sb.Append('\n');
            for (int colIndex = columns.Count - 1; colIndex >= 0; colIndex--)
            {
                if (colIndex < columns.Count - 1)
                    sb.Append('　');
                var col = columns[colIndex];
                if (row < col.Count)
                {
                    var (cellColor, cellVisible) = col[row];
                    // Rows mix columns, so an uncoloured cell after a coloured one goes back to the
                    // default colour with "#D".
                    if (!string.Equals(cellColor, renderedInRtl, System.StringComparison.Ordinal))
                    {
                        sb.Append(string.IsNullOrEmpty(cellColor) ? "#D" : cellColor);
                        renderedInRtl = cellColor;
                    }
                    sb.Append(cellVisible);
                }
                else
                {
                    sb.Append('　');
                }
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns true when count hex digits start at start. It returns false when the run would pass
    /// the end of the string or hits any other character.
    /// </summary>
    private static bool IsHexRun(string s, int start, int count)
    {
        if (start + count > s.Length)
            return false;
        for (int i = 0; i < count; i++)
        {
            char ch = s[start + i];
            bool hex = (ch >= '0' && ch <= '9')
                || (ch >= 'a' && ch <= 'f')
                || (ch >= 'A' && ch <= 'F');
            if (!hex)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Blends each channel of two 0xRRGGBB values, with t clamped to 0..1. Example: 0x000000 to
    /// 0xFF0000 at 0.25 gives R = 64, so 0x400000.
    /// </summary>
    private static int LerpRgb24(int fromRgb, int toRgb, float t)
    {
        float clamped = Mathf.Clamp(t, 0f, 1f);
        int fromR = (fromRgb >> 16) & 0xFF;
        int fromG = (fromRgb >> 8) & 0xFF;
        int fromB = fromRgb & 0xFF;
        int toR = (toRgb >> 16) & 0xFF;
        int toG = (toRgb >> 8) & 0xFF;
        int toB = toRgb & 0xFF;

        int r = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(fromR, toR, clamped)), 0, 255);
        int g = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(fromG, toG, clamped)), 0, 255);
        int b = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(fromB, toB, clamped)), 0, 255);
        return (r << 16) | (g << 8) | b;
    }
}
