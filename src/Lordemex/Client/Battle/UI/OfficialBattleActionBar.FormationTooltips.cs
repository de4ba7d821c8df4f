/*
 * Lays out the formation footer of the battle action bar, builds the per-side formation detail
 * tooltip, and produces the hover tooltips for a unit's recorded actions. Formation methods read
 * the shared _formationData and keep at most one detail tooltip in _formationDetailTooltip, which
 * ShowFormationSideDetail replaces by first calling HideFormationSideDetail. Action tooltips read
 * _actionRecords and _latestUnits and are shown through TooltipManager. Two hover indices, one per
 * row pool, decide when leaving a command cell may hide the shared tooltip. The remaining static
 * helpers create configured kit nodes, and every formation cell is attached to its parent before
 * it is measured.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Godot;
using DORSAREN.Client.Services;
using DORSAREN.UI.OfficialKit;
using Lordemex.Client.UI;

namespace Lordemex.Client.Battle.UI;

public partial class OfficialBattleActionBar : Godot.Control
{
    /// <summary>
    /// Places the ally label, the VS label and the enemy label, then the counter line, inside a
    /// width of innerW and returns the total height used. It also sets FormationSummaryText.
    /// Layouts are tried from widest to narrowest: one row, then two rows, then three rows.
    /// </summary>
    private float LayoutFormationFooter(float innerW)
    {
        // If the data or any of the four labels is missing, nothing is placed, the summary text is
        // cleared and 0 is returned, so the caller reserves no height.
        if (_formationData == null || _formationAllyLabel == null || _formationVsLabel == null || _formationEnemyLabel == null || _formationCounterLabel == null)
        {
            FormationSummaryText = string.Empty;
            return 0;
        }

        // A missing summary or side gives level 0. Side1 feeds the ally tag and Side2 the enemy
        // tag.
        int attackLevel = _formationData.Summary?.Side1?.FormationLevel ?? 0;
        int defenseLevel = _formationData.Summary?.Side2?.FormationLevel ?? 0;
        string allyText = "我方" + FormatFormationSideTag(_formationData.Side1, attackLevel);
        string enemyText = "对方" + FormatFormationSideTag(_formationData.Side2, defenseLevel);

        _formationAllyLabel.SetContent(allyText);
        _formationVsLabel.SetContent("VS");
        _formationEnemyLabel.SetContent(enemyText);

        const float gap = 6f;
        // Widths are read after SetContent so they reflect the new text. The fallbacks of 32, 24
        // and 32 apply only when a label has no Display.
        var allyW = _formationAllyLabel.Display?.ContentWidth ?? 32f;
        var vsW = _formationVsLabel.Display?.ContentWidth ?? 24f;
        var enemyW = _formationEnemyLabel.Display?.ContentWidth ?? 32f;
        // Heights are clamped to at least 20 so that an empty or unmeasured label never collapses
        // its row.
        var allyH = Math.Max(20f, _formationAllyLabel.Display?.ContentHeight ?? 20f);
        var vsH = Math.Max(20f, _formationVsLabel.Display?.ContentHeight ?? 20f);
        var enemyH = Math.Max(20f, _formationEnemyLabel.Display?.ContentHeight ?? 20f);
        var rowH = Math.Max(allyH, Math.Max(vsH, enemyH));
        var lineTotalW = allyW + gap + vsW + gap + enemyW;
        float headerBottom;

        // Case 1 puts all three labels on one centred row. For example, with innerW 300 and widths
        // 80, 24 and 80, the total is 80+6+24+6+80=196. That gives startX round(52)=52, VS at 138
        // and the enemy label at 168.
        if (lineTotalW <= innerW)
        {
            var startX = MathF.Round((innerW - lineTotalW) * 0.5f);
            OfficialSkinPresets.ApplyBox(_formationAllyLabel, startX, 0f, allyW, rowH);
            startX += allyW + gap;
            OfficialSkinPresets.ApplyBox(_formationVsLabel, startX, 0f, vsW, rowH);
            startX += vsW + gap;
            OfficialSkinPresets.ApplyBox(_formationEnemyLabel, startX, 0f, enemyW, rowH);
            // The 4px added under the header separates it from the counter line below.
            headerBottom = rowH + 4f;
        }
        else if (allyW + gap + vsW <= innerW)
        {
            // Case 2 keeps the ally and VS labels on a centred first row. The enemy label moves to
            // its own centred row 2px lower, with its width clipped to innerW.
            var rowTotalW = allyW + gap + vsW;
            var startX = MathF.Round(Math.Max(0f, (innerW - rowTotalW) * 0.5f));
            OfficialSkinPresets.ApplyBox(_formationAllyLabel, startX, 0f, allyW, rowH);
            OfficialSkinPresets.ApplyBox(_formationVsLabel, startX + allyW + gap, 0f, vsW, rowH);
            var secondY = rowH + 2f;
            var enemyLineW = Math.Min(enemyW, innerW);
            var enemyX = MathF.Round(Math.Max(0f, (innerW - enemyLineW) * 0.5f));
            OfficialSkinPresets.ApplyBox(_formationEnemyLabel, enemyX, secondY, enemyLineW, enemyH);
            headerBottom = secondY + enemyH + 4f;
        }
        else
        {
            // Case 3 applies when even ally plus VS is too wide. The ally label sits alone on the
            // first row, clipped to innerW. VS and the enemy label share a second row if they fit
            // together.
            var allyX = MathF.Round(Math.Max(0f, (innerW - Math.Min(allyW, innerW)) * 0.5f));
            OfficialSkinPresets.ApplyBox(_formationAllyLabel, allyX, 0f, Math.Min(allyW, innerW), allyH);
            var secondY = allyH + 2f;
            var rowTotalW = vsW + gap + enemyW;
            if (rowTotalW <= innerW)
            {
                var startX = MathF.Round(Math.Max(0f, (innerW - rowTotalW) * 0.5f));
                OfficialSkinPresets.ApplyBox(_formationVsLabel, startX, secondY, vsW, rowH);
                OfficialSkinPresets.ApplyBox(_formationEnemyLabel, startX + vsW + gap, secondY, enemyW, rowH);
                headerBottom = secondY + rowH + 4f;
            }
            else
            {
                // In the last fallback, VS and the enemy label each get their own centred row,
                // clipped to innerW, with 2px between rows.
                var vsLineW = Math.Min(vsW, innerW);
                var vsX = MathF.Round(Math.Max(0f, (innerW - vsLineW) * 0.5f));
                OfficialSkinPresets.ApplyBox(_formationVsLabel, vsX, secondY, vsLineW, vsH);
                var thirdLine = secondY + vsH + 2f;
                var enemyLineW2 = Math.Min(enemyW, innerW);
                var enemyX2 = MathF.Round(Math.Max(0f, (innerW - enemyLineW2) * 0.5f));
                OfficialSkinPresets.ApplyBox(_formationEnemyLabel, enemyX2, thirdLine, enemyLineW2, enemyH);
                headerBottom = thirdLine + enemyH + 4f;
            }
        }

        // The counter colour comes from Side1's relation only. A positive value, a negative value
        // and zero each select a different fixed RGB value.
        var side1ForCounter = _formationData.Summary?.Side1;
        int counterRelation = side1ForCounter?.CounterRelation ?? 0;
        int counterColor = counterRelation > 0
            ? 0x6DF33A
            : counterRelation < 0 ? 0xF81D1D : 0xFFFFFF;
        const float counterH = 20f;
        // Counter text that is null, empty or whitespace only is replaced by the fixed literal.
        var counterText = !string.IsNullOrWhiteSpace(side1ForCounter?.CounterText)
            ? side1ForCounter!.CounterText
            : "克制效果：无克制";
        _formationCounterLabel.DefaultColorRgb = counterColor;
        // BoundHeight is reset and the box is first applied with the default 20px height so the
        // text can lay out at full width. After measuring, the box is applied again with the
        // measured height, so counter text taller than 20px increases the returned height.
        _formationCounterLabel.BoundHeight = 0f;
        OfficialSkinPresets.ApplyBox(_formationCounterLabel, 0f, headerBottom, innerW, counterH);
        _formationCounterLabel.SetContent(counterText);
        var counterRh = Math.Max(counterH, _formationCounterLabel.Display?.ContentHeight ?? counterH);
        OfficialSkinPresets.ApplyBox(_formationCounterLabel, 0f, headerBottom, innerW, counterRh);
        // For example, a single header row of height 20 gives headerBottom 24. With a 20px counter
        // line, the method returns 44.
        FormationSummaryText = $"{allyText} VS {enemyText}\n{counterText}";
        return headerBottom + counterRh;
    }

    /// <summary>
    /// Builds a top-level nine-slice tooltip for one side: side 1 selects Side1, and any other
    /// value selects Side2. It shows a counter line above a table of positions 1 to 10, with unit
    /// names and per-slot attribute texts. The panel is sized to its content and placed near the
    /// anchor, inside the battle area.
    /// </summary>
    private void ShowFormationSideDetail(int side, Godot.Control anchor)
    {
        // Any previous tooltip is freed first, so only one detail tooltip exists at a time.
        HideFormationSideDetail();
        if (_formationData == null)
        {
            return;
        }

        var sideName = side == 1 ? _formationData.Side1 : _formationData.Side2;
        // The tooltip is a child of this control, but TopLevel lets it be placed by GlobalPosition
        // alone. ZIndex 500 draws it over the bar, and BlockInput false leaves the mouse free.
        _formationDetailTooltip = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "FormationDetailTooltip");
        _formationDetailTooltip.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/0b224fa4cf0a41aed58931e3f8c681f2a9f581a8007c4420f25ea897e63246f3.tp@官服原始_20261027_0b:0x0000032D:2944");
        _formationDetailTooltip.StretchFlag = 3;
        _formationDetailTooltip.PatchMargins = OfficialSkinPresets.OfficialTooltipPatch;
        _formationDetailTooltip.AlphaByte = 255;
        _formationDetailTooltip.BlockInput = false;
        _formationDetailTooltip.TopLevel = true;
        _formationDetailTooltip.ZIndex = 500;
        AddChild(_formationDetailTooltip);
        _formationDetailTooltip.RefreshVisual();

        var sideSummary = side == 1 ? _formationData.Summary?.Side1 : _formationData.Summary?.Side2;
        IReadOnlyList<string> attrHeaders = _formationData.Summary?.AttrHeaders ?? Array.Empty<string>();
        int counterRel = sideSummary?.CounterRelation ?? 0;
        int colorRgb = counterRel > 0
            ? 0x6DF33A
            : counterRel < 0 ? 0xF81D1D : 0xFFFFFF;
        // The level suffix is empty for the literal side name or when there is no summary. Level
        // 20 or higher adds the fixed percentage text. For example, level 20 gives " Lv.20(+30%)"
        // and level 5 gives " Lv.5".
        var levelSuffix = sideName == "普通" || sideSummary == null
            ? string.Empty
            : sideSummary.FormationLevel >= 20 ? $" Lv.{sideSummary.FormationLevel}(+30%)" : $" Lv.{sideSummary.FormationLevel}";
        // Unlike the footer, this check uses IsNullOrEmpty, so counter text made only of
        // whitespace is shown as it is.
        var counterText = !string.IsNullOrEmpty(sideSummary?.CounterText)
            ? sideSummary!.CounterText!
            : "【阵法：" + sideName + levelSuffix + "，无克制】";
        const float pad = 8f;
        const float topInset = 6f;

        var counterLabel = CreateFormationTooltipCell(_formationDetailTooltip, counterText, colorRgb);
        var ctw = counterLabel.Display?.ContentWidth ?? 190f;
        var cth = counterLabel.Display?.ContentHeight ?? 28f;
        OfficialSkinPresets.ApplyBox(counterLabel, pad, topInset, ctw, cth);

        // The grid has two fixed columns (position label and unit name), then one column per
        // attribute header. colMax records the widest cell of each column through the ref updates
        // in CreateAndMeasureFormationCell.
        var attrCols = attrHeaders.Count;
        var gridCols = 2 + attrCols;
        var grid = new List<OfficialRichText[]>();
        var colMax = new float[gridCols];
        var headerRow = new OfficialRichText[gridCols];
        headerRow[0] = CreateAndMeasureFormationCell(_formationDetailTooltip, "号位", false, ref colMax[0]);
        headerRow[1] = CreateAndMeasureFormationCell(_formationDetailTooltip, "单位", false, ref colMax[1]);
        for (var i = 0; i < attrCols; i++)
        {
            headerRow[2 + i] = CreateAndMeasureFormationCell(_formationDetailTooltip, attrHeaders[i], false, ref colMax[2 + i]);
        }

        grid.Add(headerRow);

        // Slot rows are keyed by Position. When two rows share a position, the later row
        // overwrites the earlier one.
        var slotBuffMap = new Dictionary<int, IReadOnlyList<string>>();
        if (sideSummary?.SlotRows != null)
        {
            foreach (var sr in sideSummary.SlotRows)
            {
                slotBuffMap[sr.Position] = sr.AttrTexts;
            }
        }

        // All ten positions are always listed. The first unit matching both side and position
        // supplies the name, and otherwise the placeholder "(空)" stays.
        for (var pos = 1; pos <= 10; pos++)
        {
            var name = "(空)";
            foreach (var u in _formationData.Units)
            {
                if (u.Side == side && u.Position == pos)
                {
                    name = u.Name;
                    break;
                }
            }

            slotBuffMap.TryGetValue(pos, out var buffTexts);
            var row = new OfficialRichText[gridCols];
            row[0] = CreateAndMeasureFormationCell(_formationDetailTooltip, $"{pos}号位", false, ref colMax[0]);
            row[1] = CreateAndMeasureFormationCell(_formationDetailTooltip, name, false, ref colMax[1]);
            for (var i = 0; i < attrCols; i++)
            {
                // A missing list, a list too short for this column, or an empty entry shows "-" in
                // the normal colour. Any real text is highlighted.
                var bt = buffTexts != null && i < buffTexts.Count && !string.IsNullOrEmpty(buffTexts[i])
                    ? buffTexts[i]
                    : "-";
                var hi = bt != "-";
                row[2 + i] = CreateAndMeasureFormationCell(_formationDetailTooltip, bt, hi, ref colMax[2 + i]);
            }

            grid.Add(row);
        }

        // The table starts 4px below the counter line.
        var curY = topInset + cth + 4f;
        const float colGap = 16f;
        var tableInnerW = 0f;
        // Column widths are summed with 16px gaps between columns but none after the last. For
        // example, columns of 40, 60 and 30 give 40+16+60+16+30=162.
        for (var i = 0; i < gridCols; i++)
        {
            tableInnerW += colMax[i] + (i < gridCols - 1 ? colGap : 0f);
        }

        // Each cell starts at a column x built from colMax plus gaps, so columns line up even
        // though each box keeps its own measured width. Each row advances by its tallest cell plus
        // 4px.
        for (var r = 0; r < grid.Count; r++)
        {
            var rowMaxH = 0f;
            var px = pad;
            for (var c = 0; c < gridCols; c++)
            {
                var cell = grid[r][c];
                var ch = cell.Display?.ContentHeight ?? 28f;
                var cw = cell.Display?.ContentWidth ?? colMax[c];
                OfficialSkinPresets.ApplyBox(cell, px, curY, cw, ch);
                if (ch > rowMaxH)
                {
                    rowMaxH = ch;
                }

                px += colMax[c] + colGap;
            }

            curY += rowMaxH + 4f;
        }

        // The panel is as wide as the larger of the counter line and the table, plus 8px padding
        // on each side. Its height drops the last row's trailing 4px and adds a bottom inset equal
        // to topInset.
        var innerW = Math.Max(ctw, tableInnerW);
        var panelW = innerW + pad * 2f;
        var panelH = curY - 4f + topInset;
        OfficialSkinPresets.ApplyBox(_formationDetailTooltip, 0f, 0f, panelW, panelH);
        _formationDetailTooltip.RefreshVisual();

        // x is clamped to stay 2px inside the battle width. For example, with bw 1280, panelW 300
        // and the anchor at x 1100, x becomes 978. y is 28px below the anchor, but flips to above
        // the anchor when the panel would pass the bottom edge, and never goes under 2.
        var bw = ResolveBattleAreaWidth();
        var bh = ResolveBattleAreaHeight();
        var px2 = Math.Clamp(anchor.GlobalPosition.X, 2f, Math.Max(2f, bw - panelW - 2f));
        var py2 = anchor.GlobalPosition.Y + 28f;
        if (py2 + panelH > bh - 2f)
        {
            py2 = Math.Max(2f, anchor.GlobalPosition.Y - panelH - 2f);
        }

        _formationDetailTooltip.GlobalPosition = OfficialSkinPresets.Vec(px2, py2);
    }

    /// <summary>
    /// Width prefers UIManager.GAME_W when it is positive. Otherwise it uses the viewport width
    /// when that is over 100, and otherwise 1280.
    /// </summary>
    private float ResolveBattleAreaWidth()
    {
        if (UIManager.GAME_W > 0)
        {
            return UIManager.GAME_W;
        }

        var vp = GetViewportRect().Size.X;
        return vp > 100f ? vp : 1280f;
    }

    /// <summary>
    /// Height uses the opposite order to width: the viewport height when over 100, then a positive
    /// UIManager.GAME_H, then 960.
    /// </summary>
    private float ResolveBattleAreaHeight()
    {
        var vp = GetViewportRect().Size.Y;
        if (vp > 100f)
        {
            return vp;
        }

        return UIManager.GAME_H > 0 ? UIManager.GAME_H : 960;
    }

    /// <summary>
    /// Only a still-valid node is queued for freeing. The field is cleared in every case, so a
    /// later Show starts from nothing.
    /// </summary>
    private void HideFormationSideDetail()
    {
        if (_formationDetailTooltip != null && GodotObject.IsInstanceValid(_formationDetailTooltip))
        {
            _formationDetailTooltip.QueueFree();
        }

        _formationDetailTooltip = null;
    }

    /// <summary>
    /// Creates a cell coloured by the highlight flag and raises the caller's column maximum through
    /// ref when the cell is wider. The fallback width is 28 when the cell has no Display.
    /// </summary>
    private static OfficialRichText CreateAndMeasureFormationCell(Godot.Control parent, string text, bool highlight, ref float maxColW)
    {
        var col = highlight ? 0xF81D1D : 0xF5EED8;
        var cell = CreateFormationTooltipCell(parent, text, col);
        var w = cell.Display?.ContentWidth ?? 28f;
        if (w > maxColW)
        {
            maxColW = w;
        }

        return cell;
    }

    /// <summary>
    /// Makes a 16px, single-line, auto-width, non-interactive cell with a 1px edge. The cell is
    /// added to parent before its content is set, and null text becomes empty.
    /// </summary>
    private static OfficialRichText CreateFormationTooltipCell(Godot.Control parent, string text, int colRgb)
    {
        var cell = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", null);
        cell.FontSize = 16;
        cell.AutoWidth = true;
        cell.SingleLine = true;
        cell.DefaultColorRgb = colRgb;
        cell.EdgeColorRgb = 0x1A120B;
        cell.EdgeLen = 1;
        cell.Interactive = false;
        parent.AddChild(cell);
        cell.SetContent(text ?? string.Empty);
        return cell;
    }

    /// <summary>
    /// The header uses the formation slot when it is positive, and the unit number otherwise. Own
    /// units get the subtitle plus a speed line in the body, while enemies get the subtitle only.
    /// The third tuple element is that speed line (empty for enemies). baseHeight is 3 or 2,
    /// matching the header plus the body lines.
    /// </summary>
    public static (string header, string body, string subtitle, int baseHeight) BuildTooltipContent(UnitEntry unit)
    {
        var campTag = unit.IsEnemy ? "[敌]" : "[我]";
        var categoryTag = OfficialBattleAssetResolver.ResolveUnitModelCategoryTag(unit.IsPet, unit.CharacterId, unit.PetId, unit.ModelKey, unit.School);
        var slotNum = unit.FormationSlot > 0 ? unit.FormationSlot : unit.UnitNumber;
        var header = $"{campTag}{categoryTag} {slotNum}号位 {unit.UnitName}";

        // The status reads as current only when the unit is both the current actor and alive. A
        // negative action count is shown as 0.
        var statusText = unit.IsCurrentActor && unit.IsAlive ? "当前行动" : "等待行动";
        var subtitle = $"{statusText}  已行动{Math.Max(0, unit.ActionCount)}次";
        var speedLine = !unit.IsEnemy ? $"当前速度: {unit.Speed}" : string.Empty;
        var body = (!unit.IsEnemy ? subtitle + "\n" + speedLine : subtitle);
        var baseHeight = !unit.IsEnemy ? 3 : 2;
        return (header, body, speedLine, baseHeight);
    }

    /// <summary>
    /// Returns the positive formation slot of the first unit in _latestUnits whose number matches.
    /// If that unit has no positive slot, or no unit matches, the number is returned unchanged.
    /// </summary>
    private int ResolveTargetSlot(int targetNumber)
    {
        for (var i = 0; i < _latestUnits.Count; i++)
        {
            var u = _latestUnits[i];
            if (u.UnitNumber != targetNumber)
            {
                continue;
            }

            return u.FormationSlot > 0 ? u.FormationSlot : targetNumber;
        }

        return targetNumber;
    }

    /// <summary>
    /// The action name falls back from ActionName to SkillOrItemId, then to a literal. For a
    /// targeted record without TargetSlot or TargetName, target 3 whose unit has slot 7 renders as
    /// "[name]--&gt;[7][7号位]".
    /// </summary>
    private string FormatActionHistoryLine(UnitActionRecord rec)
    {
        var name = !string.IsNullOrWhiteSpace(rec.ActionName) ? rec.ActionName : rec.SkillOrItemId;
        if (string.IsNullOrWhiteSpace(name))
        {
            name = "行动";
        }

        if (rec.TargetNumber > 0)
        {
            var slot = rec.TargetSlot > 0 ? rec.TargetSlot : ResolveTargetSlot(rec.TargetNumber);
            var tname = !string.IsNullOrWhiteSpace(rec.TargetName) ? rec.TargetName : $"{slot}号位";
            return $"[{name}]-->[{slot}][{tname}]";
        }

        return "[" + name + "]";
    }

    /// <summary>
    /// records must hold at least one entry, because records[^1] is read first. The head covers the
    /// count, the last record and the actor's camp. With more than one record, every record's
    /// fields are appended, separated by ';'.
    /// </summary>
    private static string BuildActionRecordsSignature(UnitEntry actor, IReadOnlyList<UnitActionRecord> records)
    {
        var last = records[^1];
        var head = $"{records.Count}|{last.ActorNumber}|{last.ActionKind}|{last.SkillOrItemId}|{last.ActionName}|{last.TargetNumber}|{last.TargetIsAlly}|{last.TargetModelKey}|{last.TargetName}|{actor.IsEnemy}";
        if (records.Count == 1)
        {
            return head;
        }

        var parts = new string[records.Count];
        for (var i = 0; i < records.Count; i++)
        {
            var r = records[i];
            parts[i] = $"{r.ActionKind}:{r.SkillOrItemId}:{r.ActionName}:{r.TargetNumber}:{r.TargetSlot}:{r.TargetName}";
        }

        return head + "#" + string.Join(";", parts);
    }

    /// <summary>
    /// Shows nothing when the unit has no records. Each line is measured on its colour-stripped
    /// text with the font at size 16, or at 16px per character when the font is missing. The card
    /// width is the widest line plus 40, clamped to the range 96 to 480.
    /// </summary>
    private void ShowActionHistoryTooltip(UnitEntry unit, Godot.Control anchorControl)
    {
        if (!_actionRecords.TryGetValue(unit.UnitNumber, out var records) || records.Count == 0)
        {
            return;
        }

        var font = OfficialKitAssets.GetFont("res://client/assets/fonts/official_client0_hkyt_w5.ttf");
        var lines = new string[records.Count];
        float maxW = 0f;
        for (var i = 0; i < records.Count; i++)
        {
            var line = FormatActionHistoryLine(records[i]);
            var plain = OfficialRichNameHelper.StripColorCodes(line);
            var w = font != null
                ? font.GetStringSize(plain, HorizontalAlignment.Left, -1f, 16).X
                : plain.Length * 16f;
            if (w > maxW)
            {
                maxW = w;
            }

            lines[i] = ClassicColorRules.Rich(ClassicColorRules.YELLOW, line);
        }

        var tooltip = OfficialSkinPresets.InstantiateKit<OfficialTooltipCard>("res://client/scripts/ui/official_kit/OfficialTooltipCard.tscn", null);
        tooltip.CardWidth = Math.Clamp(maxW + 40f, 96f, 480f);
        tooltip.ShowDivider = false;
        tooltip.ShowCloseButton = false;
        tooltip.TitleMarkup = string.Join("\n", lines);
        tooltip.SubtitleMarkup = string.Empty;
        tooltip.BodyMarkup = string.Empty;
        TooltipManager.Instance?.ShowTooltipAbove(tooltip, anchorControl.GetGlobalRect(), 6f);
    }

    /// <summary>
    /// Shows three title lines: the unit's camp, slot and name; the last recorded action; and that
    /// action's target. Only the most recent record is used, held in hasRecord.
    /// </summary>
    private void ShowTableActionTooltip(UnitEntry unit, Godot.Control anchorControl)
    {
        var hasRecord = _actionRecords.TryGetValue(unit.UnitNumber, out var records) && records.Count > 0
            ? records[^1]
            : null;

        var slotNum = unit.FormationSlot > 0 ? unit.FormationSlot : unit.UnitNumber;
        var campTag = unit.IsEnemy ? "[敌]" : "[我]";
        var namePrefix = $"{campTag} {slotNum}号位 ";
        var namePlain = namePrefix + OfficialRichNameHelper.StripColorCodes(unit.UnitName);
        var nameRich = ClassicColorRules.Rich(ClassicColorRules.PRICE_GOLD, namePrefix) + "#W" + OfficialRichNameHelper.WrapSafeRichSegment(unit.UnitName, 0xFFFFFF);

        string actionPlain;
        string actionRich;
        if (hasRecord != null)
        {
            // Uses the same name fallback chain as FormatActionHistoryLine. With no record, a
            // fixed literal in the label colour is shown instead.
            actionPlain = !string.IsNullOrWhiteSpace(hasRecord.ActionName) ? hasRecord.ActionName : hasRecord.SkillOrItemId;
            if (string.IsNullOrWhiteSpace(actionPlain))
            {
                actionPlain = "行动";
            }

            actionRich = ClassicColorRules.Rich(ClassicColorRules.YELLOW, actionPlain);
        }
        else
        {
            actionPlain = "暂无行动";
            actionRich = ClassicColorRules.Rich(ClassicColorRules.LABEL, actionPlain);
        }

        string targetPlain;
        string targetRich;
        // The target camp comes from TargetIsAlly rather than the actor's camp. The slot is
        // resolved the same way as in the history lines.
        if (hasRecord != null && hasRecord.TargetNumber > 0)
        {
            var tslot = hasRecord.TargetSlot > 0 ? hasRecord.TargetSlot : ResolveTargetSlot(hasRecord.TargetNumber);
            var tcamp = hasRecord.TargetIsAlly ? "[我]" : "[敌]";
            var tname = !string.IsNullOrWhiteSpace(hasRecord.TargetName) ? hasRecord.TargetName : $"{tslot}号位";
            var targetPrefix = $"{tcamp} {tslot}号位 ";
            targetPlain = targetPrefix + OfficialRichNameHelper.StripColorCodes(tname);
            targetRich = ClassicColorRules.Rich(ClassicColorRules.PRICE_GOLD, targetPrefix) + "#W" + OfficialRichNameHelper.WrapSafeRichSegment(tname, 0xFFFFFF);
        }
        else
        {
            targetPlain = "--";
            targetRich = ClassicColorRules.Rich(ClassicColorRules.LABEL, targetPlain);
        }

        var font = OfficialKitAssets.GetFont("res://client/assets/fonts/official_client0_hkyt_w5.ttf");
        // Widths are measured on the plain versions at size 18, because the rich versions carry
        // colour codes that would inflate the count. The same 40px padding and 96 to 480 clamp are
        // applied.
        var plainLines = new[] { namePlain, actionPlain, targetPlain };
        float maxW = 0;
        for (var i = 0; i < plainLines.Length; i++)
        {
            var line = plainLines[i];
            var w = font != null
                ? font.GetStringSize(line, HorizontalAlignment.Left, -1f, 18).X
                : line.Length * 18f;
            if (w > maxW)
            {
                maxW = w;
            }
        }

        const float horizontalPad = 40f;
        const float minW = 96f;
        const float maxWAllowed = 480f;
        var tooltipW = Math.Clamp(maxW + horizontalPad, minW, maxWAllowed);

        var tooltipTitle = string.Join("\n", new[] { nameRich, actionRich, targetRich });
        var tooltip = OfficialSkinPresets.InstantiateKit<OfficialTooltipCard>("res://client/scripts/ui/official_kit/OfficialTooltipCard.tscn", null);
        tooltip.CardWidth = tooltipW;
        tooltip.ShowDivider = false;
        tooltip.ShowCloseButton = false;
        tooltip.TitleMarkup = tooltipTitle;
        tooltip.SubtitleMarkup = string.Empty;
        tooltip.BodyMarkup = string.Empty;
        TooltipManager.Instance?.ShowTooltipAbove(tooltip, anchorControl.GetGlobalRect(), 6f);
    }

    /// <summary>
    /// An index outside the row pool is ignored. A row without a bound unit still records the hover
    /// but shows nothing.
    /// </summary>
    private void OnCmdMouseEntered(int idx)
    {
        if (idx < 0 || idx >= _rowPool.Count)
        {
            return;
        }

        _hoveredCmdIdx = idx;
        var r = _rowPool[idx];
        if (r.BoundUnit != null)
        {
            ShowActionHistoryTooltip(r.BoundUnit, r.CmdHitBox);
        }
    }

    /// <summary>
    /// Leaving hides the shared tooltip only if this row is still the hovered one and no table
    /// command is hovered. This keeps the two pools from hiding each other's tooltip.
    /// </summary>
    private void OnCmdMouseExited(int idx)
    {
        if (_hoveredCmdIdx == idx)
        {
            _hoveredCmdIdx = -1;
            if (_hoveredTableCmdIdx < 0)
            {
                TooltipManager.Instance?.HideTooltip();
            }
        }
    }

    private void OnTableCmdMouseEntered(int idx)
    {
        if (idx < 0 || idx >= _tableRowPool.Count)
        {
            return;
        }

        _hoveredTableCmdIdx = idx;
        var r = _tableRowPool[idx];
        if (r.BoundUnit != null)
        {
            // Table hover also stores the unit number and the row's LastActionSig. Both are reset
            // to 0 and empty on exit.
            _hoveredTableCmdUnitNumber = r.BoundUnit.UnitNumber;
            _hoveredTableCmdSig = r.LastActionSig;
            ShowTableActionTooltip(r.BoundUnit, r.CmdHitBox);
        }
    }

    private void OnTableCmdMouseExited(int idx)
    {
        if (_hoveredTableCmdIdx == idx)
        {
            _hoveredTableCmdIdx = -1;
            _hoveredTableCmdUnitNumber = 0;
            _hoveredTableCmdSig = string.Empty;
            if (_hoveredCmdIdx < 0)
            {
                TooltipManager.Instance?.HideTooltip();
            }
        }
    }

    /// <summary>
    /// Builds a single-line, non-interactive label whose vertical alignment mode 3 applies within a
    /// bound height of rowH. The label is not added to any parent.
    /// </summary>
    private static OfficialRichText CreateTableLabel(string name, int alignMode, float rowH, int fontSize, int colorRgb)
    {
        var label = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", null);
        label.Name = name;
        label.SingleLine = true;
        label.AlignMode = alignMode;
        label.VerticalBoundAlign = 3;
        label.BoundHeight = rowH;
        label.FontSize = fontSize;
        label.DefaultColorRgb = colorRgb;
        label.EdgeColorRgb = 0x1A120B;
        label.EdgeLen = 1;
        label.Interactive = false;
        return label;
    }

    /// <summary>
    /// The slot gets empty frame lists, no selection and ignores the mouse. Its Ready handler
    /// applies Ignore again and also sets a child named "Icon" to Ignore, since that child is only
    /// looked up once the node is ready.
    /// </summary>
    private static OfficialItemSlot CreateNonBlockingSlot(string name)
    {
        var slot = OfficialSkinPresets.InstantiateKit<OfficialItemSlot>("res://client/scripts/ui/official_kit/OfficialItemSlot.tscn", null);
        slot.Name = name;
        slot.AllowSelect = false;
        slot.BkFramePaths = Array.Empty<string>();
        slot.IconFramePaths = Array.Empty<string>();
        slot.HoverFramePaths = Array.Empty<string>();
        slot.SelectedFramePaths = Array.Empty<string>();
        slot.MouseFilter = MouseFilterEnum.Ignore;
        slot.Ready += () =>
        {
            slot.MouseFilter = MouseFilterEnum.Ignore;
            if (slot.GetNodeOrNull<Godot.Control>("Icon") is { } icon)
            {
                icon.MouseFilter = MouseFilterEnum.Ignore;
            }
        };
        return slot;
    }

    /// <summary>
    /// A null or empty spec leaves the slice without frames. Margins default to the zero vector and
    /// input blocking defaults to on.
    /// </summary>
    private static OfficialNineSlice CreateSlice(
        string name,
        string spec,
        int stretchFlag,
        Godot.Vector4I margins = default,
        bool blockInput = true)
    {
        var slice = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", null);
        slice.Name = name;
        slice.StretchFlag = stretchFlag;
        slice.PatchMargins = margins;
        slice.BlockInput = blockInput;
        slice.FramePaths = FramesOrEmpty(spec);
        return slice;
    }

    private static string[] FramesOrEmpty(string spec)
        => string.IsNullOrEmpty(spec) ? Array.Empty<string>() : OfficialSkinPresets.Frames(spec);
}
