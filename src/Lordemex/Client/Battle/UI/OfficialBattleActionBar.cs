/*
 * Lays out a battle turn-order bar and a progress table, places each unit's avatar slot along a
 * runway according to its action ratio, and animates slot moves plus a turn-sweep effect on the
 * acting unit. UpdateUnits filters and sorts the incoming units into _latestUnits, relayouts, and
 * then decides whether to play the sweep now or queue it until slot motion stops.
 * RecordUnitAction(s) keeps up to four normalized action records per actor, filling target details
 * from _latestUnits. SetOrderPreview and ClearOrderPreview fill or drop preview entries and
 * relayout. _Process eases slot motions, fires the queued sweep, pulses preview links and switches
 * itself off once idle; ClearForExit resets all of this shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto.Game;
using DORSAREN.Client.Services;
using DORSAREN.UI.OfficialKit;

namespace Lordemex.Client.Battle.UI;

public partial class OfficialBattleActionBar : Control
{
    /// <summary>
    /// Creates the progress table and leaves it hidden. The panel holds a header row, a gold
    /// divider, a clipped scroll list with its scrollbar, and a formation footer with ally, VS,
    /// enemy and counter labels. Only the header labels get a position and size here.
    /// </summary>
    private void BuildProgressTableChrome()
    {
        _tablePanel = CreateSlice(
            "ProgressTablePanel",
            "res://client/assets/官服原始/0b224fa4cf0a41aed58931e3f8c681f2a9f581a8007c4420f25ea897e63246f3.tp@官服原始_20261027_0b:0x0000032D:2944",
            3,
            OfficialSkinPresets.OfficialTooltipPatch);
        _tablePanel.AlphaByte = 255;
        _tablePanel.Visible = false;
        AddChild(_tablePanel);

        // Built with an empty resource path and a zero patch. It serves only as the parent of the
        // header labels.
        _tableHeaderRow = CreateSlice("TableHeader", string.Empty, 0, Vector4I.Zero);
        _tablePanel.AddChild(_tableHeaderRow);

        string[] headers = { "头像", "上次动作", "速度", "进度", "已行动" };
        // Widths line up with headers by index. The first and third columns are fixed at 28 and
        // 54, and the rest come from the shared table constants.
        float[] widths = { 28f, TableColLastActW, 54f, TableColProgressW, TableColActCountW };
        int[] aligns = { 1, 1, 1, 1, 1 };
        // headerX advances by each column's width plus a 6 px gap. With a first width of 28, the
        // second column starts at x = 34.
        float headerX = 0f;
        for (int i = 0; i < headers.Length; i++)
        {
            OfficialRichText label = CreateTableLabel($"HeaderCol_{i}", aligns[i], 24f, 16, 0xFFD966);
            OfficialSkinPresets.ApplyBox(label, headerX, 0f, widths[i], 24f);
            label.SetContent(headers[i]);
            _tableHeaderRow.AddChild(label);
            headerX += widths[i] + 6f;
        }

        _tableHeaderDivider = CreateSlice(
            "TableHeaderDivider",
            "res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204",
            3,
            OfficialSkinPresets.DividerLineGoldPatch);
        _tableHeaderDivider.TintRgb = 0xFFD966;
        _tablePanel.AddChild(_tableHeaderDivider);

        _tableScroll = OfficialSkinPresets.InstantiateKit<OfficialScrollList>(
            "res://client/scripts/ui/official_kit/OfficialScrollList.tscn");
        _tableScroll.Name = "TableRowsScroll";
        _tableScroll.ClipViewport = true;
        _tableScroll.ScrollStep = 28f;
        _tablePanel.AddChild(_tableScroll);

        _tableScrollBar = OfficialSkinPresets.InstantiateKit<OfficialScrollBar>(
            "res://client/scripts/ui/official_kit/OfficialScrollBar.tscn");
        _tableScrollBar.Name = "TableScrollBar";
        _tableScrollBar.Visible = false;
        _tablePanel.AddChild(_tableScrollBar);

        // Row widgets go into the scroll list's own "Content" node. GetNodeOrNull returns null
        // when the scene has no such child, so code using _tableRowsHost has to allow for null.
        _tableRowsHost = _tableScroll.GetNodeOrNull<Control>("Content");

        _tableFormationDivider = CreateSlice(
            "TableFormationDivider",
            "res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204",
            3,
            OfficialSkinPresets.DividerLineGoldPatch);
        _tableFormationDivider.TintRgb = 0xFFD966;
        _tableFormationDivider.Visible = false;
        _tablePanel.AddChild(_tableFormationDivider);

        _tableFormationFooter = CreateSlice("TableFormationFooter", string.Empty, 0, Vector4I.Zero);
        _tableFormationFooter.Visible = false;
        _tablePanel.AddChild(_tableFormationFooter);

        _formationAllyLabel = CreateFormationClickableLabel("FormationAllyLabel", 0xF5EED8, 1);
        _tableFormationFooter.AddChild(_formationAllyLabel);

        _formationVsLabel = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        _formationVsLabel.Name = "FormationVsLabel";
        _formationVsLabel.FontSize = 16;
        _formationVsLabel.AutoWidth = true;
        _formationVsLabel.SingleLine = true;
        _formationVsLabel.DefaultColorRgb = 0xFFFFFF;
        _formationVsLabel.EdgeColorRgb = 0x1A120B;
        _formationVsLabel.EdgeLen = 1;
        _formationVsLabel.Interactive = false;
        _tableFormationFooter.AddChild(_formationVsLabel);
        _formationVsLabel.SetContent("VS");

        _formationEnemyLabel = CreateFormationClickableLabel("FormationEnemyLabel", 0xF81D1D, 2);
        _tableFormationFooter.AddChild(_formationEnemyLabel);

        _formationCounterLabel = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        _formationCounterLabel.Name = "FormationCounterLabel";
        _formationCounterLabel.FontSize = 16;
        // Unlike the auto-width, single-line VS label, the counter label keeps a fixed width and
        // may wrap onto several lines.
        _formationCounterLabel.AutoWidth = false;
        _formationCounterLabel.SingleLine = false;
        _formationCounterLabel.DefaultColorRgb = 0xFFFFFF;
        _formationCounterLabel.EdgeColorRgb = 0x1A120B;
        _formationCounterLabel.EdgeLen = 1;
        _formationCounterLabel.Interactive = false;
        _tableFormationFooter.AddChild(_formationCounterLabel);
    }

    /// <summary>
    /// Runs when the sweep effect finishes. It hides the effect and clears the focus unit.
    /// Per-frame processing stays on only while slots are still moving, a sweep is queued, or
    /// preview ghosts need pulsing.
    /// </summary>
    private void OnVxTurnFinished()
    {
        if (_vxTurn != null && GodotObject.IsInstanceValid(_vxTurn))
            _vxTurn.Visible = false;
        _focusSweepUnitNumber = 0;
        SetProcess(IsAnimatingPositions || _pendingSweepUnitNumber > 0 || _activeGhostCount > 0);
    }

    /// <summary>
    /// Rebuilds _latestUnits in display order, relayouts, and then decides the turn sweep for the
    /// first alive current actor. When forceSweep is set, the sweep replays even if that focus unit
    /// has not changed since the last call.
    /// </summary>
    public void UpdateUnits(int currentRound, IReadOnlyList<UnitEntry> units, bool forceSweep = false)
    {
        // Rounds below 1 are stored as 1. RecordUnitAction stamps new records with this value.
        _currentRound = Math.Max(1, currentRound);
        _latestUnits.Clear();
        int nextFocusUnitNumber = 0;
        if (units != null)
        {
            // Each entry keeps its input index as a final tiebreaker, because List.Sort is not a
            // stable sort.
            var snapshot = new List<(UnitEntry Unit, int Order)>(units.Count);
            for (int i = 0; i < units.Count; i++)
            {
                UnitEntry unit = units[i];
                if (unit == null || unit.IsHidden)
                    continue;
                snapshot.Add((unit, i));
            }

            // Alive current actors come first, then higher ActionRatio, then input order. For
            // example, A (current actor, ratio 0.2), B (0.9, index 3) and C (0.9, index 5) end up
            // ordered A, B, C.
            snapshot.Sort((a, b) =>
            {
                int aCurrent = (a.Unit.IsCurrentActor && a.Unit.IsAlive) ? 1 : 0;
                int bCurrent = (b.Unit.IsCurrentActor && b.Unit.IsAlive) ? 1 : 0;
                int cmp = bCurrent.CompareTo(aCurrent);
                if (cmp != 0)
                    return cmp;

                cmp = b.Unit.ActionRatio.CompareTo(a.Unit.ActionRatio);
                if (cmp != 0)
                    return cmp;

                return a.Order.CompareTo(b.Order);
            });

            for (int i = 0; i < snapshot.Count; i++)
            {
                UnitEntry unit = snapshot[i].Unit;
                _latestUnits.Add(unit);
                // Because of the sort, the first match is an alive current actor. If several
                // exist, it is the one with the highest ratio.
                if (nextFocusUnitNumber == 0 && unit.IsCurrentActor && unit.IsAlive)
                    nextFocusUnitNumber = unit.UnitNumber;
            }
        }

        // IsAnimatingPositions is read only after this relayout call, so the sweep decision below
        // uses the state left by it.
        RelayoutChromeAndRows();

        bool focusChanged = nextFocusUnitNumber > 0 &&
            nextFocusUnitNumber != _lastFocusUnitNumber;
        bool shouldSweep = nextFocusUnitNumber > 0 && (focusChanged || forceSweep);
        bool animatingBeforeQueue = IsAnimatingPositions;
        // There are four cases. With no focus, the sweep stops and the queue is cleared. With a
        // new or forced focus, the sweep is queued or played. While slots are moving with no new
        // focus, a visible sweep is hidden. Otherwise a queued sweep for the same unit plays now.
        if (nextFocusUnitNumber <= 0)
        {
            _pendingSweepUnitNumber = 0;
            StopFocusTurnSweep();
        }
        else if (shouldSweep)
        {
            // While slots are still moving, the sweep waits for _Process to see the motion end.
            // This way it is placed at the unit's final position rather than partway through the
            // move.
            if (animatingBeforeQueue)
            {
                StopFocusTurnSweep();
                _pendingSweepUnitNumber = nextFocusUnitNumber;
                SetProcess(true);
            }
            else
            {
                _pendingSweepUnitNumber = 0;
                PlayFocusTurnSweep(nextFocusUnitNumber);
            }
        }
        else if (animatingBeforeQueue)
        {
            if (_vxTurn != null && GodotObject.IsInstanceValid(_vxTurn) && _vxTurn.Visible)
                StopFocusTurnSweep();
            // Only an existing queue is retargeted to the current focus; a new one is not created
            // here.
            if (_pendingSweepUnitNumber > 0)
                _pendingSweepUnitNumber = nextFocusUnitNumber;
        }
        else if (_pendingSweepUnitNumber > 0 && _pendingSweepUnitNumber == nextFocusUnitNumber)
        {
            _pendingSweepUnitNumber = 0;
            PlayFocusTurnSweep(nextFocusUnitNumber);
        }

        // Stored so the next call can tell whether the focus changed.
        _lastFocusUnitNumber = nextFocusUnitNumber;
    }

    /// <summary>
    /// Wraps one action into a record and stamps it with the current round; null strings become
    /// empty. Actor number 0 is ignored.
    /// </summary>
    public void RecordUnitAction(
        int actorNumber,
        string actionKind,
        string skillOrItemId,
        string actionName,
        int targetNumber,
        bool targetIsAlly = false,
        string targetModelKey = null,
        string targetName = null,
        int targetSlot = 0)
    {
        if (actorNumber == 0)
            return;
        var record = new UnitActionRecord(
            actorNumber,
            actionKind ?? string.Empty,
            skillOrItemId ?? string.Empty,
            actionName ?? string.Empty,
            targetNumber,
            targetIsAlly,
            targetModelKey ?? string.Empty,
            targetName ?? string.Empty,
            _currentRound,
            targetSlot);
        RecordUnitActions(actorNumber, new[] { record });
    }

    public void RecordUnitActions(int actorNumber, IReadOnlyList<UnitActionRecord> records)
    {
        if (actorNumber == 0 || records == null || records.Count == 0)
            return;
        // Only the last four records are kept. With 6 records, start = 2, so indices 2 to 5
        // survive and null entries among them are skipped.
        int start = records.Count > 4 ? records.Count - 4 : 0;
        var normalized = new List<UnitActionRecord>(Math.Min(4, records.Count));
        for (int i = start; i < records.Count; i++)
        {
            UnitActionRecord record = records[i];
            if (record == null)
                continue;
            normalized.Add(NormalizeActionRecord(actorNumber, record));
        }
        if (normalized.Count == 0)
            return;
        // Replaces the actor's earlier history instead of appending to it.
        _actionRecords[actorNumber] = normalized;
        // Updates only the first visible row bound to this actor. Hidden pooled rows are skipped.
        for (int i = 0; i < _rowPool.Count; i++)
        {
            RowSlot slot = _rowPool[i];
            if (!slot.Root.Visible || slot.BoundUnit?.UnitNumber != actorNumber)
                continue;
            ApplyActionRecordToSlot(slot, slot.BoundUnit, normalized, false);
            break;
        }

        // The table is rebuilt only while it is shown.
        if (_tableVisible)
            RefreshProgressTable();
    }

    /// <summary>
    /// Copies a record, filling any missing target model key, name, ally flag and slot from the
    /// matching unit in _latestUnits. A round of 0 or less is replaced by the current round.
    /// </summary>
    private UnitActionRecord NormalizeActionRecord(int actorNumber, UnitActionRecord raw)
    {
        string targetModelKey = raw.TargetModelKey ?? string.Empty;
        string targetName = raw.TargetName ?? string.Empty;
        bool targetIsAlly = raw.TargetIsAlly;
        int targetSlot = raw.TargetSlot;
        if (raw.TargetNumber > 0)
        {
            // _latestUnits excludes null and hidden units, so a hidden target is never found here
            // and keeps its raw fields.
            for (int i = 0; i < _latestUnits.Count; i++)
            {
                UnitEntry unit = _latestUnits[i];
                if (unit.UnitNumber != raw.TargetNumber)
                    continue;
                if (string.IsNullOrEmpty(targetModelKey))
                    targetModelKey = unit.ModelKey;
                if (string.IsNullOrEmpty(targetName))
                    targetName = unit.UnitName;
                // When the target is found, the ally flag always comes from the unit, overriding
                // the raw value.
                targetIsAlly = !unit.IsEnemy;
                // The slot is chosen in this order: a positive raw slot, then the unit's positive
                // FormationSlot, then the target number. For example, raw slot 0, FormationSlot 0
                // and target 7 give slot 7.
                if (targetSlot <= 0)
                    targetSlot = unit.FormationSlot > 0 ? unit.FormationSlot : raw.TargetNumber;
                break;
            }
            // Covers targets that were not found in _latestUnits.
            if (targetSlot <= 0)
                targetSlot = raw.TargetNumber;
        }

        return new UnitActionRecord(
            actorNumber,
            raw.ActionKind ?? string.Empty,
            raw.SkillOrItemId ?? string.Empty,
            raw.ActionName ?? string.Empty,
            raw.TargetNumber,
            targetIsAlly,
            targetModelKey,
            targetName,
            raw.Round > 0 ? raw.Round : _currentRound,
            targetSlot);
    }

    /// <summary>
    /// Returns the bar to its starting state and hides it. This covers units, action histories,
    /// motions, preview, runway geometry, table visibility, formation data, sweep state and hover
    /// state. Processing is also turned off.
    /// </summary>
    public void ClearForExit()
    {
        _latestUnits.Clear();
        _actionRecords.Clear();
        _unitMotions.Clear();
        _activeUnitNumbers.Clear();
        ClearPreviewVisuals();
        _previewEntries.Clear();
        _previewUncertain = false;
        _previewTargetUnitNumber = 0;
        _zeroDividerVisible = false;
        PosRunwayBottomY = 0f;
        ZeroDividerY = 0f;
        NegRunwayTopY = 0f;
        PosRunwayLeftX = 0f;
        ZeroDividerX = 0f;
        NegRunwayRightX = 0f;
        ActionPointX = 0f;
        _previewPulseElapsed = 0f;
        _tablePinned = false;
        _eKeyTableHeld = false;
        _tableVisible = false;
        _formationData = null;
        _onFormationSideClicked = null;
        FormationSummaryText = string.Empty;
        HideFormationSideDetail();
        _tableScroll?.ScrollToOffset(0f);
        if (_tablePanel != null)
        {
            _tablePanel.Visible = false;
            _tablePanel.BlockInput = false;
        }
        if (_tableFormationDivider != null)
            _tableFormationDivider.Visible = false;
        if (_tableFormationFooter != null)
            _tableFormationFooter.Visible = false;
        if (_zeroDividerLine != null)
            _zeroDividerLine.Visible = false;
        if (_runwayBar != null)
            _runwayBar.Visible = false;
        if (_negRunwayBar != null)
            _negRunwayBar.Visible = false;
        _currentRound = 1;
        _lastFocusUnitNumber = 0;
        _focusSweepUnitNumber = 0;
        _pendingSweepUnitNumber = 0;
        _lastPosRunwaySpan = 0;
        _lastNegRunwaySpan = 0;
        StopFocusTurnSweep();
        // The tooltip is hidden only when a command was hovered, so a tooltip owned by something
        // else is left alone.
        if (_hoveredCmdIdx >= 0 || _hoveredTableCmdIdx >= 0)
        {
            _hoveredCmdIdx = -1;
            _hoveredTableCmdIdx = -1;
            _hoveredTableCmdUnitNumber = 0;
            _hoveredTableCmdSig = string.Empty;
            TooltipManager.Instance?.HideTooltip();
        }

        // Pooled rows are not freed. They are hidden and unbound so later layouts can reuse them.
        for (int i = 0; i < _rowPool.Count; i++)
        {
            _rowPool[i].Root.Visible = false;
            _rowPool[i].BoundUnit = null;
            _rowPool[i].PreviewBorder.Visible = false;
        }
        for (int i = 0; i < _tableRowPool.Count; i++)
        {
            _tableRowPool[i].Root.Visible = false;
            _tableRowPool[i].BoundUnit = null;
        }
        SetProcess(false);
        Visible = false;
    }

    /// <summary>
    /// Drops highlight and ghost tracking and hides every row's preview border and ratio or preview
    /// label, plus every ghost and its link line and arrow. Resetting _activeGhostCount to zero
    /// stops the pulse in _Process.
    /// </summary>
    private void ClearPreviewVisuals()
    {
        _activeHighlightUnits.Clear();
        _activeGhostsByUnit.Clear();
        _activeGhostCount = 0;
        _activeLinkCount = 0;

        for (int i = 0; i < _rowPool.Count; i++)
        {
            _rowPool[i].PreviewBorder.Visible = false;
            _rowPool[i].RatioOrPreviewLabel.Visible = false;
        }
        for (int i = 0; i < _ghostPool.Count; i++)
        {
            _ghostPool[i].LinkLine.Visible = false;
            _ghostPool[i].LinkArrow.Visible = false;
            _ghostPool[i].GhostRoot.Visible = false;
            _ghostPool[i].UnitNumber = 0;
        }
    }
    /// <summary>
    /// Entries are keyed by unit number, so a later duplicate overwrites an earlier one. A null or
    /// failed preview leaves no entries and no target, yet IsUncertain is still taken from any
    /// non-null preview.
    /// </summary>
    public void SetOrderPreview(
        BattleActionBarPreviewResponseDto preview,
        int hoveredTargetUnitNumber = 0)
    {
        _previewEntries.Clear();
        _previewUncertain = preview?.IsUncertain == true;
        _previewTargetUnitNumber = preview?.Success == true && hoveredTargetUnitNumber > 0
            ? hoveredTargetUnitNumber
            : 0;

        if (preview?.Success == true && preview.Entries != null)
        {
            foreach (BattleActionBarPreviewEntryDto entry in preview.Entries)
            {
                if (entry != null && entry.UnitNumber != 0)
                    _previewEntries[entry.UnitNumber] = entry;
            }
        }

        // Restarts the link pulse from its starting phase for each new preview.
        _previewPulseElapsed = 0f;
        RelayoutChromeAndRows();
    }

    /// <summary>
    /// Returns early when nothing preview-related is set or shown, which avoids a needless
    /// relayout.
    /// </summary>
    public void ClearOrderPreview()
    {
        bool hadPreviewVisuals = _previewEntries.Count > 0 || _previewUncertain || _previewTargetUnitNumber != 0
            || _activeGhostCount != 0 || _activeHighlightUnits.Count > 0;
        if (!hadPreviewVisuals)
            return;

        _previewEntries.Clear();
        _previewUncertain = false;
        _previewTargetUnitNumber = 0;
        _previewPulseElapsed = 0f;
        RelayoutChromeAndRows();
    }
    public override void _Process(double delta)
    {
        // A negative delta counts as 0. With zero delta, motions do not advance and the animating
        // flag is taken from IsAnimatingPositions instead.
        float d = (float)Math.Max(0.0, delta);

        bool animating = false;
        if (d > 0f)
        {
            foreach (SlotMotionState motion in _unitMotions.Values)
            {
                if (!motion.IsAnimating)
                    continue;
                motion.Elapsed = Math.Min(motion.Duration, motion.Elapsed + d);
                float t = motion.Duration > 0f
                    ? Math.Clamp(motion.Elapsed / motion.Duration, 0f, 1f)
                    : 1f;
                float u = 1f - t;
                // Cubic ease-out: at t = 0.5, u = 0.5 and eased = 1 - 0.125 = 0.875 of the
                // distance.
                float eased = 1f - u * u * u;
                motion.CurrentPos = Mathf.Lerp(motion.StartPos, motion.TargetPos, eased);
                // Snaps exactly to the target on the last step, so float error leaves no drift.
                if (t >= 1f)
                {
                    motion.CurrentPos = motion.TargetPos;
                    motion.IsAnimating = false;
                }
                else
                {
                    animating = true;
                }
            }
        }
        else
        {
            animating = IsAnimatingPositions;
        }

        // The motion value is a slot's x in horizontal mode and its y otherwise. Rows whose unit
        // has no motion entry keep their position.
        bool horizontal = IsHorizontalMode;
        for (int i = 0; i < _rowPool.Count; i++)
        {
            RowSlot slot = _rowPool[i];
            if (!slot.Root.Visible || slot.BoundUnit == null)
                continue;
            if (!_unitMotions.TryGetValue(slot.BoundUnit.UnitNumber, out SlotMotionState motion))
                continue;
            slot.Root.Position = horizontal
                ? OfficialSkinPresets.Vec(motion.CurrentPos, 0f)
                : OfficialSkinPresets.Vec(0f, motion.CurrentPos);
        }

        // A queued sweep fires once motion has stopped, and only if its unit is still the focus.
        // Otherwise it is dropped.
        if (!animating && _pendingSweepUnitNumber > 0)
        {
            int pending = _pendingSweepUnitNumber;
            _pendingSweepUnitNumber = 0;
            if (pending == _lastFocusUnitNumber)
                PlayFocusTurnSweep(pending);
        }

        bool sweepVisible = _vxTurn != null && GodotObject.IsInstanceValid(_vxTurn) && _vxTurn.Visible;
        if (sweepVisible)
            UpdateFocusSweepPosition();

        bool previewActive = _activeGhostCount > 0;
        if (previewActive)
        {
            _previewPulseElapsed += d;
            // The pulse factor swings between 0.10 and 1.00 at PreviewPulseSpeed.
            float pulse = 0.55f + 0.45f * MathF.Sin(_previewPulseElapsed * PreviewPulseSpeed);
            Color pulseColor = ClassicColorRules.With(ClassicColorRules.PRICE_GOLD, pulse);
            for (int i = 0; i < _activeGhostCount && i < _ghostPool.Count; i++)
            {
                PreviewGhostSlot ghost = _ghostPool[i];
                // Link geometry follows the ghost's unit along its current, possibly still
                // animating, slot position.
                if (ghost.UnitNumber > 0 && _unitMotions.TryGetValue(ghost.UnitNumber, out SlotMotionState motion))
                    UpdatePreviewLinkGeometry(ghost, motion.CurrentPos);
                if (ghost.LinkLine.Visible)
                    ghost.LinkLine.Modulate = pulseColor;
                if (ghost.LinkArrow.Visible)
                    ghost.LinkArrow.Modulate = pulseColor;
            }
        }

        // Processing turns off only when no motion, visible sweep, queued sweep or preview ghost
        // remains.
        if (!animating && !sweepVisible && _pendingSweepUnitNumber <= 0 && !previewActive)
            SetProcess(false);
    }
    /// <summary>
    /// In bottom mode, the focus avatar sits at y = 26 and the others at 20. Otherwise the focus
    /// sits at 2 and the others at 10.
    /// </summary>
    private float ResolveHorizontalAvatarY(bool isFocusSlot) => _positionMode == BattleActionBarPosition.Bottom
        ? 20f + (isFocusSlot ? 6f : 0f)
        : 10f - (isFocusSlot ? 8f : 0f);
    /// <summary>
    /// Puts one character per line, so "AB" becomes "A\nB". Null, empty and one-character strings
    /// are returned unchanged.
    /// </summary>
    private static string FormatVerticalSchoolText(string shortSchool)
    {
        if (string.IsNullOrEmpty(shortSchool) || shortSchool.Length <= 1)
            return shortSchool;
        return string.Join("\n", shortSchool.ToCharArray());
    }

    /// <summary>
    /// Positive ratios map between the top inset and the zero line, negative ones between the zero
    /// line and the bottom, and the result is offset by 19. For example, barH 200, zeroCenterY 130
    /// and ratio 0.5 give 67 + 0.5 * 63 = 98.5, which returns 79.5. The focus slot is always at 0.
    /// </summary>
    private static float RatioToSlotY(float ratio, float barH, float zeroCenterY, bool isFocusSlot = false)
    {
        if (isFocusSlot)
            return 0f;
        float h = Math.Max(124f, barH);
        float ratioClamped = Math.Clamp(ratio, -1f, 1f);
        const float topInset = 67f;
        float zeroCenter = Math.Clamp(
            zeroCenterY,
            topInset + 1f,
            Math.Max(topInset + 2f, h - 19f - 1f));
        float bottomInset = Math.Max(zeroCenter + 1f, h - 19f);
        float targetY = ratioClamped >= 0f
            ? topInset + (1f - ratioClamped) * (zeroCenter - topInset)
            : zeroCenter + (-ratioClamped) * (bottomInset - zeroCenter);
        return targetY - 19f;
    }

    /// <summary>
    /// Positive ratios map right of the zero line and negative ones left of it, offset by half a
    /// frame. For example, frameDim 40, posRight 400, zeroCenterX 200 and ratio 0.5 give rightInset
    /// 380, so targetX = 290 and the result is 270. The focus slot sits at actionPointX.
    /// </summary>
    private static float RatioToSlotX(float ratio, float frameDim, float actionPointX, float posRight, float zeroCenterX, bool isFocusSlot = false)
    {
        if (isFocusSlot)
            return actionPointX;
        float right = Math.Max(frameDim * 2f, posRight);
        float ratioClamped = Math.Clamp(ratio, -1f, 1f);
        float leftInset = frameDim * 0.5f;
        float zeroCenter = Math.Clamp(
            zeroCenterX,
            leftInset + 1f,
            Math.Max(leftInset + 2f, right - frameDim * 0.5f - 1f));
        float rightInset = Math.Max(zeroCenter + 1f, right - frameDim * 0.5f);
        float targetX = ratioClamped >= 0f
            ? zeroCenter + ratioClamped * (rightInset - zeroCenter)
            : zeroCenter + ratioClamped * (zeroCenter - leftInset);
        return targetX - frameDim * 0.5f;
    }

    /// <summary>
    /// Clears the focus unit before stopping, so UpdateFocusSweepPosition does nothing until the
    /// next play.
    /// </summary>
    private void StopFocusTurnSweep()
    {
        _focusSweepUnitNumber = 0;
        if (_vxTurn != null && GodotObject.IsInstanceValid(_vxTurn))
        {
            _vxTurn.Stop(true);
            _vxTurn.Visible = false;
        }
    }

    /// <summary>
    /// Does nothing while the bar is hidden or no sweep spec is set. Frames are bound once, on the
    /// first play, using the mode active at that time, and the flag is set even when no frames came
    /// back. The effect is sized to a square of _currentFrameDim.
    /// </summary>
    private void PlayFocusTurnSweep(int focusUnitNumber)
    {
        if (!Visible || _vxTurn == null || string.IsNullOrEmpty(_specVxTurn))
            return;

        if (!_sweepFramesBound)
        {
            ImageTexture[] frames = IsHorizontalMode
                ? OfficialBattleAssetResolver.GetAvatarFittedTurnSweepFrames(_specVxTurn)
                : OfficialBattleAssetResolver.GetHorizontalTurnSweepFrames(_specVxTurn);
            if (frames.Length > 0)
                _vxTurn.SetRuntimeFrames(frames);
            _sweepFramesBound = true;
        }

        _focusSweepUnitNumber = focusUnitNumber;
        _vxTurn.PlayerSize = OfficialSkinPresets.Vec(_currentFrameDim, _currentFrameDim);
        UpdateFocusSweepPosition();
        _vxTurn.Visible = true;
        _vxTurn.PlayOnce();
        SetProcess(true);
    }

    /// <summary>
    /// Horizontal mode puts the sweep at the unit's current x and the focus avatar's y. Vertical
    /// mode uses a fixed x of 28 and the unit's current y. Nothing moves if the unit has no motion
    /// entry.
    /// </summary>
    private void UpdateFocusSweepPosition()
    {
        if (_vxTurn == null || !GodotObject.IsInstanceValid(_vxTurn) || _focusSweepUnitNumber <= 0)
            return;
        if (!_unitMotions.TryGetValue(_focusSweepUnitNumber, out SlotMotionState motion))
            return;

        float x;
        float y;
        if (IsHorizontalMode)
        {
            x = motion.CurrentPos;
            y = ResolveHorizontalAvatarY(true);
        }
        else
        {
            x = 28f;
            y = motion.CurrentPos;
        }
        OfficialSkinPresets.ApplyBox(_vxTurn, x, y, _currentFrameDim, _currentFrameDim);
    }

    /// <summary>
    /// Leaves a 26 px margin below, plus a 6 px gap, above a bar of BottomBarHeight. The result
    /// never goes above y = 16.
    /// </summary>
    public static float ComputeBottomBarTopY(float gameH)
    {
        float anchorBottomY = gameH - 26f;
        return Math.Max(16f, anchorBottomY - 6f - BottomBarHeight);
    }

    /// <summary>
    /// Places a notice 12 px above the bottom bar's top. Heights below 16 count as 16, and the
    /// result never goes above y = 16.
    /// </summary>
    public static float ComputeCastNoticeMaxY(float gameH, float noticeHeight)
    {
        float heightSafe = Math.Max(16f, noticeHeight);
        return Math.Max(16f, ComputeBottomBarTopY(gameH) - 12f - heightSafe);
    }
}
