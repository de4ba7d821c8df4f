/*
 * Keeps at most one tooltip Control alive on a high canvas layer. Show builds content through
 * ItemTooltipFactory and passes it to ShowTooltip, which frees any previous tooltip, parents the
 * new one and positions it in a deferred call. While a tooltip is active, _Process rebuilds it
 * whenever the physical E key changes state, but only for admins who have detail to see. _Input
 * crops the tooltip out of the rendered viewport on Ctrl+C. HideTooltip clears _active, which
 * switches off both the E tracking and the copy hotkey.
 */
using DORSAREN.Autoload;
using Godot;

/// <summary>
/// 全局 tooltip 管理：任意 UI 调 ShowTooltip(content,sourceRect)/HideTooltip——
/// 在覆盖层(Layer=150)挂载 content(MOUSE_FILTER_IGNORE)。同时只存一个：下次 Show 先 Hide 干净。
/// 管理员(ClientStore.IsAdmin)按住 E 显示详情；Ctrl+C 把当前 tooltip 截图复制到剪贴板。
/// </summary>
public partial class TooltipManager : CanvasLayer
{
    /// <summary>
    /// Set in _Ready. _ExitTree clears it only if it still points to this node, so a newer instance
    /// is not wiped.
    /// </summary>
    public static TooltipManager Instance { get; private set; }

    /// <summary>
    /// The single live tooltip node. The positioning callbacks compare against it to drop stale
    /// deferred calls.
    /// </summary>
    private Control _current;
    private bool _active,_eDown,_isAdmin;
    /// <summary>
    /// _content and _rect are kept so RenderUnified can rebuild the same tooltip with another
    /// detail flag, without help from the caller.
    /// </summary>
    private ItemTooltipFactory.TooltipContent _content;          // 渲染数据源
    private Rect2 _rect;

    public override void _Ready()
    {
        Instance = this;
        Layer = 150;
        GameLog.D("[TooltipManager] _Ready, Layer=150");
    }

    // 统一入口：content 由调用方预先组好；按住 E 时显示详情。
    public void Show(ItemTooltipFactory.TooltipContent content, Rect2 source)
    {
        // A null content becomes an empty one, so HasAdminDetail and the log line can read its
        // fields.
        _content = content ?? new ItemTooltipFactory.TooltipContent();
        _rect = source;
        _isAdmin = ClientStore.Instance?.IsAdmin ?? false;
        // E is sampled at show time, so a tooltip opened while E is already held starts in detail
        // mode.
        _eDown = Input.IsPhysicalKeyPressed(Key.E);
        RenderUnified();
    }

    public void ShowItemTooltip(string name, string brief, string footer, string extended,
        Rect2 rect, string quality = null, string iconKey = null,
        long uid = 0, bool brokenIcon = false, bool isBound = false, bool isLocked = false)
        => Show(ItemTooltipFactory.ItemContent(name, brief, footer, quality, iconKey, uid, brokenIcon, isBound, isLocked), rect);

    private void RenderUnified()
    {
        var showDetail = _eDown;
        // Make runs again on every render and returns a fresh node. ShowTooltip then frees the old
        // node.
        var content = ItemTooltipFactory.Make(_content, showDetail, _isAdmin);
        ShowTooltip(content, _rect);
        // Set after ShowTooltip, because ShowTooltip calls HideTooltip, which clears the flag.
        _active = true;
        GameLog.D($"[Tooltip] Show admin={_isAdmin} id={_content.Id} art='{_content.ArtLine ?? "(无)"}' showDetail={showDetail}");
    }

    // 管理员且存在可显示的详情(Id/Uid/ArtLine)时才跟踪 E 键。
    private bool HasAdminDetail()
        => _isAdmin
        && _content is not null
        && (_content.Id > 0 || _content.Uid != 0 || !string.IsNullOrEmpty(_content.ArtLine));

    public override void _Process(double delta)
    {
        if (!_active || !HasAdminDetail())
            return;
        var now = Input.IsPhysicalKeyPressed(Key.E);
        // Rebuilds happen only when E changes state: one press gives one rebuild, and holding the
        // key adds none.
        if (now != _eDown)
        {
            _eDown = now;
            RenderUnified();
        }
    }

    /// <summary>
    /// 热键 Ctrl+C：把当前 tooltip 从视口图像中裁切出来复制到剪贴板。
    /// tooltip 的 GetGlobalRect 是逻辑坐标；GetViewport().GetTexture().GetImage() 取的是物理像素。
    /// 物理/逻辑的比 = ContentScaleFactor：Rect 乘比后裁切。
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        if (!_active)
            return;
        // Echo events are skipped, so holding Ctrl+C copies only once.
        if (@event is InputEventKey k && k.Pressed && !k.Echo && k.Keycode == Key.C && k.CtrlPressed)
        {
            CopyCurrentTooltipToClipboard();
            GetViewport()?.SetInputAsHandled();
        }
    }

    // 取视口物理图，按 tooltip 的 global rect 乘 ContentScaleFactor 裁切后写入剪贴板。
    private void CopyCurrentTooltipToClipboard()
    {
        if (_current == null || !GodotObject.IsInstanceValid(_current) || !_current.IsInsideTree())
        {
            GameLog.E("[Tooltip·复制] 无当前 tooltip");
            return;
        }
        // This image is the whole rendered viewport in physical pixels.
        var src = _current.GetViewport()?.GetTexture()?.GetImage();
        if (src is null || src.IsEmpty())
        {
            GameLog.E("[Tooltip·复制] 视口取图失败");
            return;
        }
        var logical = _current.GetGlobalRect();
        if (logical.Size.X < 1 || logical.Size.Y < 1)
        {
            GameLog.E("[Tooltip·复制] tooltip 尺寸为0");
            return;
        }
        // Example: with scale 2, a logical rect at (100,50) sized 200×80 crops (200,100) sized
        // 400×160. The clamps keep the crop inside the image, so a tooltip running past the right
        // edge gets a narrower width.
        var scale = GetTree()?.Root?.ContentScaleFactor ?? 1.0f;   // 物理 / 逻辑
        var pos = new Vector2I(Mathf.Clamp((int)(logical.Position.X * scale), 0, src.GetWidth() - 1),
                               Mathf.Clamp((int)(logical.Position.Y * scale), 0, src.GetHeight() - 1));
        var size = new Vector2I(Mathf.Clamp((int)(logical.Size.X * scale), 1, src.GetWidth() - pos.X),
                                Mathf.Clamp((int)(logical.Size.Y * scale), 1, src.GetHeight() - pos.Y));
        // The empty image takes the source format, so BlitRect copies pixels between matching
        // formats.
        var crop = Image.CreateEmpty(size.X, size.Y, false, src.GetFormat());
        crop.BlitRect(src, new Rect2I(pos, size), Vector2I.Zero);
        var ok = ClipboardImage.Copy(crop);
        GameLog.D($"[Tooltip·复制] 逻辑rect={logical} ContentScale={scale:F3} 物理图={src.GetWidth()}×{src.GetHeight()} → 物理裁({pos.X},{pos.Y}) {size.X}×{size.Y} · 结果={(ok ? "成功" : "失败")}");
        Feedback.Emit(ok ? FeedbackEvent.Info : FeedbackEvent.Warning, "装备截图", ok ? "已复制到剪贴板 · 可粘贴分享" : "复制失败", ok ? "拿起" : null);
    }

    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>以当前物品 tooltip 节点 进来；同时只存一个。</summary>
    public void ShowTooltip(Control content, Rect2 sourceRect)
    {
        // Hiding first keeps the one-tooltip rule.
        HideTooltip();
        if (content == null) return;
        _current = content;
        // Tooltip 节点本身绝不能拦截鼠标，这里统一设为 IGNORE。
        _current.MouseFilter = Control.MouseFilterEnum.Ignore;
        AddChild(_current);
        var captured = _current;
        // The capture plus the content != _current check make this callback do nothing if another
        // tooltip replaced this one before it ran.
        Callable.From(() => PositionTooltip(captured, sourceRect)).CallDeferred();
    }

    /// <summary>同 ShowTooltip，但定位在 sourceRect 正上方水平居中（gap 间距）。供装备栏槽悬浮等。</summary>
    public void ShowTooltipAbove(Control content, Rect2 sourceRect, float gap = 8)
    {
        HideTooltip();
        if (content == null) return;
        _current = content;
        _current.MouseFilter = Control.MouseFilterEnum.Ignore;
        AddChild(_current);
        // The node is placed now and again after layout, when GetCombinedMinimumSize reflects its
        // content.
        PositionTooltipAbove(_current, sourceRect, gap);
        var captured = _current;
        Callable.From(() => PositionTooltipAbove(captured, sourceRect, gap)).CallDeferred();
    }

    // 尺寸取 Size 与 combined-min 的较大者（只变大不变小），再定位到 src 上方并钳在屏内。
    private void PositionTooltipAbove(Control content, Rect2 src, float gap)
    {
        if (content == null || !GodotObject.IsInstanceValid(content) || content != _current) return;
        var best = content.GetCombinedMinimumSize();
        var cur = content.Size;
        var final = new Vector2(Mathf.Max(cur.X, best.X), Mathf.Max(cur.Y, best.Y));
        if (content.Size.X < final.X || content.Size.Y < final.Y) content.Size = final;
        var fsize = final;
        // x is the right-most allowed left edge. Max(8, …) keeps the clamp range valid when the
        // tooltip is wider than the screen.
        float x = Mathf.Max(8, UIManager.GAME_W - fsize.X - 8);
        // Example: with the source centred at x=100 and a tooltip 300 wide, 100-150 = -50, which
        // clamps to 8.
        float cx = Mathf.Clamp(src.GetCenter().X - fsize.X * 0.5f, 8, x);
        // Only the top is clamped, so a tall tooltip can overlap the source.
        float y = Mathf.Max(8, src.Position.Y - fsize.Y - gap);
        content.Position = new Vector2(cx, y);
    }

    /// <summary>隐藏/移除当前 tooltip。</summary>
    public void HideTooltip()
    {
        _active = false;
        if (_current == null || !GodotObject.IsInstanceValid(_current))
        {
            _current = null;
            return;
        }
        // QueueFree removes the node at frame end. Nulling _current right away makes pending
        // position calls bail out.
        _current.QueueFree();
        _current = null;
    }

    // 默认放在 src 右侧；右边放不下就放左侧，最后钳在屏内。
    private void PositionTooltip(Control content, Rect2 src)
    {
        if (content == null || !GodotObject.IsInstanceValid(content) || content != _current) return;
        var csize = content.Size;
        float screenW = UIManager.GAME_W;
        float screenH = UIManager.GAME_H;
        float x = src.End.X + 12;
        float y = src.Position.Y;
        // Example: src ends at 500, the tooltip is 300 wide and the screen is 700: 512+300 > 692,
        // so x = src.X-312. Unlike the above-variant, this uses Size without growing it to the
        // minimum.
        if (x + csize.X > screenW - 8) x = src.Position.X - csize.X - 12;
        if (x < 8) x = 8;
        if (y + csize.Y > screenH - 8) y = screenH - csize.Y - 8;
        if (y < 8) y = 8;
        content.Position = new Vector2(x, y);
    }
}
