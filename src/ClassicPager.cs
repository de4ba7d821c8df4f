/*
 * Page indicator with previous/next arrows and a jump-to-page box, built once in _Ready. TwoRows
 * is read only there: it makes the box vertical, so the arrow row sits above the jump row instead
 * of beside it. SetState takes the page and total from the owner without raising any event. User
 * input goes through Request, which clamps the target, ignores no-op moves, plays a sound, updates
 * the view and raises PageChangeRequested.
 */
using System;
using System.Linq;
using Godot;

/// 页码控件。
/// 单行：[N][◀][▶] [跳转到第][____][页][跳转]；两行：第一行 [N ◀ ▶]；第二行 [跳转到第 ___ 页 跳转]。
/// 回车 / 失焦校正；自己触发 PageChangeRequested(int)。
public partial class ClassicPager : BoxContainer
{
    public bool TwoRows { get; set; } = false;
    public event Action<int> PageChangeRequested;

    public int Page => _page;
    public int TotalPages => _total;
    private int _page = 1;
    private int _total = 1;

    private const int PAGE_ARROW_SZ = 24;
    private const int PAGE_LBL_MIN_W = 64;
    private const int JUMP_INPUT_W = 40;

    private Label _pageLbl;
    private Button _prevBtn;
    private Button _nextBtn;
    private Button _jumpBtn;
    private LineEdit _jumpInput;

    public override void _Ready()
    {
        // Changing TwoRows after this point has no effect on the layout.
        Vertical = TwoRows;
        MouseFilter = MouseFilterEnum.Ignore;
        ClassicPanelTemplate.ApplyConstant(this, "separation", 4);

        // 第一行：[N][◀][▶]
        var topRow = ClassicPanelTemplate.HBox(-1);
        topRow.MouseFilter = MouseFilterEnum.Ignore;
        ClassicPanelTemplate.ApplyConstant(topRow, "separation", 4);
        AddChild(topRow);
        _pageLbl = ClassicText.Body("第 1 页", 16, HorizontalAlignment.Center, PAGE_LBL_MIN_W);
        topRow.AddChild(_pageLbl);
        _prevBtn = ClassicPanelTemplate.SecondaryBtn("◀", () => Request(_page - 1), PAGE_ARROW_SZ, PAGE_ARROW_SZ);
        topRow.AddChild(_prevBtn);
        _nextBtn = ClassicPanelTemplate.SecondaryBtn("▶", () => Request(_page + 1), PAGE_ARROW_SZ, PAGE_ARROW_SZ);
        topRow.AddChild(_nextBtn);

        // 第二行：[跳转到第][____][页][跳转]
        var smallRow = ClassicPanelTemplate.HBox(-1);
        smallRow.MouseFilter = MouseFilterEnum.Ignore;
        ClassicPanelTemplate.ApplyConstant(smallRow, "separation", 4);
        AddChild(smallRow);
        smallRow.AddChild(ClassicText.Label("跳转到第"));
        _jumpInput = ClassicPanelTemplate.MakeNumInput();
        _jumpInput.CustomMinimumSize = new Vector2(JUMP_INPUT_W, 26);
        _jumpInput.PlaceholderText = "1";
        _jumpInput.FocusExited += () => ClampJumpInput();
        // Enter both corrects the text and requests that page, while losing focus only corrects
        // the text.
        _jumpInput.TextSubmitted += _ => Request(ClampJumpInput());
        smallRow.AddChild(_jumpInput);
        smallRow.AddChild(ClassicText.Label("页"));
        _jumpBtn = ClassicPanelTemplate.SecondaryBtn("跳 转", () => Request(ClampJumpInput()));
        smallRow.AddChild(_jumpBtn);

        ApplyState();
    }

    public void SetState(int page, int totalPages)
    {
        // The total is floored at 1 so the Clamp below never gets max below min, e.g. SetState(5,
        // 0) gives a total of 1 and page 1.
        _total = Math.Max(1, totalPages);
        _page = Math.Clamp(page, 1, _total);
        ApplyState();
    }

    private void ApplyState()
    {
        // Before _Ready builds the controls, SetState only stores values, and _Ready applies them
        // later.
        if (_pageLbl == null) return;
        _pageLbl.Text = $"第 {_page} 页";
        _prevBtn.Disabled = _page <= 1;
        _nextBtn.Disabled = _page >= _total;
        _jumpInput.PlaceholderText = $"1-{_total}";
    }

    private int ClampJumpInput()
    {
        if (_jumpInput == null) return _page;
        // Empty, non-numeric or below-1 text becomes 1. With a total of 7, "abc" becomes 1 and
        // "99" becomes 7, and the corrected number is written back into the box.
        if (!int.TryParse(_jumpInput.Text, out int n) || n < 1) n = 1;
        if (n > _total) n = _total;
        _jumpInput.Text = n.ToString();
        return n;
    }

    private void Request(int target)
    {
        // Clamping makes the arrows inert at the ends: on page 1, ◀ requests 0, which clamps to 1,
        // equals the current page and returns with no sound or event.
        target = Math.Clamp(target, 1, _total);
        if (target == _page) return;
        SfxManager.Instance?.Play("切换");
        _page = target;
        ApplyState();
        // The event fires after _page and the view are updated, so handlers reading Page see the
        // new value.
        PageChangeRequested?.Invoke(target);
    }
}
