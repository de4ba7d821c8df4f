using Godot;

/// <summary>
/// 经典列表容器基类（story_04.md §2 横切原则1 · 对应 CIconView / C_chatView）。
/// 沿用 <see cref="VirtualizedListView{TData,TCell}"/> 核心；继承派生注入具体 cell 与 refresh。
/// </summary>
public partial class ClassicList<TData, TCell> : VirtualizedListView<TData, TCell>
    where TData : class
    where TCell : Godot.Control, IListCell<TData>, new()
{
    /// <summary>选中态颜色（story_04 §2 · HighlightColor）。具体 cell 可覆写；本基类默认</summary>
    [Export] public Color HighlightColor { get; set; } = new Color("1E90FF");

    public override void _Ready()
    {
        // The base setup runs first so Mode is initialised before it is logged below.
        base._Ready();
        // 经典 CIconView 属性继承：前景色
        AddThemeColorOverride("font_color", ClassicColorRules.WHITE);
        GameLog.D($"[ClassicList] _Ready · 沿 VList wrap · Mode={Mode}");
    }
}
