/*
 * Holds rows in a VBoxContainer that Box() creates on first use, so rows can be added before
 * _Ready. Fit sets the minimum height from the content capped at MaxContentHeight, or else from a
 * row count; while MaxContentHeight is positive, content changes rerun Fit.
 */
using Godot;

/// <summary>资讯/列表必须可滚动：固定高度 + ScrollContainer。</summary>
public partial class ClassicScrollList : ScrollContainer
{
    [Export] public int RowSeparation { get; set; } = 2;
    [Export] public int MaxVisibleRows { get; set; } = 6;
    [Export] public int RowHeight { get; set; }
    [Export] public int MinWidth { get; set; }

    private VBoxContainer _box = null!;
    public VBoxContainer Content => Box();
    public int MaxContentHeight { get; set; }

    private VBoxContainer Box()
    {
        if (_box != null) return _box;
        _box = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _box.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _box.AddThemeConstantOverride("separation", RowSeparation);
        AddChild(_box);
        _box.MinimumSizeChanged += () =>
        {
            if (MaxContentHeight > 0) Fit();
        };
        return _box;
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Pass;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        HorizontalScrollMode = ScrollMode.Disabled;
        ClassicPanelTemplate.ApplyNativeClassicScrollBar(GetVScrollBar());
        Box();
    }

    public void AddRow(Control row) => Box().AddChild(row);

    public void ClearRows()
    {
        var box = Box();
        foreach (var c in box.GetChildren())
        {
            // Removing the row before QueueFree takes it out of the box at once, so the child
            // count and minimum size drop now, not when the node is freed.
            box.RemoveChild(c);
            c.QueueFree();
        }
    }

    public void Fit()
    {
        if (MaxContentHeight > 0)
        {
            CustomMinimumSize = new Vector2(MinWidth,
                Mathf.Min(Box().GetCombinedMinimumSize().Y, MaxContentHeight));
            return;
        }
        if (RowHeight <= 0) return;
        var n = Mathf.Clamp(Box().GetChildCount(), 1, MaxVisibleRows);
        // Example: 8 rows, RowHeight 20, MaxVisibleRows 6, separation 2 give n=6 and h=120+10=130;
        // an empty list still gets one row, 20.
        var h = n * RowHeight + RowSeparation * Mathf.Max(0, n - 1);
        CustomMinimumSize = new Vector2(MinWidth, h);
    }
}
