/*
 * A Godot horizontal pager that, once in the tree, builds previous and next buttons, a "current /
 * total" label and, optionally, a jump text field with its button. Every click goes through GoTo,
 * which clamps the target to 1..total, refreshes the label and raises OnPageChanged only when the
 * page actually changes. SetPages and the exported properties update state without raising the
 * event, so a handler can push server results back without looping. Label refreshes before _Ready
 * are skipped, and _Ready seeds the label from the fields.
 */
using Godot;

/// <summary>
/// 经典风分页控件 — 上一页 / 页码 / 下一页 / 跳转输入 + 跳转按钮。
///
/// 用法：
///   var pg = new ClassicPaginator();
///   pg.OnPageChanged += (p) => RefreshList(p);
///   pg.SetPages(currentPage, totalPages);  // 拉完后端分页数据后调一次
///
/// 每按一次跳转就发 OnPageChanged(targetPage)；调用方自己在 handler 里重拉。
/// </summary>
public partial class ClassicPaginator : HBoxContainer
{
    ClassicButton _prevBtn;
    ClassicButton _nextBtn;
    Label _pageLbl;
    LineEdit _jumpInput;
    ClassicButton _jumpBtn;

    /// <summary>是否显示"跳转"输入框 + 跳转按钮（默认 true；只有 1-2 页的场合可以设 false 隐藏）。</summary>
    [Export] public bool ShowJump { get; set; } = true;

    [Export] public int CurrentPage
    {
        get => _current;
        // Using Max(1, _total) as the upper bound keeps the range non-empty; with 5 pages, 9
        // becomes 5 and 0 becomes 1.
        set { _current = Mathf.Clamp(value, 1, Mathf.Max(1, _total)); RefreshLabel(); }
    }

    [Export] public int TotalPages
    {
        get => _total;
        // Zero or negative totals become 1, so there is always at least one page.
        set { _total = Mathf.Max(1, value); RefreshLabel(); }
    }

    int _current = 1;
    int _total = 1;

    public event System.Action<int> OnPageChanged;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        AddThemeConstantOverride("separation", 4);
        Alignment = AlignmentMode.Center;

        _prevBtn = new ClassicButton
        {
            WasPath = "res://client/assets/经典风格/按钮/分页左_4帧.was",
            CustomMinimumSize = new Vector2(20, 24),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        _prevBtn.OnClick += () => GoTo(_current - 1);
        AddChild(_prevBtn);

        _pageLbl = new Label
        {
            Text = $"{_current} / {_total}",
            MouseFilter = MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            CustomMinimumSize = new Vector2(60, 0),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        _pageLbl.AddThemeFontSizeOverride("font_size", 16);
        _pageLbl.AddThemeColorOverride("font_color", ClassicColorRules.WHITE);
        AddChild(_pageLbl);

        _nextBtn = new ClassicButton
        {
            WasPath = "res://client/assets/经典风格/按钮/分页右_4帧.was",
            CustomMinimumSize = new Vector2(20, 24),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        _nextBtn.OnClick += () => GoTo(_current + 1);
        AddChild(_nextBtn);

        // ShowJump is read only here, so changing it after _Ready neither adds nor removes the
        // controls. When it is false, _jumpInput stays null, and OnJumpClicked checks for that.
        if (ShowJump)
        {
            // MaxLength 3 caps typed targets at 999 before GoTo clamps them.
            _jumpInput = new LineEdit
            {
                PlaceholderText = "页",
                CustomMinimumSize = new Vector2(48, 28),
                MaxLength = 3,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
            };
            ClassicPanelTemplate.StyleInput(_jumpInput);
            AddChild(_jumpInput);

            _jumpBtn = new ClassicButton
            {
                WasPath = "res://client/assets/经典风格/按钮/副按钮_小_4帧.was",
                Label = "跳",
                CustomMinimumSize = new Vector2(40, 28),
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
            };
            _jumpBtn.OnClick += OnJumpClicked;
            AddChild(_jumpBtn);
        }

        GameLog.D($"[ClassicPaginator] _Ready · current={_current} total={_total} jumpable={ShowJump}");
    }

    void OnJumpClicked()
    {
        if (_jumpInput == null) return;
        // Empty or non-numeric text fails TryParse and stays in the field. With 10 pages, typing
        // 42 lands on page 10 through GoTo's clamp, then the field is cleared.
        if (int.TryParse(_jumpInput.Text, out int target))
        {
            GoTo(target);
            _jumpInput.Text = "";
        }
    }

    /// <summary>程序化跳转。1..TotalPages 之间 clamp。</summary>
    public void GoTo(int target)
    {
        int clamped = Mathf.Clamp(target, 1, Mathf.Max(1, _total));
        // Prev on page 1 clamps to 1 and stops here, so no redundant reload fires.
        if (clamped == _current) return;
        _current = clamped;
        RefreshLabel();
        GameLog.D($"[ClassicPaginator] GoTo → {_current}/{_total}");
        OnPageChanged?.Invoke(_current);
    }

    /// <summary>复合 setter：一次刷新当前页 + 总页数，不触发 OnPageChanged（避免环路）。</summary>
    public void SetPages(int current, int total)
    {
        // The total is set first so the current page is clamped against the new total; SetPages(7,
        // 3) shows 3 / 3.
        _total = Mathf.Max(1, total);
        _current = Mathf.Clamp(current, 1, _total);
        RefreshLabel();
    }

    void RefreshLabel()
    {
        if (_pageLbl != null) _pageLbl.Text = $"{_current} / {_total}";
    }
}
