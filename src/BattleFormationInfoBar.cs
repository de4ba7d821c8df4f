/*
 * Builds the battle header bar: Setup clears old children and then lays out a left label for side
 * 2, a "VS" label and a right label for side 1, centred as one group across the game width. Each
 * side label shows an abbreviated formation name and level. Hovering a side label builds a tooltip
 * with a counter line and a ten-row table of that side's slots and attributes. Clicking a side
 * label forwards the side number through OnSideClicked. The tooltip is kept in _detail so that
 * only one exists at a time.
 */
using System;
using System.Collections.Generic;
using DORSAREN.Client.Services;
using DORSAREN.UI.OfficialKit;
using Godot;

/// <summary>
/// 副本战斗 · 顶部阵法条。
/// </summary>
public partial class BattleFormationInfoBar : Control
{
    /// <summary>
    /// Kept from the last Setup so that the hover tooltip can read names, summary rows and units
    /// later.
    /// </summary>
    private FormationDisplayData _data;
    /// <summary>
    /// The open tooltip, or null; ShowDetail and HideDetail both change it.
    /// </summary>
    private OfficialNineSlice _detail;

    /// <summary>
    /// Receives 1 or 2, the side number of the label that was clicked.
    /// </summary>
    public Action<int> OnSideClicked;

    public void Setup(FormationDisplayData data)
    {
        _data = data;
        // Setup can run more than once, so earlier labels and any open tooltip are queued for
        // removal before rebuilding.
        foreach (Node child in GetChildren())
            child.QueueFree();
        float gameW = UIManager.GAME_W;
        const float barH = 32f;
        OfficialSkinPresets.ApplyBox(this, 0, 6, gameW, barH);
        MouseFilter = MouseFilterEnum.Ignore;

        // A missing summary or side entry gives level 0, which shows as "Lv0" unless the name is
        // empty or "普通".
        int level2 = data.Summary?.Side2?.FormationLevel ?? 0;
        int level1 = data.Summary?.Side1?.FormationLevel ?? 0;
        // Side 2 goes on the left and side 1 on the right, matching the 敌/我 order in the log line.
        var leftLbl = MakeFormationLabel(data.Side2, 2, level2);

        var vsRt = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", "VsLabel");
        vsRt.FontSize = 16;
        vsRt.AutoWidth = true;
        vsRt.SingleLine = true;
        vsRt.DefaultColorRgb = 0xFFFFFF;
        vsRt.EdgeColorRgb = 0x1A120B;
        vsRt.EdgeLen = 1;
        vsRt.Interactive = false;
        AddChild(vsRt);
        vsRt.SetContent("VS");

        var rightLbl = MakeFormationLabel(data.Side1, 1, level1);
        const float gap = 10f;
        // Widths are measured after SetContent; if Display is null, fixed fallback widths are used
        // instead.
        float leftW = leftLbl.Display?.ContentWidth ?? 32f;
        float vsW = vsRt.Display?.ContentWidth ?? 24f;
        float rightW = rightLbl.Display?.ContentWidth ?? 32f;
        float totalW = leftW + gap + vsW + gap + rightW;
        // For example, a 640-wide game with widths 60, 24 and 60 gives total 164 and cx 238, so VS
        // starts at 308 and the right label at 342.
        float cx = (gameW - totalW) * 0.5f;

        PlaceCenteredLabel(leftLbl, cx, leftW, barH);
        cx += leftW + gap;
        PlaceCenteredLabel(vsRt, cx, vsW, barH);
        cx += vsW + gap;
        PlaceCenteredLabel(rightLbl, cx, rightW, barH);

        GameLog.D($"[BattleFormationInfoBar] Setup · 敌={data.Side2}({Abbrev(data.Side2)}) 我={data.Side1}({Abbrev(data.Side1)}) · 单位 {data.Units.Count} · gameW={gameW}");
    }

    private static void PlaceCenteredLabel(OfficialRichText rt, float x, float w, float barH)
    {
        // Centres the label vertically in the bar; a 28 high label in the 32 high bar gets y 2.
        float h = rt.Display?.ContentHeight ?? 28f;
        OfficialSkinPresets.ApplyBox(rt, x, (barH - h) * 0.5f, w, h);
    }

    /// <summary>
    /// Takes only the first character, or "?" when the name is null or empty.
    /// </summary>
    private static string Abbrev(string name) => string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1);

    private OfficialRichText MakeFormationLabel(string formationName, int side, int level)
    {
        var lbl = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", $"FormationSide_{side}");
        lbl.FontSize = 16;
        lbl.AutoWidth = true;
        lbl.SingleLine = true;
        // Side 1 and side 2 get different text colours; edge settings are the same for both.
        lbl.DefaultColorRgb = side == 1 ? 0xF5EED8 : 0xF81D1D;
        lbl.EdgeColorRgb = 0x1A120B;
        lbl.EdgeLen = 1;
        lbl.Interactive = true;
        AddChild(lbl);

        // Name "X" at level 20 gives "【X·Lv20+30%】", at level 5 "【X·Lv5】"; "普通" shows just its
        // first character and an empty name shows "【?】".
        string fullText = string.IsNullOrEmpty(formationName) || formationName == "普通"
            ? $"【{Abbrev(formationName)}】"
            : (level >= 20 ? $"【{Abbrev(formationName)}·Lv{level}+30%】" : $"【{Abbrev(formationName)}·Lv{level}】");
        lbl.SetContent(fullText);

        // Each label captures its own side, so the tooltip and the click report the label's side
        // and not a shared variable.
        lbl.MouseEntered += () => ShowDetail(side, lbl);
        lbl.MouseExited += HideDetail;
        lbl.Clicked += () => OnSideClicked?.Invoke(side);
        return lbl;
    }

    private void ShowDetail(int side, Control anchor)
    {
        // Removes any earlier tooltip first, so moving between labels never leaves two open.
        HideDetail();
        if (_data == null) return;

        string formationName = side == 1 ? _data.Side1 : _data.Side2;
        _detail = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "FormationDetailTooltip");
        _detail.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/0b224fa4cf0a41aed58931e3f8c681f2a9f581a8007c4420f25ea897e63246f3.tp@官服原始_20261027_0b:0x0000032D:2944");
        _detail.StretchFlag = 3;
        _detail.PatchMargins = OfficialSkinPresets.OfficialTooltipPatch;
        _detail.AlphaByte = 255;
        _detail.BlockInput = false;
        _detail.TopLevel = true;
        _detail.ZIndex = 500;
        AddChild(_detail);
        _detail.RefreshVisual();

        var summary = side == 1 ? _data.Summary?.Side1 : _data.Summary?.Side2;
        IReadOnlyList<string> headers = _data.Summary?.AttrHeaders ?? Array.Empty<string>();
        int counter = summary?.CounterRelation ?? 0;
        // Positive counter relations get one colour, negative another and zero a third.
        int counterColor = counter > 0 ? 0x6DF33A : counter < 0 ? 0xF81D1D : 0xFFFFFF;
        // No level tag is added for "普通" or when the side has no summary.
        string lvTag = formationName == "普通" || summary == null ? ""
            : (summary.FormationLevel >= 20 ? $" Lv.{summary.FormationLevel}(+30%)" : $" Lv.{summary.FormationLevel}");
        // Summary text from the server wins; otherwise a line is built from the name and level
        // tag.
        string counterLine = !string.IsNullOrEmpty(summary?.CounterText)
            ? summary.CounterText
            : $"【阵法：{formationName}{lvTag}，无克制】";

        const float pad = 8f;
        const float lineH = 6f;

        var counterRt = CreateTooltipCell(_detail, counterLine, header: false, colRgb: counterColor);
        float counterW = counterRt.Display?.ContentWidth ?? 190f;
        float counterH = counterRt.Display?.ContentHeight ?? 28f;
        OfficialSkinPresets.ApplyBox(counterRt, pad, lineH, counterW, counterH);

        int attrN = headers.Count;
        // Two fixed columns (slot, unit) plus one per attribute header, so three headers make five
        // columns.
        int colCount = 2 + attrN;
        var cells = new List<OfficialRichText[]>();
        var colW = new float[colCount];
        var headerCells = new OfficialRichText[colCount];
        // colW is passed by ref so that each created cell can widen its column to the widest text
        // measured.
        headerCells[0] = CreateAndMeasureCell(_detail, "号位", header: true, highlight: false, ref colW[0]);
        headerCells[1] = CreateAndMeasureCell(_detail, "单位", header: true, highlight: false, ref colW[1]);
        for (int i = 0; i < attrN; i++)
            headerCells[2 + i] = CreateAndMeasureCell(_detail, headers[i], header: true, highlight: false, ref colW[2 + i]);
        cells.Add(headerCells);

        // Indexes attribute rows by position; if a position repeats, the later row wins.
        var bySlot = new Dictionary<int, IReadOnlyList<string>>();
        if (summary?.SlotRows != null)
            foreach (var row in summary.SlotRows)
                bySlot[row.Position] = row.AttrTexts;

        // Always ten rows, slots 1 to 10, even when a slot has no unit or data.
        for (int pos = 1; pos <= 10; pos++)
        {
            string unitName = "(空)";
            // The first unit on this side at this position gives the name; no match keeps "(空)".
            foreach (var u in _data.Units)
                if (u.Side == side && u.Position == pos) { unitName = u.Name; break; }
            bySlot.TryGetValue(pos, out IReadOnlyList<string> attrs);

            var rowCells = new OfficialRichText[colCount];
            rowCells[0] = CreateAndMeasureCell(_detail, $"{pos}号位", header: false, highlight: false, ref colW[0]);
            rowCells[1] = CreateAndMeasureCell(_detail, unitName, header: false, highlight: false, ref colW[1]);
            for (int ci = 0; ci < attrN; ci++)
            {
                // A missing list, a short list or an empty entry shows "-".
                string cellText = attrs != null && ci < attrs.Count && !string.IsNullOrEmpty(attrs[ci])
                    ? attrs[ci]
                    : "-";
                // Cells with real values use the highlight colour; "-" uses the normal colour.
                bool highlight = cellText != "-";
                rowCells[2 + ci] = CreateAndMeasureCell(_detail, cellText, header: false, highlight: highlight, ref colW[2 + ci]);
            }
            cells.Add(rowCells);
        }

        // The table starts 4 below the counter line.
        float y = lineH + counterH + 4f;
        const float colGap = 16f;
        float tableW = 0f;
        // Five columns of width w give 5w + 4×16, since there is no gap after the last column.
        for (int i = 0; i < colCount; i++)
            tableW += colW[i] + (i < colCount - 1 ? colGap : 0f);

        for (int ri = 0; ri < cells.Count; ri++)
        {
            float rowH = 0f;
            float cx = pad;
            for (int ci = 0; ci < colCount; ci++)
            {
                var cell = cells[ri][ci];
                float ch = cell.Display?.ContentHeight ?? 28f;
                // Each cell is drawn at its own width but starts where the column starts, so
                // columns line up by their widest cell.
                float cw = cell.Display?.ContentWidth ?? colW[ci];
                OfficialSkinPresets.ApplyBox(cell, cx, y, cw, ch);
                if (ch > rowH) rowH = ch;
                cx += colW[ci] + colGap;
            }
            y += rowH + 4f;
        }

        float boxW = Math.Max(counterW, tableW) + pad * 2f;
        // Takes off the 4 spacing added after the last row and adds lineH as the bottom margin.
        float boxH = y - 4f + lineH;
        OfficialSkinPresets.ApplyBox(_detail, 0, 0, boxW, boxH);
        _detail.RefreshVisual();

        // Keeps the box 2 from both screen edges; Math.Max stops the upper bound from falling
        // below 2 when the box is wider than the game.
        float dx = Math.Clamp(anchor.GlobalPosition.X, 2f, Math.Max(2f, UIManager.GAME_W - boxW - 2f));
        // Places the tooltip 28 below the top of the hovered label.
        float dy = anchor.GlobalPosition.Y + 28f;
        _detail.GlobalPosition = OfficialSkinPresets.Vec(dx, dy);
    }

    private static OfficialRichText CreateAndMeasureCell(Control parent, string text, bool header, bool highlight, ref float maxColW)
    {
        const int highlightColor = 0xF81D1D;
        const int normalColor = 0xF5EED8;
        int colRgb = highlight ? highlightColor : normalColor;
        var cell = CreateTooltipCell(parent, text, header, colRgb);
        float w = cell.Display?.ContentWidth ?? 28f;
        // Only grows the column width, never shrinks it.
        if (w > maxColW) maxColW = w;
        return cell;
    }

    private static OfficialRichText CreateTooltipCell(Control parent, string text, bool header, int colRgb)
    {
        // A null name is passed, so cells have no fixed node name.
        var cell = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", null);
        cell.FontSize = 16;
        cell.AutoWidth = true;
        cell.SingleLine = true;
        cell.DefaultColorRgb = colRgb;
        cell.EdgeColorRgb = 0x1A120B;
        cell.EdgeLen = 1;
        cell.Interactive = false;
        parent.AddChild(cell);
        // Null text becomes an empty string before it is set.
        cell.SetContent(text ?? "");
        return cell;
    }

    private void HideDetail()
    {
        // Checks that the node is still valid, because the tooltip may already be freed when Setup
        // clears the children.
        if (_detail != null && GodotObject.IsInstanceValid(_detail))
            _detail.QueueFree();
        // Cleared even when the node was already invalid, so a later ShowDetail starts fresh.
        _detail = null;
    }
}
