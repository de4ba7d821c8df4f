/*
 * Overlays a fading thumb on a ScrollContainer whose native bar is hidden. Attach places it
 * outside the container chain and Bind wires it up. Each frame, _Process positions it, fades it in
 * while the scroll value moves, and sizes the thumb.
 */
using Godot;

/// <summary>与官方外移行为一致：内容未超出视口时滚动条保持完全透明。
/// 仅存在时直接作为游戏风格 ScrollContainer 的源贴图滑块使用。
/// </summary>
public partial class AutoHideScrollbar : Control
{
    private const float FADE_HOLD = 0.5f;
    private const float FADE_SPD  = 8f;
    readonly int BAR_W = ClassicPanelTemplate.NativeClassicAsset("scroll_thumb").GetProperty("width").GetInt32();
    const float THUMB_MIN = 16f;
    ScrollContainer _sc;
    VScrollBar _vbar;
    Panel _thumb;
    float _hold;
    /// <summary>
    /// Starting at -1 makes the first scrollable frame register value 0 as a change, so the bar
    /// shows briefly.
    /// </summary>
    double _lastVal = -1;

    public static AutoHideScrollbar Attach(ScrollContainer sc)
    {
        var bar = new AutoHideScrollbar();
        // 挂到视口容器上(非可滚区), 避免跟随内容
        var p = sc.GetParent();
        while (p is Container && p.GetParent() != null) p = p.GetParent();
        // An unbound bar's _Process returns at once.
        if (p == null) return bar;   // 窗体尚未进树, 放弃
        p.AddChild(bar);
        bar.Bind(sc);
        return bar;
    }

    void Bind(ScrollContainer sc)
    {
        _sc = sc;
        _vbar = sc.GetVScrollBar();
        sc.VerticalScrollMode = ScrollContainer.ScrollMode.ShowNever;
        MouseFilter = MouseFilterEnum.Ignore;
        Modulate = new Color(1,1,1,0);  // 初始全透明, 与官方一致
        _thumb = new Panel{ MouseFilter = MouseFilterEnum.Ignore };
        ClassicPanelTemplate.ApplyStylebox(_thumb, ClassicPanelTemplate.NativeClassicStyle("scroll_thumb", 0, 0), "panel");
        AddChild(_thumb);
    }

    public override void _Process(double delta)
    {
        if (_sc == null || _vbar == null) return;
        var gr = _sc.GetGlobalRect();
        GlobalPosition = new Vector2(gr.End.X - BAR_W - 1, gr.Position.Y + 1);
        Size = new Vector2(BAR_W, Mathf.Max(0, gr.Size.Y - 2));
        double maxV = _vbar.MaxValue, page = _vbar.Page;
        // The half-unit margin counts content that nearly fits as unscrollable, and the early
        // return skips thumb layout.
        bool canScroll = maxV > page + 0.5;
        float targetA = Modulate.A;
        if (!canScroll) { Modulate = new Color(1,1,1, Mathf.Lerp(targetA, 0f, (float)delta*FADE_SPD)); return; }
        // A move of more than half a unit restarts a 0.5 s hold, and each frame alpha eases toward
        // the target by delta*8.
        if (System.Math.Abs(_vbar.Value - _lastVal) > 0.5) { _hold = FADE_HOLD; _lastVal = _vbar.Value; }
        if (_hold > 0) _hold -= (float)delta;
        float want = _hold > 0 ? 1f : 0f;
        Modulate = new Color(1,1,1, Mathf.Lerp(targetA, want, (float)delta*FADE_SPD));
        float frac = (float)(page / maxV);
        // Example: track 200, page 100 and max 400 give a 50px thumb, and value 150 of range 300
        // puts it at 75.
        float tH = Mathf.Max(THUMB_MIN, Size.Y * frac);
        double range = System.Math.Max(1, maxV - page);
        float ty = (float)((Size.Y - tH) * (_vbar.Value / range));
        _thumb.Position = new Vector2(0, ty);
        _thumb.Size = new Vector2(BAR_W, tH);
    }
}
