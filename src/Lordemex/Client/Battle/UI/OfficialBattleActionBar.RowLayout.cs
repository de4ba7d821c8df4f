/*
 * Lays out the battle action bar for the current unit list and builds the pooled row widgets that
 * it positions. RelayoutChromeAndRows reads _latestUnits. When the list is empty it hides
 * everything and stops per-frame processing. Otherwise it sizes the bar, runways, zero divider and
 * the public anchor fields for horizontal (top or bottom) or vertical mode. It then retargets
 * per-unit slot motions keyed by unit number, grows the row pool through EnsureRowPoolSize and
 * CreateRowSlot, binds each visible row, and refreshes overlays and the progress table before
 * deciding whether to keep processing.
 */
using DORSAREN.UI.OfficialKit;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lordemex.Client.Battle.UI;

public partial class OfficialBattleActionBar : Control
{
    // ---------------- Layout ----------------
    private void RelayoutChromeAndRows()
    {
        // 必须等节点树就绪，否则所有 $Path as NineSlice 都是 null
        if (!IsNodeReady()) return;
        // The count drives everything below: how many rows are bound, how the column step is split
        // and whether the table may show.
        int count = _latestUnits.Count;

        // With no units, every anchor goes back to 0, hover state is dropped and the bar, its
        // table and per-frame processing are switched off, so a later relayout starts from a clean
        // state.
        if (count == 0)
        {
            // 场上无单位时，彻底清空轴线状态
            ClearPreviewVisuals();
            _zeroDividerVisible = false;
            PosRunwayBottomY = 0f;
            ZeroDividerY = 0f;
            NegRunwayTopY = 0f;
            PosRunwayLeftX = 0f;
            ZeroDividerX = 0f;
            NegRunwayRightX = 0f;
            ActionPointX = 0f;
            if (_zeroDividerLine != null) _zeroDividerLine.Visible = false;
            HideFormationSideDetail();
            // 鼠标对应的索引也必须清空
            if (_hoveredTableCmdIdx >= 0)
            {
                // The table hover is cleared here, but the tooltip is hidden only when no bar
                // command is hovered either, so a tooltip owned by _hoveredCmdIdx survives.
                _hoveredTableCmdIdx = -1;
                _hoveredTableCmdUnitNumber = 0;
                _hoveredTableCmdSig = string.Empty;
                if (_hoveredCmdIdx < 0)
                    TooltipManager.Instance?.HideTooltip();
            }
            Visible = false;
            if (_tablePanel != null)
            {
                _tablePanel.Visible = false;
                _tablePanel.BlockInput = false;
            }
            // Processing stays off until a relayout with units calls SetProcess again at the end.
            SetProcess(false);
            return;
        }

        Visible = true;

        float w = ResolveBattleAreaWidth();
        float h = ResolveBattleAreaHeight();
        // uiBottomY is used only by the vertical branch, to cap the bar's height 12 px above it.
        float uiBottomY = h - 26f; // UI_BOTTOM offset
        bool isHorizontal = IsHorizontalMode;
        float barX, barY, barW, barH;

        if (isHorizontal)
        {
            // Frame, face, hover and pill sizes are the same in both modes; they are set per
            // branch before any geometry is derived from _currentFrameDim.
            _currentFrameDim = 38f;
            _currentFaceDim = 32f;
            _currentHoverDim = 44f;
            _currentPillWidth = 34f;

            // Horizontal mode: top or bottom horizontal action bars.
            const float SafeBarTopY_H = 10f;

            if (_positionMode == BattleActionBarPosition.Top)
            {
                const float SideX_H = 166f;
                // The top bar starts at x 166 and stops before two stat panel sprite widths plus
                // 17 px on the right, but it is never narrower than 320.
                float rightEdgeH = w - (StatInfoPanel.SpriteWidth() * 2 + 1f) - 16f;
                barX = SideX_H;
                barW = Math.Max(320f, rightEdgeH - SideX_H);
                barY = SafeBarTopY_H;
                barH = TopBarHeight;
            }
            else // Bottom
            {
                // The bottom bar keeps 396 px free on the right and is at least 260 wide; its top
                // comes from ComputeBottomBarTopY so it sits against the bottom edge.
                float rightEdgeH = w - 384f - 12f;
                barX = 12f;
                barW = Math.Max(260f, rightEdgeH - barX);
                barH = BottomBarHeight;
                barY = ComputeBottomBarTopY(h);
            }

            // Worked example with barW 600: actionPointX 562, trackEndH 552, symRunwayHostW 552,
            // runwayW 542, zeroLineW round(135.5)=136, zeroDividerX 140, posLeftX 146, posRunwayW
            // 454, centerY 141. The negative runway takes roughly the left quarter, and the
            // positive runway runs from just past the divider to the bar's end.
            float actionPointX = barW - _currentFrameDim;
            float trackEndH = actionPointX - 10f;
            float symRunwayHostW = Math.Max(_currentFrameDim * 2f, trackEndH);
            float runwayW = Math.Max(_currentFrameDim * 1.5f, symRunwayHostW - 10f);
            float zeroLineW = Math.Max(13f, MathF.Round(runwayW * 0.25f));
            float zeroDividerX = zeroLineW + 4f;
            float posLeftX = zeroDividerX + 2f + 4f;
            float posRunwayW = Math.Max(13f, barW - posLeftX);
            // Although named Y, this is the x of the 2 px divider's middle column (zeroDividerX +
            // 1), stored as the zero center used by RatioToSlotX.
            float centerY = zeroDividerX + 1f;

            // The runway strip sits 2 px from the top in the top bar and 52 px down in the bottom
            // bar.
            float runwayY_H = _positionMode == BattleActionBarPosition.Top ? 2f : 52f;

            _currentBarWidth = barW;
            _currentBarHeight = barH;
            _currentRunwayHeight = trackEndH;
            _currentZeroCenter = centerY;
            _currentTrackStart = 0f;
            _currentTrackEnd = trackEndH;
            // 垂直模式锚点在水平分支中清零，由水平锚点取代
            PosRunwayBottomY = 0f;
            ZeroDividerY = 0f;
            NegRunwayTopY = 0f;
            // In horizontal mode the negative runway ends at zeroLineW, the divider starts at
            // zeroDividerX and the positive runway starts at posLeftX; other code reads these
            // public anchors.
            NegRunwayRightX = zeroLineW;
            ZeroDividerX = zeroDividerX;
            PosRunwayLeftX = posLeftX;
            ActionPointX = actionPointX;
            // Several units split the runway host width evenly, with a floor of 1 px (552 / 4 =
            // 138). A single unit uses one frame width.
            _currentColStep = count > 1 ? Math.Max(1f, symRunwayHostW / count) : _currentFrameDim;

            OfficialSkinPresets.ApplyBox(this, barX, barY, barW, barH);

            if (_negRunwayBar is not null)
            {
                // The negative runway is a 14 px high strip from x 0 to the divider gap.
                OfficialSkinPresets.ApplyBox(_negRunwayBar, 0f, runwayY_H, zeroLineW, 14f);
                // The fade texture is rebuilt only when the rounded span differs from the last one
                // built, so repeated relayouts at the same width reuse it. Without a base texture
                // the strip is hidden instead.
                int spanH = Math.Max(13, (int)Math.Round(zeroLineW));
                if (_runwayHorizontalBaseTexture is not null)
                {
                    if (_lastNegRunwaySpan != spanH)
                    {
                        _lastNegRunwaySpan = spanH;
                        var ntex = OfficialBattleAssetResolver.BuildHorizontalFadeThreeSliceTexture(_runwayHorizontalBaseTexture, spanH, 6);
                        _negRunwayBar.SetRuntimeTexture(ntex);
                    }
                    _negRunwayBar.Visible = true;
                }
                else
                {
                    _negRunwayBar.Visible = false;
                }
            }
            if (_runwayBar is not null)
            {
                // The positive runway uses the plain three-slice texture, cached through
                // _lastPosRunwaySpan in the same way as the negative side.
                OfficialSkinPresets.ApplyBox(_runwayBar, posLeftX, runwayY_H, posRunwayW, 14f);
                int spanH = Math.Max(13, (int)Math.Round(posRunwayW));
                if (_runwayHorizontalBaseTexture is not null)
                {
                    if (_lastPosRunwaySpan != spanH)
                    {
                        _lastPosRunwaySpan = spanH;
                        var ptex = OfficialBattleAssetResolver.BuildHorizontalThreeSliceTexture(_runwayHorizontalBaseTexture, spanH, 6);
                        _runwayBar.SetRuntimeTexture(ptex);
                    }
                    _runwayBar.Visible = true;
                }
                else
                {
                    _runwayBar.Visible = false;
                }
            }
            if (_zeroDividerLine is not null)
            {
                // 分界线使用无边距切片，避免拉伸打结
                _zeroDividerLine.PatchMargins = Vector4I.Zero;
                // Horizontal mode draws the divider as a 2 px wide column spanning the full bar
                // height.
                OfficialSkinPresets.ApplyBox(_zeroDividerLine, zeroDividerX, 0, 2f, barH);
                _zeroDividerLine.Visible = true;
                _zeroDividerVisible = true;
            }
        }
        else
        {
            // Vertical mode: vertical action bar.
            _currentFrameDim = 38f;
            _currentFaceDim = 32f;
            _currentHoverDim = 44f;
            _currentPillWidth = 34f;

            // The vertical bar is a fixed 70 px column at x 10, reaching from LeftBarTopY down to
            // 12 px above uiBottomY, with a minimum height of 260.
            const float columnMarginLeft = 10f;
            barX = columnMarginLeft;
            barY = LeftBarTopY;
            barW = 70f;
            barH = Math.Max(260f, (uiBottomY - 12f) - LeftBarTopY);

            // Example with barH 500 and LeftRunwayStartY 40: innerH 460, bottomRunwayHalfH
            // round(450 * 0.75)=338, posStartY 378, zeroDividerTop 382, negStartY 388, negHostH
            // 112, zeroDividerH 383.
            float innerH = Math.Max(76f, barH - LeftRunwayStartY);
            float topRunwayGap = 10f;
            
            // Three quarters of the space below the top gap goes to the positive runway above the
            // divider. The rest, below the divider, belongs to the negative runway.
            float bottomRunwayHalfH = MathF.Round(Math.Max(57f, innerH - topRunwayGap) * (3f / 4f));
            float posStartY = LeftRunwayStartY + bottomRunwayHalfH;
            
            float zeroDividerThickness = 4f;
            float centerHGap = 2f;
            float zeroDividerTop = posStartY + zeroDividerThickness;
            float negStartY = zeroDividerTop + centerHGap + zeroDividerThickness;
            float negHostH = Math.Max(13f, barH - negStartY);

            float zeroDividerH = zeroDividerTop + 1f;

            _currentBarWidth  = barW;
            _currentBarHeight = barH;
            // In vertical mode the track runs from LeftRunwayStartY to the bar bottom, and the
            // horizontal anchors are zeroed.
            _currentRunwayHeight = barH;
            _currentZeroCenter = zeroDividerH;
            _currentTrackStart = LeftRunwayStartY;
            _currentTrackEnd   = barH;
            PosRunwayBottomY = posStartY;
            ZeroDividerY     = zeroDividerTop;
            NegRunwayTopY    = negStartY;
            PosRunwayLeftX   = 0f;
            ZeroDividerX     = 0f;
            NegRunwayRightX  = 0f;
            ActionPointX     = 0f;

            // The vertical step divides innerH, not the bar height, by the unit count; a lone unit
            // gets 38.
            _currentColStep = count > 1 ? Math.Max(1f, innerH / count) : 38f;

            OfficialSkinPresets.ApplyBox(this, barX, barY, barW, barH);

            if (_runwayBar is not null)
            {
                // The positive runway is 14 px wide and runs from the bar top down to posStartY,
                // with a minimum height of 13.
                float runwayH = Math.Max(13f, posStartY);
                OfficialSkinPresets.ApplyBox(_runwayBar, 0f, 0, 14f, runwayH);
                int spanV = Math.Max(13, (int)Math.Round(runwayH));
                if (_runwayVerticalBaseTexture is not null)
                {
                    if (_lastPosRunwaySpan != spanV)
                    {
                        _lastPosRunwaySpan = spanV;
                        var tex = OfficialBattleAssetResolver.BuildVerticalThreeSliceTexture(_runwayVerticalBaseTexture, spanV, 6);
                        _runwayBar.SetRuntimeTexture(tex);
                    }
                    _runwayBar.Visible = true; // 三段式纹理，避免缩放拉伸
                }
                else
                {
                    _runwayBar.Visible = false;
                }
            }
            if (_negRunwayBar is not null)
            {
                // 底部显示层：使用三切片纹理展示
                OfficialSkinPresets.ApplyBox(_negRunwayBar, 0f, negStartY, 14f, negHostH);
                int spanV = Math.Max(13, (int)Math.Round(negHostH));
                if (_runwayVerticalBaseTexture is not null)
                {
                    if (_lastNegRunwaySpan != spanV)
                    {
                        _lastNegRunwaySpan = spanV;
                        var tex = OfficialBattleAssetResolver.BuildVerticalFadeThreeSliceTexture(_runwayVerticalBaseTexture, spanV, 6);
                        _negRunwayBar.SetRuntimeTexture(tex);
                    }
                    _negRunwayBar.Visible = true;
                }
                else
                {
                    _negRunwayBar.Visible = false;
                }
            }
            if (_zeroDividerLine is not null)
            {
                // The horizontal divider is at least TableColProgressW wide, so it may reach past
                // the 70 px bar. It uses the divider patch margins, while the horizontal-mode
                // column uses zero margins.
                float dividerW = Math.Max(TableColProgressW, barW);
                _zeroDividerLine.PatchMargins = OfficialSkinPresets.DividerLinePatch;
                OfficialSkinPresets.ApplyBox(_zeroDividerLine, 0f, zeroDividerTop, dividerW, 2f);
                _zeroDividerLine.Visible = true;
                _zeroDividerVisible = true;
            }
        }

        // Click catcher covers the whole bar area.
        if (_barClickCatcher is not null)
        {
            // The click catcher, rows host and preview overlay all take the bar size chosen by the
            // branch above, in local coordinates.
            _barClickCatcher.Visible = true;
            OfficialSkinPresets.ApplyBox(_barClickCatcher, 0f, 0f, _currentBarWidth, _currentBarHeight);
        }

        if (_rowsHost is not null)
        {
            _rowsHost.Visible = true;
            OfficialSkinPresets.ApplyBox(_rowsHost, 0f, 0f, _currentBarWidth, _currentBarHeight);
        }
        if (_previewOverlayHost is not null)
        {
            _previewOverlayHost.Visible = true;
            OfficialSkinPresets.ApplyBox(_previewOverlayHost, 0f, 0f, _currentBarWidth, _currentBarHeight);
        }

        // The set of live unit numbers is rebuilt so that motion entries for units that left the
        // field can be dropped.
        _activeUnitNumbers.Clear();
        for (int i = 0; i < count; i++)
            _activeUnitNumbers.Add(_latestUnits[i].UnitNumber);

        // Stale keys are gathered first because removing from _unitMotions while enumerating its
        // Keys would throw.
        List<int>? stale = null;
        foreach (int unitNumber in _unitMotions.Keys)
            if (!_activeUnitNumbers.Contains(unitNumber))
                (stale ??= new List<int>()).Add(unitNumber);
        if (stale != null)
            foreach (int unitNumber in stale)
                _unitMotions.Remove(unitNumber);

        bool animating = false;
        for (int i = 0; i < count; i++)
        {
            UnitEntry u = _latestUnits[i];
            bool emphasize = u.IsCurrentActor && u.IsAlive;
            // Each unit's target position along the axis comes from its ActionRatio. Emphasis
            // applies only to the living current actor.
            float axialTarget = isHorizontal
                ? RatioToSlotX(u.ActionRatio, _currentFrameDim, ActionPointX, _currentTrackEnd, _currentZeroCenter, emphasize)
                : RatioToSlotY(u.ActionRatio, barH, _currentZeroCenter, emphasize);

            if (_unitMotions.TryGetValue(u.UnitNumber, out SlotMotionState motion))
            {
                // A target moving more than 0.5 px restarts a 0.5 s animation from the current
                // position. A smaller change snaps the position, but only when nothing is
                // animating.
                if (MathF.Abs(motion.TargetPos - axialTarget) > 0.5f)
                {
                    motion.StartPos = motion.CurrentPos;
                    motion.TargetPos = axialTarget;
                    motion.Elapsed = 0f;
                    motion.Duration = 0.5f;
                    motion.IsAnimating = true;
                }
                else if (!motion.IsAnimating)
                {
                    motion.CurrentPos = axialTarget;
                }
            }
            else
            {
                // A newly seen unit appears directly at its target. Elapsed equal to Duration and
                // IsAnimating false mark the motion as already finished.
                motion = new SlotMotionState
                {
                    StartPos = axialTarget, CurrentPos = axialTarget, TargetPos = axialTarget,
                    Elapsed = 0.5f, Duration = 0.5f, IsAnimating = false
                };
                _unitMotions[u.UnitNumber] = motion;
            }

            // Any unit still animating keeps per-frame processing on at the end of the method.
            if (motion.IsAnimating) animating = true;
        }

        // The pool only grows. Rows past count are hidden and unbound below, rather than freed.
        EnsureRowPoolSize(count);
        _activeHighlightUnits.Clear();

        for (int i = 0; i < _rowPool.Count; i++)
        {
            RowSlot slot = _rowPool[i];
            if (i >= count)
            {
                slot.Root.Visible = false;
                slot.BoundUnit = null;
                slot.HoverBorder.Visible = false;
                slot.PreviewBorder.Visible = false;
                continue;
            }

            // The target is computed again only as a fallback; a row is placed at the motion's
            // current position, so it draws mid-animation.
            UnitEntry u = _latestUnits[i];
            bool emphasize = u.IsCurrentActor && u.IsAlive;
            float axialTarget = isHorizontal
                ? RatioToSlotX(u.ActionRatio, _currentFrameDim, ActionPointX, _currentTrackEnd, _currentZeroCenter, emphasize)
                : RatioToSlotY(u.ActionRatio, barH, _currentZeroCenter, emphasize);
            float axialActual;
            if (_unitMotions.TryGetValue(u.UnitNumber, out SlotMotionState motion))
                axialActual = motion.CurrentPos;
            else
                axialActual = axialTarget;

            slot.Root.Visible = true;
            slot.Root.ZIndex = 0;

            // Row i is bound to _latestUnits[i], so pool indices and unit list indices match for
            // visible rows.
            BindRowSlot(slot, i, u, axialActual, barW, barH);
        }

        if (_rowsHost != null && count > 0)
        {
            // Moving rows from last to first to the end of the child list leaves row 0 last. Godot
            // draws later children on top, so with 3 rows the order ends row 2, row 1, row 0 and
            // row 0 is topmost.
            int maxChild = _rowsHost.GetChildCount() - 1;
            if (maxChild >= 0)
            {
                for (int i = count - 1; i >= 0; i--)
                    _rowsHost.MoveChild(_rowPool[i].Root, maxChild);
            }
        }

        // A bar hover index that no longer points at a visible row is cleared. The tooltip closes
        // only if no table hover holds it.
        if (_hoveredCmdIdx >= count)
        {
            _hoveredCmdIdx = -1;
            if (_hoveredTableCmdIdx < 0)
                TooltipManager.Instance?.HideTooltip();
        }

        RefreshPreviewOverlays(barW, barH);

        if (_tablePanel != null)
        {
            // The table is shown and blocks input only while its toggle is on and units exist;
            // only then is it refreshed.
            bool show = _tableVisible && count > 0;
            _tablePanel.Visible = show;
            _tablePanel.BlockInput = show;
            if (show) RefreshProgressTable();
        }
        if (_vxTurn != null && _vxTurn.Visible)
        {
            UpdateFocusSweepPosition();
        }
        // Processing continues while slots animate, a sweep is pending, the turn effect is visible
        // or ghost visuals remain.
        SetProcess(animating || _pendingSweepUnitNumber > 0 || (_vxTurn != null && _vxTurn.Visible) || _activeGhostCount > 0);
    }

    /// <summary>
    /// Adds slots until the pool holds count rows. It does nothing without _rowsHost, since
    /// CreateRowSlot attaches each row to it. Each new slot receives its pool index.
    /// </summary>
    private void EnsureRowPoolSize(int count)
    {
        if (_rowsHost == null) return;
        while (_rowPool.Count < count)
        {
            int idx = _rowPool.Count;
            _rowPool.Add(CreateRowSlot(idx));
        }
    }

    /// <summary>
    /// Builds one pooled row's node tree under _rowsHost and returns the handles that BindRowSlot
    /// and hover code use. Optional parts start hidden.
    /// </summary>
    private RowSlot CreateRowSlot(int idx)
    {
        // Slot layout:
        // Slot.Root (OfficialNineSlice)
        // - FocusBottomBar (OfficialItemSlot, hidden by default)
        // - ItemWrap (OfficialNineSlice, icon layer)
        //   - HeadBg (OfficialNineSlice, frame behind face)
        //   - HeadFace (OfficialItemSlot, head image)
        //   - DeadMask (OfficialNineSlice, hidden by default)
        //   - SectPill (OfficialItemSlot, hidden by default)
        //   - SectLabel (OfficialRichText)
        //   - MeBadge (OfficialNineSlice)
        //   - SlotNumBg (OfficialNineSlice)
        //   - SlotNumLabel (OfficialRichText)
        //   - HoverBorder (OfficialNineSlice, hover frame)
        //   - PreviewBorder (OfficialNineSlice, frame around planned position)
        //   - HitBox (OfficialNineSlice, mouse catcher)
        // - HistoryWrap (OfficialNineSlice, hidden by default)
        //   - TargetRing, TargetFace, TargetSpark, Arrow, CmdRing, CmdIcon, CmdSpark, CmdHitBox
        // - RatioOrPreviewLabel (OfficialRichText)
        var root = CreateSlice($"Row_{idx}", string.Empty, 0);
        // The root is attached before its children are added; the null-forgiving access relies on
        // EnsureRowPoolSize's host check.
        _rowsHost!.AddChild(root);

        var focusBottomBar = CreateNonBlockingSlot("FocusBottomBar");
        focusBottomBar.Visible = false;
        root.AddChild(focusBottomBar);

        var itemWrap = CreateSlice("ItemWrap", string.Empty, 0);
        root.AddChild(itemWrap);

        var headBg = CreateSlice("HeadBg", _specAllyLargeFrame, 3, new Vector4I(4, 4, 4, 4));
        itemWrap.AddChild(headBg);

        var headFace = CreateNonBlockingSlot("HeadFace");
        itemWrap.AddChild(headFace);

        var deadMask = CreateSlice("DeadMask", _specDeadMask, 3, new Vector4I(4, 4, 4, 4));
        deadMask.Visible = false;
        itemWrap.AddChild(deadMask);

        var sectPill = CreateNonBlockingSlot("SectPill");
        sectPill.Visible = false;
        itemWrap.AddChild(sectPill);

        var sectLabel = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        sectLabel.Name = "SectLabel";
        sectLabel.SingleLine = true;
        sectLabel.AlignMode = 1;
        sectLabel.VerticalBoundAlign = 3;
        sectLabel.BoundHeight = 14;
        sectLabel.FontSize = 12;
        sectLabel.DefaultColorRgb = 0xFFFFFF;
        sectLabel.EdgeColorRgb = 0x1A120B;
        sectLabel.EdgeLen = 1;
        sectLabel.Interactive = false;
        sectLabel.Visible = false;
        itemWrap.AddChild(sectLabel);

        var meBadge = CreateSlice("MeBadge", _specMeTag, 0);
        meBadge.Visible = false;
        itemWrap.AddChild(meBadge);

        var slotNumBg = CreateSlice("SlotNumBg", _specSectPill, 3);
        slotNumBg.Visible = false;
        itemWrap.AddChild(slotNumBg);

        var slotNumLabel = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        slotNumLabel.Name = "SlotNumLabel";
        slotNumLabel.SingleLine = true;
        slotNumLabel.AlignMode = 1;
        slotNumLabel.VerticalBoundAlign = 3;
        slotNumLabel.BoundHeight = 13;
        slotNumLabel.FontSize = 11;
        slotNumLabel.DefaultColorRgb = 0xFFD966;
        slotNumLabel.EdgeColorRgb = 0x1A120B;
        slotNumLabel.EdgeLen = 1;
        slotNumLabel.Interactive = false;
        slotNumLabel.Visible = false;
        itemWrap.AddChild(slotNumLabel);

        var hoverBorder = CreateSlice("HoverBorder", _specHoverFrame, 3, new Vector4I(6, 6, 6, 6));
        hoverBorder.Visible = false;
        itemWrap.AddChild(hoverBorder);

        // The preview border reuses the hover frame art with a tint, so the planned position reads
        // differently from hover.
        var previewBorder = CreateSlice("PreviewBorder", _specHoverFrame, 3, new Vector4I(6, 6, 6, 6));
        previewBorder.TintRgb = 0xFFD966;
        previewBorder.Visible = false;
        itemWrap.AddChild(previewBorder);

        var hitBox = CreateSlice("HitBox", string.Empty, 0);
        itemWrap.AddChild(hitBox);

        // ---- HistoryWrap mini-slot ----
        var historyWrap = CreateSlice("HistoryWrap", string.Empty, 0);
        historyWrap.Visible = false;
        root.AddChild(historyWrap);

        // Enemy head frame (selectable target state).
        var targetRing = CreateSlice("TargetRing", _specEnemyRing, 0);
        historyWrap.AddChild(targetRing);

        // Target head image.
        var targetFace = CreateNonBlockingSlot("TargetFace");
        historyWrap.AddChild(targetFace);

        // Selected enemy burst.
        var targetSpark = OfficialSkinPresets.InstantiateKit<OfficialFramePlayer>(
            "res://client/scripts/ui/official_kit/OfficialFramePlayer.tscn");
        targetSpark.Name = "TargetSpark";
        targetSpark.AnimSpec = _specVxCircle;
        targetSpark.Loop = false;
        targetSpark.AutoHideOnFinish = true;
        targetSpark.AdditiveBlend = true;
        targetSpark.FitToBox = true;
        targetSpark.Fps = 20f;
        targetSpark.Visible = false;
        // The burst player ignores the mouse, so it does not take pointer events over the history
        // slot.
        targetSpark.MouseFilter = Control.MouseFilterEnum.Ignore;
        historyWrap.AddChild(targetSpark);

        // Selection arrow.
        var arrow = CreateNonBlockingSlot("Arrow");
        historyWrap.AddChild(arrow);

        // Ally head frame.
        var cmdRing = CreateSlice("CmdRing", _specAllyRing, 0);
        historyWrap.AddChild(cmdRing);

        // Command skill icon.
        var cmdIcon = CreateNonBlockingSlot("CmdIcon");
        historyWrap.AddChild(cmdIcon);

        // Selected ally burst.
        var cmdSpark = OfficialSkinPresets.InstantiateKit<OfficialFramePlayer>(
            "res://client/scripts/ui/official_kit/OfficialFramePlayer.tscn");
        cmdSpark.Name = "CmdSpark";
        cmdSpark.AnimSpec = _specVxCircle;
        cmdSpark.Loop = false;
        cmdSpark.AutoHideOnFinish = true;
        cmdSpark.AdditiveBlend = true;
        cmdSpark.FitToBox = true;
        cmdSpark.Fps = 20f;
        cmdSpark.Visible = false;
        cmdSpark.MouseFilter = Control.MouseFilterEnum.Ignore;
        historyWrap.AddChild(cmdSpark);

        var cmdHitBox = CreateSlice("CmdHitBox", string.Empty, 0);
        // The handlers capture the pool index. Because row i is bound to unit i, hover reports the
        // unit's list position, which the later _hoveredCmdIdx >= count check guards.
        cmdHitBox.MouseEntered += () => OnCmdMouseEntered(idx);
        cmdHitBox.MouseExited += () => OnCmdMouseExited(idx);
        historyWrap.AddChild(cmdHitBox);

        var ratioOrPreviewLabel = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        ratioOrPreviewLabel.Name = "RatioOrPreviewLabel";
        ratioOrPreviewLabel.SingleLine = true;
        ratioOrPreviewLabel.AlignMode = 1;
        ratioOrPreviewLabel.VerticalBoundAlign = 3;
        ratioOrPreviewLabel.BoundHeight = 14;
        ratioOrPreviewLabel.FontSize = 12;
        ratioOrPreviewLabel.DefaultColorRgb = 0xFFFFFF;
        ratioOrPreviewLabel.EdgeColorRgb = 0x1A120B;
        ratioOrPreviewLabel.EdgeLen = 1;
        ratioOrPreviewLabel.Interactive = false;
        ratioOrPreviewLabel.Visible = false;
        root.AddChild(ratioOrPreviewLabel);

        // FocusBottomBar is returned with the rest, so callers can toggle it even though the bar
        // starts hidden here.
        return new RowSlot
        {
            Root = root,
            FocusBottomBar = focusBottomBar,
            ItemWrap = itemWrap,
            HeadBg = headBg,
            HeadFace = headFace,
            DeadMask = deadMask,
            SectPill = sectPill,
            SectLabel = sectLabel,
            MeBadge = meBadge,
            HoverBorder = hoverBorder,
            HitBox = hitBox,
            HistoryWrap = historyWrap,
            TargetRing = targetRing,
            TargetFace = targetFace,
            TargetSpark = targetSpark,
            Arrow = arrow,
            CmdRing = cmdRing,
            CmdIcon = cmdIcon,
            CmdSpark = cmdSpark,
            CmdHitBox = cmdHitBox,
            PreviewBorder = previewBorder,
            RatioOrPreviewLabel = ratioOrPreviewLabel,
            SlotNumBg = slotNumBg,
            SlotNumLabel = slotNumLabel
        };
    }

    // ---------------- Progress table ----------------
    private static int ResolveDisplayFormationSlot(UnitEntry unit)
    {
        // A valid formation slot (1 to 10) wins. Otherwise unit numbers 1 to 10 are used as is,
        // larger numbers wrap to 1 to 10 (23 gives 3, 20 gives 10), and anything else returns 0.
        if (unit.FormationSlot is >= 1 and <= 10)
            return unit.FormationSlot;
        if (unit.UnitNumber is >= 1 and <= 10)
            return unit.UnitNumber;
        if (unit.UnitNumber > 10)
            return ((unit.UnitNumber - 1) % 10) + 1;
        return 0;
    }
}
