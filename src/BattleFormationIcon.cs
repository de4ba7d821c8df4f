/*
 * Shows a 44x22 text badge on a classic panel. Hovering over it opens a tooltip listing the
 * formation name and five numbered slot effects, coloured by kind, and leaving hides the tooltip.
 * UpdateFormation only stores data that the next hover reads.
 */
using Godot;

/// 战斗顶栏阵法详情图标：样板 Panel + 单行文本，悬停显示阵法与各号位特效。
public partial class BattleFormationIcon : Control
{
    private const int W = 44;
    private const int H = 22;

    public string IconLabel { get; set; } = "我方";
    public string FormationName { get; set; } = "普通";
    public string[] SlotEffects { get; set; } = new string[5];

    private static readonly Color COLOR_TEXT = ClassicColorRules.ACCENT_BD;
    private static readonly Color COLOR_SLOT = ClassicColorRules.TITLE;
    private static readonly Color COLOR_BUFF = ClassicColorRules.SUCCESS;
    private static readonly Color COLOR_DEBUFF = ClassicColorRules.DANGER;

    public override void _Ready()
    {
        Size = new Vector2(W, H);
        // Stop lets this control receive the MouseEntered and MouseExited signals that drive the
        // tooltip.
        MouseFilter = MouseFilterEnum.Stop;
        MouseEntered += OnEnter;
        MouseExited += OnExit;
        var panel = ClassicPanelTemplate.PanelNode();
        panel.Size = new Vector2(W, H);
        ClassicPanelTemplate.ApplyStylebox(panel, ClassicPanelTemplate.NativeClassicStyle("panel", 0, 0), "panel");
        // The child panel ignores the mouse so hover events reach this control instead.
        panel.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(panel);
        // IconLabel is read only here, so it must be set before the node enters the tree.
        var lbl = ClassicText.Quality(IconLabel, COLOR_TEXT, 14, HorizontalAlignment.Center, 0);
        lbl.SetAnchorsPreset(LayoutPreset.FullRect);
        lbl.VerticalAlignment = VerticalAlignment.Center;
        AddChild(lbl);
    }

    public void UpdateFormation(string name, string[] slotEffects)
    {
        FormationName = name;
        // An already open tooltip is not rebuilt, and the new values appear on the next hover.
        SlotEffects = slotEffects;
    }

    void OnEnter()
    {
        if (TooltipManager.Instance == null) return;
        var labels = new System.Collections.Generic.List<string>();
        var colors = new System.Collections.Generic.List<Color>();
        labels.Add($"阵法: {FormationName}");
        colors.Add(COLOR_TEXT);
        // Exactly five slots are always listed. A null array, a short array or an empty entry
        // shows "无特效".
        for (int i = 0; i < 5; i++)
        {
            string eff = SlotEffects != null && i < SlotEffects.Length && !string.IsNullOrEmpty(SlotEffects[i])
                ? SlotEffects[i]
                : "无特效";
            labels.Add($"{i + 1}号位: {eff}");
            Color c;
            // Any effect text containing "-" is coloured as a debuff, and every other non-empty
            // text as a buff.
            if (eff == "无特效")
                c = COLOR_SLOT;
            else if (eff.Contains("-"))
                c = COLOR_DEBUFF;
            else
                c = COLOR_BUFF;
            colors.Add(c);
        }
        // The tooltip is placed against the icon's rectangle in global coordinates.
        var gr = new Rect2(GlobalPosition, Size);
        TooltipManager.Instance?.Show(ItemTooltipFactory.Stats(labels.ToArray(), colors.ToArray()), gr);
    }

    void OnExit()
    {
        TooltipManager.Instance?.HideTooltip();
    }
}
