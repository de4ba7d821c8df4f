/*
 * Shows a tooltip panel above a battle unit listing its status effects, sect resources and battle
 * intent, sized to fit its content. _Ready builds the hidden nine-slice panel and a title label
 * once, and ShowFor depends on both. Each ShowFor frees the previous row labels and collects
 * (name, description) pairs. It lays them out in two columns, wrapping long descriptions, then
 * sizes and positions the panel. Row labels are created through MakeRowText, which records them in
 * _rowNodes so the next rebuild can free them. Hide only hides the panel; rows stay until the next
 * ShowFor.
 */
using System;
using DORSAREN.UI.OfficialKit;
using Godot;

/// <summary>
/// 战斗单位头顶状态 tooltip。
///
/// 结构：
///   Node2D
///     └─ _panel: OfficialNineSlice（StretchFlag 3 · PatchMargins = OfficialTooltipPatch）
///         ├─ _titleLbl: OfficialRichText（"单位名 状态" · FontSize 16）
///         └─ N 行词条：左列状态名 + 右列描述 · 每个都是 _panel 的子节点
///
/// 公共 API：
///   void ShowFor(BattleUnitEntity unit)  · 重建词条并把面板居中放到单位头顶 · unit == null 时等同 Hide
///   void Hide()                          · 隐藏并清空 TrackedUnit
///   bool IsVisible / BattleUnitEntity TrackedUnit
/// </summary>
public partial class BattleUnitStatusPanel : Node2D
{
    private OfficialNineSlice? _panel;
    private OfficialRichText? _titleLbl;
    /// <summary>
    /// Holds only the row labels made by MakeRowText; the title label is reused across calls and is
    /// never in this list.
    /// </summary>
    private readonly System.Collections.Generic.List<Node> _rowNodes = new();
    private bool _visible;

    /// <summary>当前显示状态的单位（外部只读）。</summary>
    public BattleUnitEntity? TrackedUnit { get; private set; }

    public override void _Ready()
    {
        _panel = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "StatusTooltipBg");
        _panel.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/0b224fa4cf0a41aed58931e3f8c681f2a9f581a8007c4420f25ea897e63246f3.tp@官服原始_20261027_0b:0x0000032D:2944");
        _panel.StretchFlag = 3;
        _panel.PatchMargins = OfficialSkinPresets.OfficialTooltipPatch;
        _panel.AlphaByte = 255;
        _panel.BlockInput = false;
        // Stays hidden until ShowFor sets a size and position.
        _panel.Visible = false;
        AddChild(_panel);

        _titleLbl = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn", "TitleLabel");
        _titleLbl.FontSize = 16;
        _titleLbl.AutoWidth = true; _titleLbl.SingleLine = true;
        _titleLbl.DefaultColorRgb = 0xF5EED8;
        _titleLbl.EdgeColorRgb = 0x1A120B;
        _titleLbl.EdgeLen = 1;
        _titleLbl.Interactive = false;
        _panel.AddChild(_titleLbl);
    }

    /// <summary>显示单位状态面板：标题 + 词条行（状态特效 · 门派资源 · 战意），
    /// 按内容计算尺寸（宽度限定在 120~360）后放在单位头顶居中并夹在屏幕内。</summary>
    public void ShowFor(BattleUnitEntity? unit)
    {
        // 清空上一轮词条 nodes（每次 ShowFor 是 rebuild · 不增量 diff）
        foreach (var n in _rowNodes)
        {
            // IsInstanceValid skips nodes that were already freed elsewhere; QueueFree removes
            // them at the end of the frame, not immediately.
            if (GodotObject.IsInstanceValid(n)) n.QueueFree();
        }
        _rowNodes.Clear();

        // Old rows are already queued for freeing, so a null unit leaves an empty, hidden panel.
        if (unit == null)
        {
            Hide();
            return;
        }

        const float padX = 8f;
        const float padY = 6f;

        _titleLbl.SetContent(unit.UnitName + " 状态");
        // If Display is null, fixed fallback sizes (120x24) are used so layout can still proceed.
        float titleW = _titleLbl.Display?.ContentWidth ?? 120f;
        float titleH = _titleLbl.Display?.ContentHeight ?? 24f;
        // The title sits at the top-left padding corner, boxed to its measured text size.
        OfficialSkinPresets.ApplyBox(_titleLbl, padX, padY, titleW, titleH);

        // 2 · 词条 行
        System.Collections.Generic.List<(string name, string value)> datasList = new();

        var 状态字典 = unit.状态特效字典;
        if (状态字典 != null)
        {
            foreach (var kv in 状态字典)
            {
                var st = kv.Value;
                if (st == null) continue;
                // 目录查不到返回 null · 显示名退回 key 本身
                var def = Lordemex.Client.Battle.Data.ClientStatusCatalog.Get(kv.Key);
                // 跳过视觉回执类条目与战意档位条目（战意单独成行）
                if (def?.Category == "visual_receipt") continue;
                // These three keys are skipped here because battle intent gets its own row below.
                if (kv.Key == "战意1" || kv.Key == "战意2" || kv.Key == "战意3") continue;
                string nm = !string.IsNullOrEmpty(def?.DisplayName) ? def.DisplayName : kv.Key;
                // Stack counts above one are appended, for example 3 stacks of "X" gives "X ×3".
                string 显示名 = st.层数 > 1 ? $"{nm} ×{st.层数}" : nm;
                string 描述 = RenderStatusDetailV3(def, st);
                datasList.Add((显示名, 描述));
            }
        }
        if (unit.门派资源 != null)
        {
            foreach (var kv in unit.门派资源)
            {
                if (kv.Value <= 0) continue;
                int cap = unit.门派资源上限 != null && unit.门派资源上限.TryGetValue(kv.Key, out var c) ? c : 0;
                // Each resource is inserted at index 0, so resources appear above all statuses and
                // later resources end up above earlier ones. A capacity of 0 or a missing capacity
                // shows only the value.
                datasList.Insert(0, (kv.Key, cap > 0 ? $"{kv.Value}/{cap}" : $"{kv.Value}"));
            }
        }

        // 凌波城或已有战意时置顶显示战意
        if (unit.门派 == "凌波城" || unit.战意 > 0)
            datasList.Insert(0, ("战意", $"{unit.战意}/6"));

        // 状态区：每条状态左列名称（#FFD966）+ 右列描述（#F5EED8）· 无状态时显示一行灰字（#8A847C）
        float cursorY = padY + titleH + 6;
        // Starting from the title width keeps the panel at least as wide as the title.
        float layoutWidth = titleW;

        if (datasList.Count == 0)
        {
            var row = MakeRowText("无异常状态", 0x8A847C);
            float rw = row.Display?.ContentWidth ?? 120f;
            float rh = row.Display?.ContentHeight ?? 24f;
            OfficialSkinPresets.ApplyBox(row, padX, cursorY, rw, rh);
            layoutWidth = Math.Max(layoutWidth, rw);
            cursorY += rh;
        }
        else
        {
            const float NameColW = 90f;
            const float ColGap = 6f;

            for (int i = 0; i < datasList.Count; i++)
            {
                var item = datasList[i];
                // 状态名：金色 · 最小列宽 NameColW
                var nameRow = MakeRowText(item.name, 0xFFD966);
                float nameW = nameRow.Display?.ContentWidth ?? NameColW;
                float nameH = nameRow.Display?.ContentHeight ?? 24f;
                // Names narrower than 90 are padded to 90 so descriptions line up in one column;
                // longer names push only their own description right.
                float usedNameW = Math.Max(NameColW, nameW);
                OfficialSkinPresets.ApplyBox(nameRow, padX, cursorY, usedNameW, nameH);

                // 描述：超出面板最大宽度时改为多行换行
                string valueText = string.IsNullOrEmpty(item.value) ? "—" : item.value;
                var valueRow = MakeRowText(valueText, 0xF5EED8);
                float valueW = valueRow.Display?.ContentWidth ?? 60f;
                float valueH = valueRow.Display?.ContentHeight ?? 24f;
                float valueX = padX + usedNameW + ColGap;
                // Wraps once the description would pass the 360 width limit minus padding. With a
                // name up to 90 wide, valueX = 8+90+6 = 104, so descriptions wider than 248 wrap
                // into a 248-wide box, and the box is never narrower than 60.
                if (valueX + valueW > 360f - padX)
                {
                    valueRow.AutoWidth = false; valueRow.SingleLine = false; valueRow.BoundHeight = 0;
                    OfficialSkinPresets.ApplyBox(valueRow, valueX, cursorY,
                        Math.Max(60f, 360f - valueX - padX), valueH);
                    // Content is set again after switching to multi-line and applying the box, so
                    // the label lays out at the new width; width and height are then re-read from
                    // it.
                    valueRow.SetContent(valueText);
                    valueW = valueRow.Size.X; valueH = valueRow.Display?.ContentHeight ?? valueH;
                }
                else
                {
                    OfficialSkinPresets.ApplyBox(valueRow, valueX, cursorY, valueW, valueH);
                }

                layoutWidth = Math.Max(layoutWidth, usedNameW + ColGap + valueW);
                // Each row advances by its taller column plus a 2px gap.
                cursorY += Math.Max(nameH, valueH) + 2f;
            }
            // Removes the gap added after the last row.
            cursorY -= 2f;
        }

        // 3 · panel 总 size · 当前位置保护
        float panelW = Math.Clamp(padX * 2 + layoutWidth, 120f, 360f);
        float panelH = cursorY + padY;
        float x = unit.Position.X - panelW * 0.5f;
        // Places the panel's bottom edge 38px (32 + 6) above the unit position.
        float y = unit.Position.Y - 32f - 6f - panelH;
        x = Math.Clamp(x, 4f, UIManager.GAME_W - panelW - 4f);
        // Only the top edge is kept on screen; x is kept 4px inside both horizontal edges.
        y = Math.Max(y, 4f);

        OfficialSkinPresets.ApplyBox(_panel, x, y, panelW, panelH);
        _panel.RefreshVisual();   // 改 size 后触发重绘
        _panel.Visible = true;
        _visible = true;
        TrackedUnit = unit;

        GameLog.D($"[BattleUnitStatusPanel] ShowFor '{unit.UnitName}' · rows={datasList.Count} · size=({panelW},{panelH})");
    }

    /// <summary>创建一行单行自适应宽度的 OfficialRichText 文本 · 挂到 _panel 下并登记到 _rowNodes。</summary>
    private OfficialRichText MakeRowText(string text, int colorRgb)
    {
        // Row labels get no node name and are freed on the next ShowFor.
        var lbl = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn", null);
        lbl.FontSize = 16; lbl.AutoWidth = true; lbl.SingleLine = true;
        lbl.DefaultColorRgb = colorRgb;
        lbl.EdgeColorRgb = 0x1A120B; lbl.EdgeLen = 1;
        lbl.Interactive = false;
        _panel!.AddChild(lbl);
        lbl.SetContent(text ?? "");
        _rowNodes.Add(lbl);
        return lbl;
    }

    /// <summary>隐藏 panel · _visible + TrackedUnit clear。</summary>
    public void Hide()
    {
        // Row labels are not freed here; the next ShowFor frees them.
        if (_panel != null) _panel.Visible = false;
        _visible = false;
        TrackedUnit = null;
    }

    /// <summary>当前是否显示 · 外部 read-only 判断。</summary>
    public bool IsVisible => _visible;

    /// <summary>状态词条描述：有 effect_text 时用 effect_text + 数值 + 持续时间；
    /// 否则用 tooltip 模板（按 st.Fields 插值）+ 括号内的回合/护盾/层数。</summary>
    private static string RenderStatusDetailV3(Lordemex.SharedLogic.Network.Dto.Game.StatusDisplayMetaDto? def, Lordemex.Client.Battle.Visual.StatusVisualState st)
    {
        // 1) 优先用 effect_text 字段
        if (!string.IsNullOrEmpty(def?.EffectText))
        {
            // The value comes from the catalog-named field first, then the shield amount, then
            // stacks above one.
            string valueText = "";
            if (!string.IsNullOrEmpty(def!.ValueField)
                && st.Fields != null && st.Fields.TryGetValue(def.ValueField, out var v)
                && !string.IsNullOrEmpty(v))
                valueText = $"{v} {def.ValueUnit}";
            else if (st.护盾值 > 0)
                valueText = $"{st.护盾值} 点";
            else if (st.层数 > 1)
                valueText = $"{st.层数} 层";

            // Permanent duration wins over rounds; zero rounds gives no duration text.
            string durText = def.DurationMode == "permanent" ? "永久"
                          : st.回合 > 0 ? $"{st.回合} 回合" : "";

            // For example effect text "E", field value "5" with unit "u" and 2 rounds gives "E 5 u
            // · 2 回合".
            var sb = new System.Text.StringBuilder(def.EffectText);
            if (!string.IsNullOrEmpty(valueText)) sb.Append(' ').Append(valueText);
            if (!string.IsNullOrEmpty(durText)) sb.Append(" · ").Append(durText);
            return sb.ToString();
        }

        // 2) 回退：tooltip 模板 + Fields 数值插值
        string num = st.永久 ? "永久" : st.护盾值 > 0 ? $"盾 {st.护盾值}" : st.回合 > 0 ? $"{st.回合}回合" : "";
        if (st.层数 > 1) num = string.IsNullOrEmpty(num) ? $"×{st.层数}" : $"{num} ×{st.层数}";
        string desc = def?.Tooltip ?? string.Empty;
        // Interpolation runs only when the tooltip contains a brace.
        if (desc.Contains('{')) desc = Lordemex.Client.Battle.Data.TemplateInterpolator.Render(desc, st.Fields);
        if (!string.IsNullOrEmpty(desc) && !string.IsNullOrEmpty(num)) return desc + "(" + num + ")";
        if (!string.IsNullOrEmpty(desc)) return desc;
        if (!string.IsNullOrEmpty(num)) return num;
        // Both parts empty (no catalog entry and no numbers) shows a dash.
        return "—";
    }

}
