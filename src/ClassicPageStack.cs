/*
 * Keeps a list of page controls but parents only the current one, so only that page is laid out
 * and drawn, and the stack reports its combined minimum size. AddPage appends a page and attaches
 * it only if it is the first. Switch detaches the old page, attaches the chosen one and calls
 * UpdateMinimumSize so parents re-run layout. When the stack is deleted, it frees pages that have
 * no parent.
 */
using System.Collections.Generic;
using Godot;

/// 多页切换容器：把几个页面叠在同一区域，同一时刻只挂当前页。
/// stack 的 minSize 取当前页的总 minSize；换页时按当前页重报 minSize，父容器跟随伸缩。
public partial class ClassicPageStack : Container
{
    public int PageCount => _pages.Count;
    /// <summary>
    /// IndexOf is a linear search, and the result is -1 until a page has been added.
    /// </summary>
    public int CurrentIndex => _current == null ? -1 : _pages.IndexOf(_current);
    public Control CurrentPage => _current;

    private readonly List<Control> _pages = new();
    private Control _current;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
    }

    public void AddPage(Control page)
    {
        if (page == null) return;
        _pages.Add(page);
        // Later pages are only stored and stay unparented until Switch selects them.
        if (_current == null) { _current = page; AddChild(page); }
        UpdateMinimumSize();  // 首页就位时就要把 minSize 报上去
    }

    public void Switch(int idx)
    {
        if (idx < 0 || idx >= _pages.Count) return;
        var next = _pages[idx];
        if (next == _current) return;
        // The old page is removed only while it is still this stack's child; otherwise the
        // reference is simply replaced.
        if (_current != null && _current.GetParent() == this) RemoveChild(_current);
        _current = next;
        AddChild(next);
        UpdateMinimumSize();  // 换页时 minSize 按当前页重新报；
        // 否则父 VBox 还按旧 minSize 排布 → 新页面画在父级下面、底下栏直接被盖住。
        GameLog.D($"[ClassicPageStack] Switch → {idx} · page count={_pages.Count}");
    }

    /// 按当前页报 minSize，配合 UpdateMinimumSize() 使用。
    public override Vector2 _GetMinimumSize()
    {
        if (_current == null) return Vector2.Zero;
        // 返回当前页的总 minSize（含内部资源栏/按钮栏等），让 stack（及其父列）能撑开
        return _current.GetCombinedMinimumSize();
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        if (what == NotificationPredelete)
        {
            // Detached pages have no parent to free them with the tree. The current page is a
            // child, fails the null-parent test and goes down with the stack.
            foreach (var p in _pages)
                if (GodotObject.IsInstanceValid(p) && p.GetParent() == null) p.Free();
            return;
        }
        // On every sort pass the current page is sized to the full stack rectangle, starting at
        // the local origin.
        if (what == NotificationSortChildren && _current != null)
        {
            // 让当前页面填满整个 stack 矩形
            FitChildInRect(_current, new Rect2(Vector2.Zero, Size));
        }
    }
}
