/*
 * Shows the viewed character's derived combat stats in two kit lists inside a mounted shell, and
 * keeps the panel docked beside the character status panel. Refresh copies the viewed character's
 * Derived values into _stats and then rebuilds the bindings. The bindings pull rows through
 * ReadRows, which filters and orders _stats by each label's category spec. Each row's value text
 * is produced later by FormatStat from the row's index. The type choice changes _filter and
 * refreshes only the bindings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORSAREN.Autoload;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Game;
using Godot;

public partial class MoreStatsPanel : DataBoundPanel
{
    public const int WINDOW_ID = 12;
    public const int PANEL_W   = 340;
    protected override bool ShowTierBorder      => false;
    protected override bool ShowTierBackground => false;
    protected override StoreField[] DependsOn   =>
        new[] { StoreField.Characters, StoreField.PartyOrder, StoreField.PartyMembership };

    private DORSAREN.UI.OfficialKit.OfficialPanelShell _shell;
    private DORSAREN.UI.OfficialKit.OfficialKitBindings _bindings;
    /// <summary>
    /// Maps each stat label to its category spec. ReadRows looks up every label in _stats here, so
    /// a label with no entry throws KeyNotFoundException.
    /// </summary>
    private Dictionary<string, OfficialKitCategorySpec> _categories;
    /// <summary>
    /// Selected type index: 0 shows every non-resistance row, while any other value keeps only rows
    /// whose category Group equals it.
    /// </summary>
    private int _filter;
    private const int FOLLOW_GAP = 2;


    /// <summary>
    /// The initial rows are all zero and stay in use until LoadFromSession finds Derived data.
    /// Labels and order must match the array LoadFromSession builds, because the index captured in
    /// ReadRows is read back from whichever array is current.
    /// </summary>
    private StatRow[] _stats = new[]
    {
        new StatRow("法术伤害",      0),
        new StatRow("固定伤害",      0),
        new StatRow("穿刺等级",      0, 0),
        new StatRow("狂暴等级",      0, 0),
        new StatRow("物理暴击等级",  0, 0),
        new StatRow("抗物理暴击等级",0, 0),
        new StatRow("法术暴击等级",  0, 0),
        new StatRow("抗法术暴击等级",0, 0),
        new StatRow("法术伤害结果",  0),
        new StatRow("封印命中等级",  0, 0),
        new StatRow("抵抗封印等级",  0, 0),
        new StatRow("法术防御",      0),
        new StatRow("格挡值",        0),
        new StatRow("气血回复效果",  0),
        new StatRow("治疗能力",      0),
    };

    /// <summary>
    /// A null Percent shows the value alone; a set Percent makes FormatStat append it in
    /// parentheses.
    /// </summary>
    private record StatRow(string Label, int Value, float? Percent = null);

    public override void _Ready()
    {
        WindowId    = WINDOW_ID;
        Tier        = ContainerTier.T1_Core;
        IsDraggable = IsCloseable    = true;
        base._Ready();
        BuildOfficial();
        GameLog.I("[OfficialFusion] more_stats entry=compiled_kit values=original_Derived percentages=server");
    }

    private void BuildOfficial()
    {
        _shell = DORSAREN.UI.OfficialKit.OfficialPanelShell.Mount(this, "more_stats");
        // Ordinal comparison means labels must match exactly, and ToDictionary throws if two
        // categories share a name.
        _categories = DORSAREN.UI.OfficialKit.OfficialProjectSpecs.Panels["more_stats"].Categories.ToDictionary(
            c => c.Name, c => c, StringComparer.Ordinal);
        // Only the two lists and the one choice are wired up. Their keys must match element names
        // in the shell's spec.
        _bindings = new DORSAREN.UI.OfficialKit.OfficialKitBindings(
            _shell,
            "more_stats",
            new Dictionary<string, StatField>(),
            null,
            null,
            null,
            null,
            null,
            new Dictionary<string, OfficialPanelList>
            {
                ["输出"] = new OfficialPanelList(() => ReadRows(false), null, null, FormatStatRow),
                ["抗性"] = new OfficialPanelList(() => ReadRows(true), null, null, FormatStatRow)
            },
            null,
            new Dictionary<string, OfficialPanelChoice>
            {
                ["类型"] = new OfficialPanelChoice(() => _filter, index =>
                {
                    // Only the bindings are refreshed, so rows are re-filtered from the current
                    // _stats without rereading the store.
                    _filter = index;
                    _bindings.Refresh();
                })
            },
            null);
        // Lists are filled first, then Relayout sizes the panel to the shell.
        Refresh();
        Relayout();
    }

    private void FormatStatRow(Control rowRoot, IReadOnlyDictionary<string, Control> parts,
        OfficialListItem _)
    {
        // Rows take the scroll panel field's width when it exists, and 306 otherwise.
        var rowWidth = _shell?.TryField("ScrollPanelOutType")?.Size.X ?? 306f;
        const float rowHeight = 30f;
        OfficialSkinPresets.ApplyBox(rowRoot, rowRoot.Position.X, rowRoot.Position.Y, rowWidth, rowHeight);
        if (parts.TryGetValue("ImageSelected", out var selected))
            OfficialSkinPresets.ApplyBox(selected, 0, 0, rowWidth, rowHeight);
        if (parts.TryGetValue("ImageHover", out var hover))
            OfficialSkinPresets.ApplyBox(hover, 0, 0, rowWidth, rowHeight);

        const float nameX = 10f, nameWidth = 132f;
        // With the defaults, valueX = 10 + 132 + 4 = 146 and valueWidth = max(80, 306 - 146 - 10)
        // = 150. Any row narrower than 236 clamps the value box to 80.
        var valueX = nameX + nameWidth + 4f;
        var valueWidth = Math.Max(80f, rowWidth - valueX - 10f);
        // Text boxes start 2 down inside the 30-high row with a 26-high bound, leaving 2 free
        // below.
        const float rowY = 2f, rowBoundHeight = 26f;
        if (parts.TryGetValue("RichLabelInfo", out var label) && label is OfficialRichText absLabel)
        {
            absLabel.FontSize = 16;
            absLabel.SingleLine = true;
            absLabel.BoundHeight = rowBoundHeight;
            absLabel.VerticalBoundAlign = 1;
            absLabel.AlignMode = 0;
            DORSAREN.UI.OfficialKit.OfficialSkinPresets.ApplyBox(absLabel, nameX, rowY, nameWidth, rowBoundHeight);
        }
        if (parts.TryGetValue("RichLabelNum", out var value) && value is OfficialRichText absValue)
        {
            absValue.FontSize = 16;
            absValue.SingleLine = true;
            absValue.BoundHeight = rowBoundHeight;
            absValue.VerticalBoundAlign = 1;
            absValue.AlignMode = 2;
            DORSAREN.UI.OfficialKit.OfficialSkinPresets.ApplyBox(absValue, valueX, rowY, valueWidth, rowBoundHeight);
        }
    }

    protected override void Refresh()
    {
        LoadFromSession();
        _bindings?.Refresh();
    }

    /// <summary>查看的人物切换后重新读取数据并刷新。</summary>
    public void RefreshFromCharacterView() => Refresh();

    /// <summary>与 <see cref="CharacterStatusPanel"/> 当前查看的人物一致
    /// （面板不存在或索引越界时取第一个人物）。</summary>
    private static int ResolveViewedCharacterIndex(int charCount)
    {
        // With no characters it returns 0 without asking the status panel; callers check the count
        // before indexing.
        if (charCount <= 0) return 0;
        var csp = WindowManager.Instance?.GetPanel<CharacterStatusPanel>(CharacterStatusPanel.WINDOW_ID);
        var v = csp?.ViewedCharacterIndex ?? 0;
        // Out-of-range indexes fall back to the first character, so a viewed index of 3 with 2
        // characters yields 0.
        return v < 0 || v >= charCount ? 0 : v;
    }

    private IReadOnlyList<OfficialListItem> ReadRows(bool resistance)
    {
        var characters = ClientStore.Instance?.Characters;
        // False when there are no characters or the viewed one lacks Derived data, and every value
        // cell is then empty.
        var available = characters is { Count: > 0 }
            && characters[ResolveViewedCharacterIndex(characters.Count)].Derived != null;
        return _stats
            .Select((row, index) => (row, index, category: _categories[row.Label]))
            .Where(item => resistance ? item.category.Group == 5
                : item.category.Group != 5 && (_filter == 0 || item.category.Group == _filter))
            .OrderBy(item => item.category.Order)
            .Select(item => new OfficialListItem(item.row.Label, new Dictionary<string, StatField>
            {
                ["名称"] = new StatField("名称", () => item.row.Label), ["数值"] = new StatField("数值", () => available ? FormatStat(item.index) : "")
            }))
            .ToArray();
    }

    public override void Relayout()
    {
        if (_shell == null) return;
        // The minimum size is set as well as the size, so the panel cannot shrink below the shell.
        CustomMinimumSize = Size = _shell.Size;
        SyncBackgroundNow();
    }

    public override void _ExitTree()
    {
        // Bindings are disposed before the shell they were built on.
        _bindings?.Dispose();
        _shell?.Dispose();
        base._ExitTree();
    }

    private void LoadFromSession()
    {
        var s = ClientStore.Instance;
        // Every early return here and at the Derived check leaves the previous _stats in place.
        if (s == null || s.Characters == null || s.Characters.Count == 0) return;
        var idx = ResolveViewedCharacterIndex(s.Characters.Count);
        var c = s.Characters[idx].Derived;
        if (c == null) return;

        // Rebuilt with the same label order as the initial array, which keeps the indexes captured
        // in ReadRows valid. Percents are cast to float for StatRow.
        _stats = new[]
        {
            new StatRow("法术伤害",     c.MagicDamage),
            new StatRow("固定伤害",     c.FixedDamage),
            new StatRow("穿刺等级",     c.PierceLevel,      (float)c.PiercePercent),
            new StatRow("狂暴等级",     c.BerserkLevel,     (float)c.FrenzyPercent),
            new StatRow("物理暴击等级", c.PhysicalCritLevel, (float)c.PhysicalCritPercent),
            new StatRow("抗物理暴击等级",c.AntiPhysicalCritLevel,(float)c.AntiPhysicalCritPercent),
            new StatRow("法术暴击等级", c.MagicCritLevel,   (float)c.SpellCritPercent),
            new StatRow("抗法术暴击等级",c.AntiMagicCritLevel,(float)c.AntiMagicCritPercent),
            new StatRow("法术伤害结果", c.MagicDamageResult),
            new StatRow("封印命中等级", c.SealHitLevel,     (float)c.SealHitPercent),
            new StatRow("抵抗封印等级", c.AntiSealLevel,   (float)c.AntiSealPercent),
            new StatRow("法术防御",    c.MagicDefense),
            new StatRow("格挡值",      c.Block),
            new StatRow("气血回复效果",c.HpRecoverEffect),
            new StatRow("治疗能力",    c.HealPower),
        };

        // 调试日志：输出当前人物的派生值
        GameLog.D($"[MoreStatsPanel] LoadFromSession · 法伤={c.MagicDamage} 法防={c.MagicDefense} 固伤={c.FixedDamage} 治疗={c.HealPower} 封命={c.SealHitLevel} 格挡={c.Block}");
        GameLog.D($"[MoreStatsPanel] 括号% · 物暴={c.PhysicalCritPercent:F1}% 法暴={c.SpellCritPercent:F1}% 穿刺={c.PiercePercent:F1}% 狂暴={c.FrenzyPercent:F1}% 封命={c.SealHitPercent:F1}% 抵抗封印={c.AntiSealPercent:F1}%");
    }

    private string FormatStat(int idx)
    {
        // Out-of-range indexes give an empty string instead of throwing.
        if (idx < 0 || idx >= _stats.Length) return "";
        var s = _stats[idx];
        // For example, Value 120 with Percent 12.34 gives "120(12.3%)", and Value 120 with no
        // Percent gives "120".
        return s.Percent.HasValue ? $"{s.Value}({s.Percent:F1}%)" : s.Value.ToString();
    }

    public override void _Process(double delta)
    {
        if (!Visible) return;
        var csp = WindowManager.Instance?.GetPanel<CharacterStatusPanel>(CharacterStatusPanel.WINDOW_ID);
        // Following only happens while both panels are visible.
        if (csp == null || !csp.Visible) return;
        // The right edge sits FOLLOW_GAP left of the status panel with the tops aligned. A status
        // panel at x=500 and a width of 340 gives x = 500 - 340 - 2 = 158.
        GlobalPosition = OfficialSkinPresets.Vec(csp.GlobalPosition.X - Size.X - FOLLOW_GAP, csp.GlobalPosition.Y);
    }
}
