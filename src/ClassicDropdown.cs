/*
 * Wraps a Godot OptionButton as a full-size child, holding items and a selected index set before
 * _Ready and writing them in once the button exists; selection changes are passed on through
 * OnSelected as an int.
 */
using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// <ClassicDropdown/> —— 标签 + 下拉框。
/// 用 OptionButton 内置列表实现；选项可在 _Ready 之前设置，进树后再写入。
/// </summary>
[GlobalClass]
public partial class ClassicDropdown : Control
{
    [Export] public string Label { get; set; } = "";

    private OptionButton _opt;
    /// <summary>
    /// Non-null only while items wait for _Ready; it is cleared once they are written into the
    /// button.
    /// </summary>
    private List<string> _pendingItems;
    private readonly List<string> _items = new();
    /// <summary>
    /// -1 means no selection is waiting.
    /// </summary>
    private int _pendingSelectedIndex = -1;
    public event Action<int> OnSelected;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        _opt = new OptionButton { MouseFilter = MouseFilterEnum.Stop };
        _opt.SetAnchorsPreset(LayoutPreset.FullRect);

        _opt.AddThemeColorOverride("font_color", ClassicColorRules.ACCENT_BD);
        _opt.AddThemeFontSizeOverride("font_size", 16);

        AddChild(_opt);
        _opt.ItemSelected += idx => OnSelected?.Invoke((int) idx);

        // Items are added before the waiting index is applied, so the index points at an entry
        // that already exists.
        if (_pendingItems != null)
        {
            foreach (var i in _pendingItems) _opt.AddItem(i);
            _pendingItems = null;
        }

        if (_pendingSelectedIndex >= 0)
        {
            _opt.Selected = _pendingSelectedIndex;
            _pendingSelectedIndex = -1;
        }

        GameLog.D($"[ClassicDropdown] _Ready · label={Label} · items={_items.Count}");
    }

    public void SetItems(System.Collections.Generic.IEnumerable<string> items)
    {
        _items.Clear();
        foreach (var item in items) _items.Add(item);

        // Before _Ready there is no button, so a copy is queued and the latest call replaces any
        // earlier one.
        if (_opt == null)
        {
            _pendingItems = new System.Collections.Generic.List<string>(_items);
            return;
        }

        _opt.Clear();
        foreach (var i in _items) _opt.AddItem(i);
    }

    public int SelectedIndex
    {
        // Before _Ready this reports the queued index, or -1 if none is queued.
        get => _opt?.Selected ?? _pendingSelectedIndex;
        set
        {
            if (_opt == null)
            {
                _pendingSelectedIndex = value;
                return;
            }

            _opt.Selected = value;
        }
    }
}
