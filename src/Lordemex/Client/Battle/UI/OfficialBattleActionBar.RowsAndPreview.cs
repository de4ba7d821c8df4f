/*
 * Lays out one avatar row slot of the battle action bar and draws the preview overlay that
 * forecasts where units will move on the bar. BindRowSlot positions a slot's parts for the current
 * bar mode (Top, Bottom or the side layout), then sets its glow, frame, face, slot number, school
 * pill and ratio or preview label. RefreshPreviewOverlays picks the preview entries worth showing,
 * grows the ghost pool to fit, and places a faded ghost avatar at each predicted position. It then
 * calls UpdatePreviewLinkGeometry to draw a pulsing line and arrow from the current position to
 * that ghost. Each slot and ghost keeps Last* fields, and textures and label content are rebuilt
 * only when those fields change.
 */
using System;
using System.Collections.Generic;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.Client.Battle.UI
{
    public partial class OfficialBattleActionBar
    {
        /// <summary>
        /// Binds one unit to a pooled row slot. visualPos is the slot's offset along the bar's main
        /// axis, which is x in the horizontal modes and y in the side layout. Most Last* fields act
        /// as caches, so a slot that is rebound to the same unit with unchanged sizes loads no
        /// textures and sets no label content again. The method also adds highlighted units to
        /// _activeHighlightUnits and may clear the hovered-command index.
        /// </summary>
        private void BindRowSlot(
            RowSlot slot,
            int idx,
            UnitEntry unit,
            float visualPos,
            float barW,
            float barH)
        {
            slot.BoundUnit = unit;
            bool isH = IsHorizontalMode;
            // Only a living current actor counts as current actor here. A dead unit whose turn it
            // is gets no lift, no side offset and no focus glow.
            bool isCA = unit.IsCurrentActor && unit.IsAlive;
            float frameDim = _currentFrameDim;
            float faceDim = _currentFaceDim;
            float hoverDim = _currentHoverDim;
            float pillWidth = _currentPillWidth;
            // Centers the face inside the frame. For example, with frameDim 40 and faceDim 32 the
            // face sits 4 pixels in from each edge.
            float faceOffset = (frameDim - faceDim) * 0.5f;

            float slotX, slotY;
            float focusGlowX, focusGlowY, focusGlowW, focusGlowH;
            int focusGlowMode;

            // In the horizontal modes the slot root slides along x by visualPos and spans the full
            // bar height. The avatar's y is resolved separately, so the current actor can sit at a
            // different height.
            if (_positionMode == BattleActionBarPosition.Top)
            {
                slotX = 0f;
                slotY = ResolveHorizontalAvatarY(isCA);
                OfficialSkinPresets.ApplyBox(slot.Root, visualPos, 0f, frameDim, barH);
                focusGlowW = 34f;
                focusGlowX = (frameDim - focusGlowW) * 0.5f;
                focusGlowY = 2f;
                // The Top glow runs from y=2 down to 6 pixels past the avatar's top edge. With
                // slotY=20 its height is 26. The value is floored at 1 so that a small slotY never
                // gives a zero or negative box.
                focusGlowH = Math.Max(1f, slotY + 8f - 2f);
                focusGlowMode = 1;
            }
            else if (_positionMode == BattleActionBarPosition.Bottom)
            {
                slotX = 0f;
                slotY = ResolveHorizontalAvatarY(isCA);
                OfficialSkinPresets.ApplyBox(slot.Root, visualPos, 0f, frameDim, barH);
                focusGlowW = 34f;
                focusGlowX = (frameDim - focusGlowW) * 0.5f;
                // The Bottom glow starts 6 pixels above the avatar's lower edge and stretches to
                // TopBarHeight. The floor of 1 guards the case where the avatar reaches past that
                // height.
                focusGlowY = slotY + frameDim - 6f;
                float availH = TopBarHeight;
                focusGlowH = Math.Max(1f, availH - focusGlowY);
                focusGlowMode = -1;
            }
            else
            {
                // In the side layout the slot root slides along y and spans the full bar width.
                // The current actor is pushed 10 pixels further out so that it stands apart from
                // the column.
                slotX = LeftAvatarX + (isCA ? 10f : 0f);
                slotY = 0f;
                OfficialSkinPresets.ApplyBox(slot.Root, 0f, visualPos, barW, frameDim);
                focusGlowW = LeftFocusGlowSideW;
                focusGlowH = 34f;
                focusGlowX = 0f;
                focusGlowY = (frameDim - focusGlowH) * 0.5f;
                focusGlowMode = 0;
            }

            OfficialSkinPresets.ApplyBox(slot.FocusBottomBar, focusGlowX, focusGlowY, focusGlowW, focusGlowH);
            var glowSha = unit.IsEnemy ? ShaGlowRed : ShaGlowBlue;
            var glowSpec = unit.IsEnemy ? _specGlowRed : _specGlowBlue;
            // The cache key includes the mode and the glow size, because BuildFocusGlowTexture
            // bakes both into the texture. An empty spec gives an empty key, and in that case the
            // glow is hidden anyway.
            var glowKey = string.IsNullOrEmpty(glowSpec) ? string.Empty : $"{_positionMode}|{glowSpec}|{(int)focusGlowW}x{(int)focusGlowH}";
            if (slot.LastGlowSpec != glowKey)
            {
                slot.LastGlowSpec = glowKey;
                // If no texture can be built from the spec, the texture loaded by its SHA is used
                // instead. The mode value (1 for Top, -1 for Bottom, 0 for the side layout) is
                // passed on so the builder can orient the glow.
                var glowT = OfficialBattleAssetResolver.BuildFocusGlowTexture(glowSpec, focusGlowMode, (int)focusGlowW, (int)focusGlowH) ?? OfficialUiTextureLoader.LoadBySha(glowSha);
                slot.FocusBottomBar.SetRuntimeTexture(glowT);
            }
            slot.FocusBottomBar.Visible = isCA && !string.IsNullOrEmpty(glowSpec);

            OfficialSkinPresets.ApplyBox(slot.ItemWrap, slotX, slotY, frameDim, frameDim);
            OfficialSkinPresets.ApplyBox(slot.HeadBg, 0f, 0f, frameDim, frameDim);
            OfficialSkinPresets.ApplyBox(slot.HeadFace, faceOffset, faceOffset, faceDim, faceDim);
            OfficialSkinPresets.ApplyBox(slot.DeadMask, 0f, 0f, frameDim, frameDim);
            OfficialSkinPresets.ApplyBox(slot.HitBox, 0f, 0f, frameDim, frameDim);
            // The hover and preview borders are larger than the frame and are centered on it. With
            // hoverDim 48 and frameDim 40 they start 4 pixels up and to the left of the frame.
            float selectOffset = (hoverDim - frameDim) * 0.5f;
            OfficialSkinPresets.ApplyBox(slot.HoverBorder, -selectOffset, -selectOffset, hoverDim, hoverDim);
            slot.HoverBorder.Visible = false;
            OfficialSkinPresets.ApplyBox(slot.PreviewBorder, -selectOffset, -selectOffset, hoverDim, hoverDim);

            string frameSpec = unit.IsEnemy ? _specEnemyLargeFrame : _specAllyLargeFrame;
            if (slot.LastFrameSpec != frameSpec)
            {
                slot.LastFrameSpec = frameSpec;
                slot.HeadBg.SetFrames(FramesOrEmpty(frameSpec));
            }

            var faceKey = $"{(int)faceDim}|{unit.ModelKey}|{unit.UnitName}";
            if (slot.LastAvatarKey != faceKey)
            {
                slot.LastAvatarKey = faceKey;
                var faceTex = OfficialBattleAssetResolver.LoadUnitFace32(unit.ModelKey, unit.UnitName, true);
                var maskedFaceTex = OfficialBattleAssetResolver.MakeCircularMaskTexture(faceTex, (int)faceDim, 32) ?? faceTex;
                slot.HeadFace.SetRuntimeTexture(maskedFaceTex);
            }

            slot.DeadMask.Visible = !unit.IsAlive;
            slot.MeBadge.Visible = false;

            // A slot number of 0 or less means there is no badge to show. In horizontal modes the
            // badge sits at the top-left corner, and in the side layout it sits at the top-right
            // corner, 2 pixels past the frame edge.
            int slotNum = ResolveDisplayFormationSlot(unit);
            if (slotNum > 0)
            {
                float slotNumBgX, slotNumBgY;
                if (isH)
                {
                    slotNumBgX = -2f;
                    slotNumBgY = -2f;
                }
                else
                {
                    slotNumBgX = frameDim - 16f + 2f;
                    slotNumBgY = -2f;
                }
                OfficialSkinPresets.ApplyBox(slot.SlotNumBg, slotNumBgX, slotNumBgY, 16f, 13f);
                OfficialSkinPresets.ApplyBox(slot.SlotNumLabel, slotNumBgX, slotNumBgY, 16f, 13f);
                int slotNumColor = unit.IsEnemy ? 0xFFD966 : 0xFFFFFF;
                slot.SlotNumLabel.DefaultColorRgb = slotNumColor;

                slot.SlotNumBg.Visible = true;
                slot.SlotNumLabel.Visible = true;
                string numText = slotNum.ToString();
                if (slot.LastSlotNumText != numText)
                {
                    slot.LastSlotNumText = numText;
                    slot.SlotNumLabel.SetContent(numText);
                }
            }
            else
            {
                slot.SlotNumBg.Visible = false;
                slot.SlotNumLabel.Visible = false;
                // The cached text is cleared so that when the badge appears again, its label
                // content is always set afresh.
                slot.LastSlotNumText = string.Empty;
            }

            // Pets never show a school pill. Other units show one only when the resolver returns a
            // non-empty short name.
            var schRaw = unit.IsPet ? string.Empty : OfficialBattleAssetResolver.ResolveSchoolShortName(unit.School);
            if (!string.IsNullOrEmpty(schRaw))
            {
                // Horizontal modes use a tall 14x34 pill centered on the frame's right edge, and
                // the text is laid out vertically. The side layout uses a pill pillWidth wide and
                // 14 high along the bottom edge, centered.
                var pillW = isH ? 14f : pillWidth;
                var pillH = isH ? 34f : 14f;
                var pillX = isH ? frameDim - 14f + 1f : (frameDim - pillWidth) * 0.5f;
                var pillY = isH ? (frameDim - 34f) * 0.5f : frameDim - 14f + 1f;

                // The pill texture is swapped only when the orientation changes. A missing
                // vertical texture falls back to the horizontal one.
                if (slot.LastPillHorizMode != isH)
                {
                    slot.LastPillHorizMode = isH;
                    var pillTex = isH ? (_sectPillVerticalTex ?? _sectPillHorizontalTex) : _sectPillHorizontalTex;
                    if (pillTex != null)
                        slot.SectPill.SetRuntimeTexture(pillTex);
                }
                OfficialSkinPresets.ApplyBox(slot.SectPill, pillX, pillY, pillW, pillH);
                OfficialSkinPresets.ApplyBox(slot.SectLabel, pillX, pillY, pillW, pillH);
                slot.SectPill.Visible = true;
                slot.SectLabel.Visible = true;

                var txt = isH ? FormatVerticalSchoolText(schRaw) : schRaw;
                // The key is prefixed with V or H because the label settings below (SingleLine,
                // BoundHeight) depend on orientation and are applied only when this key changes.
                var key = $"{(isH ? "V" : "H")}|{txt}";
                if (slot.LastSchoolText != key)
                {
                    slot.LastSchoolText = key;
                    slot.SectLabel.SingleLine = !isH;
                    slot.SectLabel.LineSpace = 0;
                    slot.SectLabel.BoundHeight = pillH;
                    slot.SectLabel.VerticalBoundAlign = 3;
                    slot.SectLabel.SetContent(txt);
                }
            }
            else
            {
                slot.SectPill.Visible = false;
                slot.SectLabel.Visible = false;
                slot.LastSchoolText = string.Empty;
            }

            // The history strip is placed 54 pixels above the avatar. When the unit has no action
            // records, the cached action signature is cleared.
            OfficialSkinPresets.ApplyBox(slot.HistoryWrap, 0f, -54f, frameDim, 54f);
            if (_actionRecords.TryGetValue(unit.UnitNumber, out var actionRecords) && actionRecords.Count > 0)
            {
                ApplyActionRecordToSlot(slot, unit, actionRecords, false);
            }
            else
            {
                slot.HistoryWrap.Visible = false;
                slot.LastActionSig = string.Empty;
                // If the slot that is losing its history was the hovered one, the hover is
                // dropped. The tooltip is hidden only when no table row is hovered either, so a
                // tooltip that belongs to the table stays open.
                if (_hoveredCmdIdx == idx)
                {
                    _hoveredCmdIdx = -1;
                    if (_hoveredTableCmdIdx < 0)
                        TooltipManager.Instance?.HideTooltip();
                }
            }
            slot.HistoryWrap.Visible = false;

            float deltaW, deltaH, deltaX, deltaY;
            if (isH)
            {
                deltaW = frameDim + 8f;
                deltaH = 14f;
                // Horizontal label: 8 pixels wider than the frame, centered under or over the
                // avatar, and clamped inside the bar. It is then converted back to slot-local x by
                // subtracting visualPos. With visualPos 0 and frameDim 40 the centered x of -4
                // clamps to 0. On Top the label goes below the avatar, capped at barH-14. On
                // Bottom it goes above the avatar, floored at 0.
                deltaX = Math.Clamp(visualPos + (frameDim - deltaW) * 0.5f, 0f, Math.Max(0f, barW - deltaW)) - visualPos;
                deltaY = _positionMode == BattleActionBarPosition.Top
                    ? Math.Min(barH - deltaH, slotY + frameDim - 1f)
                    : Math.Max(0f, slotY - deltaH + 1f);
            }
            else
            {
                deltaW = frameDim + 8f;
                deltaH = 14f;
                deltaX = slotX - 4f;
                // Side layout: the label goes just below the avatar unless that would run past the
                // runway end. In that case it moves 15 pixels above. The result is clamped to the
                // runway and made slot-local again.
                float preferBelow = visualPos >= _currentRunwayHeight - frameDim - deltaH - 2f ? -15f : frameDim + 1f;
                deltaY = Math.Clamp(visualPos + preferBelow, 0f, Math.Max(0f, _currentRunwayHeight - deltaH - 2f)) - visualPos;
            }
            OfficialSkinPresets.ApplyBox(slot.RatioOrPreviewLabel, deltaX, deltaY, deltaW, deltaH);

            // A unit can be highlighted as the explicit preview target even when it has no preview
            // entry. That case is handled by the fallthrough paths below.
            bool isTgtPreview = _previewTargetUnitNumber > 0 && unit.UnitNumber == _previewTargetUnitNumber;
            if (_previewEntries.TryGetValue(unit.UnitNumber, out var prevEntry))
            {
                bool isImmune = !string.IsNullOrEmpty(prevEntry.ImmuneReason);
                bool entryActive = isTgtPreview || IsEntryPreviewActive(unit, prevEntry);
                slot.PreviewBorder.Visible = entryActive;
                if (entryActive)
                    _activeHighlightUnits.Add(unit.UnitNumber);

                // An immune unit in an active preview shows only the immune marker. The early
                // return skips the ratio text even if the ratio is negative.
                if (entryActive && isImmune)
                {
                    var immuneText = OfficialSkinPresets.WrapColor(0xFFD966, "免", "#D");
                    if (slot.LastRatioPreviewText != immuneText)
                    {
                        slot.LastRatioPreviewText = immuneText;
                        slot.RatioOrPreviewLabel.SetContent(immuneText);
                    }
                    slot.RatioOrPreviewLabel.Visible = true;
                    return;
                }

                // A negative action ratio is shown as a red rounded percentage. For example,
                // -0.254 becomes "-25%". A ratio of zero or more hides the label.
                if (unit.ActionRatio < 0f)
                {
                    var ratioText = $"{Math.Round(unit.ActionRatio * 100f):0}%";
                    var ratioMarkup = ClassicColorRules.Rich(ClassicColorRules.RED, ratioText);
                    if (slot.LastRatioPreviewText != ratioMarkup)
                    {
                        slot.LastRatioPreviewText = ratioMarkup;
                        slot.RatioOrPreviewLabel.SetContent(ratioMarkup);
                    }
                    slot.RatioOrPreviewLabel.Visible = true;
                    return;
                }

                slot.RatioOrPreviewLabel.Visible = false;
                return;
            }

            if (unit.ActionRatio < 0f)
            {
                slot.PreviewBorder.Visible = isTgtPreview;
                if (isTgtPreview)
                    _activeHighlightUnits.Add(unit.UnitNumber);
                var ratioText = $"{Math.Round(unit.ActionRatio * 100f):0}%";
                var ratioMarkup = ClassicColorRules.Rich(ClassicColorRules.RED, ratioText);
                if (slot.LastRatioPreviewText != ratioMarkup)
                {
                    slot.LastRatioPreviewText = ratioMarkup;
                    slot.RatioOrPreviewLabel.SetContent(ratioMarkup);
                }
                slot.RatioOrPreviewLabel.Visible = true;
                return;
            }

            slot.PreviewBorder.Visible = isTgtPreview;
            if (isTgtPreview)
                _activeHighlightUnits.Add(unit.UnitNumber);
            slot.RatioOrPreviewLabel.Visible = false;
        }

        /// <summary>
        /// Decides whether a preview entry is worth highlighting. It returns true for the explicit
        /// target, for an immune entry, and for a predicted change of at least 0.5 in either
        /// direction. A smaller ratio move of 0.005 or more counts only for the current actor. For
        /// example, a move from 0.40 to 0.41 highlights the current actor but not another unit.
        /// </summary>
        private bool IsEntryPreviewActive(UnitEntry unit, BattleActionBarPreviewEntryDto prevEntry)
        {
            if (_previewTargetUnitNumber > 0 && unit.UnitNumber == _previewTargetUnitNumber)
                return true;
            if (!string.IsNullOrEmpty(prevEntry.ImmuneReason))
                return true;
            if (Math.Abs(prevEntry.PredictedDeltaPct) >= 0.5f)
                return true;
            bool deltaChanged = Math.Abs(prevEntry.PredictedRatio - prevEntry.CurrentRatio) >= 0.005f;
            return unit.IsCurrentActor && deltaChanged;
        }

        /// <summary>
        /// The pool only grows and is never trimmed. Without an overlay host nothing is created,
        /// and RefreshPreviewOverlays returns early in that same case.
        /// </summary>
        private void EnsureGhostPoolSize(int count)
        {
            if (_previewOverlayHost == null) return;
            while (_ghostPool.Count < count)
            {
                var idx = _ghostPool.Count;
                var slot = CreatePreviewGhostSlot(idx);
                _ghostPool.Add(slot);
            }
        }

        /// <summary>
        /// The link line and arrow are added to the overlay host directly, not under the ghost
        /// root. They are therefore placed in host coordinates, and the ghost root's fade does not
        /// apply to them.
        /// </summary>
        private PreviewGhostSlot CreatePreviewGhostSlot(int idx)
        {
            var linkLine = CreateNonBlockingSlot($"PreviewLinkLine_{idx}");
            linkLine.Visible = false;
            if (_linkLineVerticalTexture != null) linkLine.SetRuntimeTexture(_linkLineVerticalTexture);
            _previewOverlayHost.AddChild(linkLine);

            var linkArrow = CreateNonBlockingSlot($"PreviewLinkArrow_{idx}");
            linkArrow.Visible = false;
            _previewOverlayHost.AddChild(linkArrow);

            var ghostRoot = CreateSlice($"PreviewGhost_{idx}", string.Empty, 0, Vector4I.Zero);
            // Ghosts are drawn at 58% alpha so they read as a forecast rather than a real slot.
            // RefreshPreviewOverlays applies this alpha again each time a ghost is reused.
            ghostRoot.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0.58f);
            ghostRoot.Visible = false;
            _previewOverlayHost.AddChild(ghostRoot);

            // The frame starts with the ally spec. RefreshPreviewOverlays switches it to the enemy
            // spec when needed, through LastFrameSpec.
            var ghostHeadBg = CreateSlice("GhostHeadBg", _specAllyLargeFrame, 3, new Vector4I(4, 4, 4, 4));
            ghostRoot.AddChild(ghostHeadBg);
            var ghostHeadFace = CreateNonBlockingSlot("GhostHeadFace");
            ghostRoot.AddChild(ghostHeadFace);
            // Children are added in the order frame, face, border, label. In Godot later children
            // draw on top, so the border and the percentage label end up above the face.
            var ghostPreviewBorder = CreateSlice("GhostPreviewBorder", _specHoverFrame, 3, new Vector4I(6, 6, 6, 6));
            ghostPreviewBorder.TintRgb = 0xFFD966;
            ghostRoot.AddChild(ghostPreviewBorder);
            var ghostDeltaLabel = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn");
            ghostDeltaLabel.Name = $"GhostDeltaLabel_{idx}";
            ghostDeltaLabel.SingleLine = true;
            ghostDeltaLabel.AlignMode = 1;
            ghostDeltaLabel.VerticalBoundAlign = 3;
            ghostDeltaLabel.BoundHeight = 14f;
            ghostDeltaLabel.FontSize = 12;
            ghostDeltaLabel.DefaultColorRgb = 0xFFD966;
            ghostDeltaLabel.EdgeColorRgb = 0x1A120B;
            ghostDeltaLabel.EdgeLen = 1;
            ghostDeltaLabel.Interactive = false;
            ghostRoot.AddChild(ghostDeltaLabel);

            return new PreviewGhostSlot
            {
                LinkLine = linkLine,
                LinkArrow = linkArrow,
                GhostRoot = ghostRoot,
                GhostHeadBg = ghostHeadBg,
                GhostHeadFace = ghostHeadFace,
                GhostPreviewBorder = ghostPreviewBorder,
                GhostDeltaLabel = ghostDeltaLabel
            };
        }

        /// <summary>
        /// Rebuilds all preview ghosts from _previewEntries and _latestUnits on each call. Ghosts
        /// are handed out from the pool in list order, so a given unit may get a different pooled
        /// ghost from one call to the next. _activeGhostsByUnit maps unit numbers to the ghosts in
        /// use.
        /// </summary>
        private void RefreshPreviewOverlays(float barW, float barH)
        {
            _activeGhostsByUnit.Clear();
            _activeGhostCount = 0;
            _activeLinkCount = 0;
            // With no host, no entries or no units, every pooled ghost is hidden and its unit
            // number reset to 0. Stale ghosts never stay on screen.
            if (_previewOverlayHost == null || _previewEntries.Count == 0 || _latestUnits.Count == 0)
            {
                for (int i = 0; i < _ghostPool.Count; i++)
                {
                    _ghostPool[i].LinkLine.Visible = false;
                    _ghostPool[i].LinkArrow.Visible = false;
                    _ghostPool[i].GhostRoot.Visible = false;
                    _ghostPool[i].UnitNumber = 0;
                }
                return;
            }

            bool isH = IsHorizontalMode;
            float frameDim = _currentFrameDim;
            float faceDim = _currentFaceDim;
            float hoverDim = _currentHoverDim;

            var activeGhostPairs = new List<(UnitEntry unit, BattleActionBarPreviewEntryDto entry, float curPos, float predPos)>();
            for (int a = 0; a < _latestUnits.Count; a++)
            {
                var unit = _latestUnits[a];
                if (!_previewEntries.TryGetValue(unit.UnitNumber, out var entry)) continue;
                if (!IsEntryPreviewActive(unit, entry)) continue;
                // Immune units get the marker on their row slot but no ghost.
                if (!string.IsNullOrEmpty(entry.ImmuneReason)) continue;

                float deltaRatio = Math.Abs(entry.PredictedRatio - entry.CurrentRatio);
                // This check drops active entries that were kept only because they are the
                // explicit target, when neither the ratio nor the percentage changed meaningfully.
                if (deltaRatio < 0.005f && Math.Abs(entry.PredictedDeltaPct) < 0.5f)
                    continue;

                bool isCA = unit.IsCurrentActor && unit.IsAlive;
                float slotPos = isH
                    ? RatioToSlotX(unit.ActionRatio, frameDim, ActionPointX, _currentTrackEnd, _currentZeroCenter, isCA)
                    : RatioToSlotY(unit.ActionRatio, barH, _currentZeroCenter, isCA);
                // The link starts from the slot's animated position when the unit is moving, and
                // otherwise from its resting position.
                float curPos = _unitMotions.TryGetValue(unit.UnitNumber, out var motion) ? motion.CurrentPos : slotPos;
                // The predicted position is computed without the current-actor offset, so the
                // ghost sits on the plain track.
                float predPos = isH
                    ? RatioToSlotX(entry.PredictedRatio, frameDim, ActionPointX, _currentTrackEnd, _currentZeroCenter, false)
                    : RatioToSlotY(entry.PredictedRatio, barH, _currentZeroCenter, false);

                // If the ghost would land within 1 pixel of both the resting position and the
                // animated position, there is nothing to show, so the unit is skipped.
                if (MathF.Abs(predPos - slotPos) < 1f && MathF.Abs(predPos - curPos) < 1f) continue;

                activeGhostPairs.Add((unit, entry, curPos, predPos));
            }

            EnsureGhostPoolSize(activeGhostPairs.Count);

            // Spreads parallel link lines across the cross axis so they do not stack on one track.
            // Ghost 0 gets 0, ghost 1 gets -6, ghost 2 gets +6, and so on, and ghost 5 wraps back
            // to 0.
            var crossOffsets = new[] { 0f, -6f, 6f, -10f, 10f };
            float ghostInset = (hoverDim - frameDim) * 0.5f;
            float faceOffset = (frameDim - faceDim) * 0.5f;
            // The pulse alpha swings between 0.10 and 1.00. The sine result ranges over -1 to 1,
            // so 0.55 plus 0.45 times it gives that range.
            float pulse = 0.55f + 0.45f * MathF.Sin(_previewPulseElapsed * PreviewPulseSpeed);
            var dynamicBorderColor = ClassicColorRules.With(ClassicColorRules.PRICE_GOLD, pulse);

            for (int i = 0; i < activeGhostPairs.Count; i++)
            {
                var pair = activeGhostPairs[i];
                var ghost = _ghostPool[i];
                ghost.UnitNumber = pair.unit.UnitNumber;
                ghost.PredPos = pair.predPos;
                // These resets make UpdatePreviewLinkGeometry apply the line and arrow textures
                // again, because a pooled ghost may have last served a different unit.
                ghost.LastLinkSpan = -1f;
                ghost.LastArrowDir = 0;
                bool isCA = pair.unit.IsCurrentActor && pair.unit.IsAlive;

                float ghostX, ghostY;
                if (isH)
                {
                    ghostX = pair.predPos;
                    ghostY = ResolveHorizontalAvatarY(false);
                    float hGhostCY = ghostY + frameDim * 0.5f - 3f;
                    // Places the link 3 pixels above the avatar's middle so that the 6-pixel line
                    // is centered on it, then adds the spread offset and clamps the result inside
                    // the bar.
                    ghost.CrossAxisPos = Math.Clamp(hGhostCY + crossOffsets[i % crossOffsets.Length], 0f, Math.Max(0f, barH - 6f));
                }
                else
                {
                    ghostX = LeftAvatarX + (isCA ? 10f : 0f);
                    ghostY = pair.predPos;
                    float vGhostCX = ghostX + frameDim * 0.5f - 3f;
                    ghost.CrossAxisPos = Math.Clamp(vGhostCX + crossOffsets[i % crossOffsets.Length], 0f, Math.Max(0f, barW - 6f));
                }

                UpdatePreviewLinkGeometry(ghost, pair.curPos);
                ghost.LinkLine.Modulate = dynamicBorderColor;
                ghost.LinkLine.Visible = true;
                ghost.LinkArrow.Modulate = dynamicBorderColor;
                ghost.LinkArrow.Visible = true;

                OfficialSkinPresets.ApplyBox(ghost.GhostRoot, ghostX, ghostY, frameDim, frameDim);
                OfficialSkinPresets.ApplyBox(ghost.GhostHeadBg, 0f, 0f, frameDim, frameDim);
                OfficialSkinPresets.ApplyBox(ghost.GhostHeadFace, faceOffset, faceOffset, faceDim, faceDim);
                OfficialSkinPresets.ApplyBox(ghost.GhostPreviewBorder, -ghostInset, -ghostInset, hoverDim, hoverDim);

                if (isH)
                {
                    float ghostDeltaW = frameDim + 12f;
                    // Ghost label positions are worked out in overlay coordinates and then made
                    // relative to the ghost root by subtracting ghostX or ghostY. The rules match
                    // the row slot label, except that the label is 12 pixels wider than the frame
                    // instead of 8.
                    float ghostDeltaX = Math.Clamp(ghostX + (frameDim - ghostDeltaW) * 0.5f, 0f, Math.Max(0f, barW - ghostDeltaW)) - ghostX;
                    float ghostDeltaY = _positionMode == BattleActionBarPosition.Top
                        ? Math.Min(barH - 14f, ghostY + frameDim - 1f) - ghostY
                        : Math.Max(0f, ghostY - 14f + 1f) - ghostY;
                    OfficialSkinPresets.ApplyBox(ghost.GhostDeltaLabel, ghostDeltaX, ghostDeltaY, ghostDeltaW, 14f);
                }
                else
                {
                    float ghostDeltaW = frameDim + 12f;
                    float ghostDeltaX = -6f;
                    // In the side layout, the below-or-above choice and the clamp use barH, and
                    // the label sits 6 pixels left of the ghost.
                    float ghostPreferBelow = pair.predPos >= barH - frameDim - 14f - 2f ? -15f : frameDim + 1f;
                    float ghostDeltaY = Math.Clamp(pair.predPos + ghostPreferBelow, 0f, Math.Max(0f, barH - 14f - 2f)) - pair.predPos;
                    OfficialSkinPresets.ApplyBox(ghost.GhostDeltaLabel, ghostDeltaX, ghostDeltaY, ghostDeltaW, 14f);
                }

                string frameSpec = pair.unit.IsEnemy ? _specEnemyLargeFrame : _specAllyLargeFrame;
                if (ghost.LastFrameSpec != frameSpec)
                {
                    ghost.LastFrameSpec = frameSpec;
                    ghost.GhostHeadBg.SetFrames(FramesOrEmpty(frameSpec));
                }

                var faceKey = $"{(int)faceDim}|{pair.unit.ModelKey}|{pair.unit.UnitName}";
                if (ghost.LastAvatarKey != faceKey)
                {
                    ghost.LastAvatarKey = faceKey;
                    var faceTex = OfficialBattleAssetResolver.LoadUnitFace32(pair.unit.ModelKey, pair.unit.UnitName, true);
                    var maskedFaceTex = OfficialBattleAssetResolver.MakeCircularMaskTexture(faceTex, (int)faceDim, 32) ?? faceTex;
                    ghost.GhostHeadFace.SetRuntimeTexture(maskedFaceTex);
                }

                int predPct = (int)MathF.Round(pair.entry.PredictedRatio * 100f);
                var predText = $"{predPct}%";
                // The label shows the predicted ratio as a rounded percentage. For example, 0.374
                // shows as "37%", or "?37%" when the preview is marked uncertain.
                var predMarkup = _previewUncertain ? $"?{predText}" : predText;
                if (ghost.LastDeltaText != predMarkup)
                {
                    ghost.LastDeltaText = predMarkup;
                    ghost.GhostDeltaLabel.SetContent(predMarkup);
                }

                ghost.GhostRoot.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0.58f);
                ghost.GhostRoot.Visible = true;
                _activeGhostsByUnit[pair.unit.UnitNumber] = ghost;
            }

            // Pool entries beyond this call's count are hidden and released, so their unit number
            // goes back to 0.
            for (int i = activeGhostPairs.Count; i < _ghostPool.Count; i++)
            {
                _ghostPool[i].LinkLine.Visible = false;
                _ghostPool[i].LinkArrow.Visible = false;
                _ghostPool[i].GhostRoot.Visible = false;
                _ghostPool[i].UnitNumber = 0;
            }

            _activeGhostCount = activeGhostPairs.Count;
            _activeLinkCount = activeGhostPairs.Count;
        }

        /// <summary>
        /// Draws the link between the slot's current center and the ghost's center, along the bar's
        /// main axis. It stores curPos on the ghost, and may be called whenever the slot moves. The
        /// line is at least 4 pixels long, so it stays visible when the two positions nearly meet.
        /// </summary>
        private void UpdatePreviewLinkGeometry(PreviewGhostSlot ghost, float curPos)
        {
            ghost.CurPos = curPos;
            float frameDim = _currentFrameDim;
            if (IsHorizontalMode)
            {
                float curCenter = curPos + frameDim * 0.5f;
                float predCenter = ghost.PredPos + frameDim * 0.5f;
                float lineX = Math.Min(curCenter, predCenter);
                float lineW = Math.Max(4f, MathF.Abs(predCenter - curCenter));
                OfficialSkinPresets.ApplyBox(ghost.LinkLine, lineX, ghost.CrossAxisPos, lineW, 6f);
                // The texture is applied again only when the span changes by more than half a
                // pixel. A LastLinkSpan of -1 forces the first assignment.
                if (_linkLineHorizontalTexture != null && Math.Abs(ghost.LastLinkSpan - lineW) > 0.5f)
                {
                    ghost.LastLinkSpan = lineW;
                    ghost.LinkLine.SetRuntimeTexture(_linkLineHorizontalTexture);
                }

                // The arrow sits just before the ghost's leading edge, but never behind the
                // starting center. For example, with curPos 100, PredPos 200 and frameDim 40, the
                // rightward arrow starts at the larger of 120 and 187, which is 187. When the two
                // positions are equal, the horizontal arrow points left.
                int arrowDir = ghost.PredPos > curPos ? 1 : -1;
                float arrowX = arrowDir > 0
                    ? Math.Max(curCenter, ghost.PredPos - 12f - 1f)
                    : Math.Min(curCenter - 12f, ghost.PredPos + frameDim + 1f);
                float arrowY = ghost.CrossAxisPos + -2f;
                OfficialSkinPresets.ApplyBox(ghost.LinkArrow, arrowX, arrowY, 12f, 10f);
                if (ghost.LastArrowDir != arrowDir)
                {
                    ghost.LastArrowDir = arrowDir;
                    var arrowTex = arrowDir > 0 ? _arrowRightTexture : _arrowLeftTexture;
                    ghost.LinkArrow.SetRuntimeTexture(arrowTex);
                }
            }
            else
            {
                float curCenter = curPos + frameDim * 0.5f;
                float predCenter = ghost.PredPos + frameDim * 0.5f;
                float lineY = Math.Min(curCenter, predCenter);
                float lineH = Math.Max(4f, MathF.Abs(predCenter - curCenter));
                OfficialSkinPresets.ApplyBox(ghost.LinkLine, ghost.CrossAxisPos, lineY, 6f, lineH);
                if (_linkLineVerticalTexture != null && Math.Abs(ghost.LastLinkSpan - lineH) > 0.5f)
                {
                    ghost.LastLinkSpan = lineH;
                    ghost.LinkLine.SetRuntimeTexture(_linkLineVerticalTexture);
                }

                // The vertical branch mirrors the horizontal one, except that equal positions give
                // a downward arrow. The arrow texture is swapped only when the direction changes.
                int arrowDir = ghost.PredPos < curPos ? -1 : 1;
                float arrowX = ghost.CrossAxisPos + -2f;
                float arrowY = arrowDir < 0
                    ? Math.Min(curCenter - 12f, ghost.PredPos + frameDim + 1f)
                    : Math.Max(curCenter, ghost.PredPos - 12f - 1f);
                OfficialSkinPresets.ApplyBox(ghost.LinkArrow, arrowX, arrowY, 10f, 12f);
                if (ghost.LastArrowDir != arrowDir)
                {
                    ghost.LastArrowDir = arrowDir;
                    var arrowTex = arrowDir < 0 ? _arrowUpTexture : _arrowDownTexture;
                    ghost.LinkArrow.SetRuntimeTexture(arrowTex);
                }
            }
        }
        /// <summary>
        /// Grows the table row pool the same way the ghost pool grows. It does nothing without a
        /// rows host and never shrinks the pool.
        /// </summary>
        private void EnsureTableRowPoolSize(int count)
        {
            if (_tableRowsHost == null) return;
            while (_tableRowPool.Count < count)
            {
                var idx = _tableRowPool.Count;
                var slot = CreateTableRowSlot(idx);
                _tableRowPool.Add(slot);
            }
        }
    }
}
