/*
 * Shows short stacked notices on a high canvas layer. BuildToast creates each toast. PresentToast
 * then hooks its clicks, appends it to _toasts and gives it one Tween that waits, fades and rises,
 * then removes it. _tweens maps each live toast to that tween so an early dismiss can kill it.
 * Every removal, by tween end or click, goes through RemoveAndFree, which reflows the remaining
 * toasts. Item toasts add a prefix and icon, and a left click on one opens a tooltip instead of
 * closing it.
 */
using System.Collections.Generic;
using Godot;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;

/// <summary>
/// 顶部 toast 叠加 — Autoload 管理层。
/// 每个 toast 绑定一个 Tween（停留 → 淡出并上浮），时序互不干扰；自动堆叠、上浮消散。
/// 起始 Y = GAME_H / 3 - toast.Size.Y / 2（距顶约 1/3 屏）。
/// 左键或右键点击可提前关闭；物品 toast 左键点击显示物品 tooltip。
/// </summary>
public partial class ToastManager : CanvasLayer
{
    /// <summary>
    /// Pixel layout values: gap between stacked toasts, rise during fade, width clamp range for the
    /// text, inner margin, and icon edge length.
    /// </summary>
    private const int ToastVerticalGap = 8;
    private const int ToastRisePixels = 30;
    private const int ToastMinBound = 140;
    private const int ToastMaxBound = 360;
    private const int ToastInnerInset = 12;
    private const int ItemIconPixels = 24;

    public static ToastManager Instance { get; private set; }

    /// <summary>
    /// Kept in insertion order, oldest first; RepositionToasts walks it from the end so the newest
    /// toast takes the anchor slot.
    /// </summary>
    private readonly List<Control> _toasts = new();
    /// <summary>
    /// Entries leave both in the tween callback and in DismissToast, so a toast closed by a click
    /// leaves no tween entry behind.
    /// </summary>
    private readonly Dictionary<Control, Tween> _tweens = new();

    public override void _Ready()
    {
        Instance = this;
        // 置于较高画布层，让 toast 叠在普通界面之上
        Layer = 200;
        // 入口竞态已收口：装载期收到的控制通知会在客户端全量初始化完成后统一消费。
        GameLog.D($"[ToastManager] _Ready, Layer=200");
        StateApplier.FlushPendingItemNotices();
    }

    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
    }

    public void ShowToast(string title, string descBBCode, float duration = 2.0f, float fadeSeconds = 0.4f, bool playSfx = true)
    {
        if (playSfx)
            SfxManager.Instance?.Play("提示");

        var toast = BuildToast(title, descBBCode);
        PresentToast(toast, duration, fadeSeconds);
        GameLog.D($"[ToastManager] ShowToast title={title}");
    }

    public void ShowItemToast(ItemTooltipFactory.TooltipContent item, string prefix, string body,
        float duration = 3.0f, float fadeSeconds = 0.5f)
    {
        // A missing icon logs an error and shows nothing at all, not even the text.
        if (item.Icon == null)
        {
            GameLog.E($"[ItemToast] 缺物品图标 id={item.Id} uid={item.Uid}");
            return;
        }

        SfxManager.Instance?.Play("提示");
        // Title is empty, so MergeLine returns body alone without a #T part, and the prefix and
        // icon sit before it in one row.
        var toast = BuildToast("", body, item.Icon, prefix);
        toast.Name = "ContentItemToast";
        toast.SetMeta("item_uid", item.Uid);
        // With this callback a left click opens the tooltip at the toast's screen rect instead of
        // dismissing it; a right click still dismisses.
        PresentToast(toast, duration, fadeSeconds, control =>
        {
            TooltipManager.Instance?.Show(item, control.GetGlobalRect());
        });
        GameLog.D($"[ItemToast] id={item.Id} uid={item.Uid} hold={duration} fade={fadeSeconds}");
    }

    private void PresentToast(Control toast, float duration, float fadeSeconds, System.Action<Control> activate = null)
    {
        toast.GuiInput += e =>
        {
            // Only presses count; releases and other events are ignored, so one click acts at most
            // once.
            if (e is not InputEventMouseButton mouse || !mouse.Pressed)
                return;
            if (mouse.ButtonIndex == MouseButton.Left && activate != null)
            {
                GameLog.I($"[ITEM-NOTICE-CLICK] node={toast.Name} rect={toast.GetGlobalRect()} tooltip_ready={TooltipManager.Instance != null}");
                activate(toast);
            }
            else if (mouse.ButtonIndex == MouseButton.Left || mouse.ButtonIndex == MouseButton.Right)
                DismissToast(toast);
        };
        AddChild(toast);
        _toasts.Add(toast);

        // 延迟到下一帧重排所有活跃 toast（包括本条）— 避免 size=0 初始时叠加
        Callable.From(RepositionToasts).CallDeferred();

        // ---- 单个 Tween：停留后淡出，同时上浮 ----
        var tween = CreateTween();
        // The tween waits duration seconds, then fades alpha and moves up over fadeSeconds in
        // parallel. AsRelative makes the -30 an offset from the current y, so a toast at y=200
        // ends near y=170.
        tween.TweenInterval(duration);
        tween.TweenProperty(toast, "modulate:a", 0.0f, fadeSeconds);
        tween.Parallel().TweenProperty(toast, "position:y", -ToastRisePixels, fadeSeconds).AsRelative();
        // Runs after the fade and frees the toast through the same path a click uses.
        tween.TweenCallback(Callable.From(() =>
        {
            _tweens.Remove(toast);
            RemoveAndFree(toast);
        }));
        _tweens[toast] = tween;
    }

    private void DismissToast(Control toast)
    {
        // The tween is killed first so its callback cannot run later for a toast that is already
        // gone; IsValid covers a tween that has already finished.
        if (_tweens.TryGetValue(toast, out var tween))
        {
            if (tween != null && tween.IsValid())
                tween.Kill();
            _tweens.Remove(toast);
        }
        RemoveAndFree(toast);
    }

    private void RemoveAndFree(Control toast)
    {
        _toasts.Remove(toast);
        // The list entry is removed even if the node is no longer valid, and the reflow runs at
        // once so the remaining toasts close the gap.
        if (GodotObject.IsInstanceValid(toast))
            toast.QueueFree();
        RepositionToasts();
    }

    /// <summary>
    /// 重排所有活跃 toast。
    /// 最新一条位于 Y = GAME_H / 3 - Size.Y / 2（距顶约 1/3 屏），较旧的依次往上叠放。
    /// 由 PresentToast 延迟触发 + 每次有 toast QueueFree 后立即调用。
    /// </summary>
    private void RepositionToasts()
    {
        // For example, a newest toast 40 high sits at GAME_H/3 - 20. The next older one, 30 high,
        // sits 38 higher (its height plus the gap), so older toasts stack upward.
        float y = 0f;
        bool isFirst = true;
        for (int i = _toasts.Count - 1; i >= 0; i--)
        {
            var t = _toasts[i];
            // Invalid entries are skipped without using the anchor slot, so the newest valid toast
            // still gets it.
            if (!GodotObject.IsInstanceValid(t)) continue;

            if (isFirst)
            {
                y = UIManager.GAME_H / 3f - t.Size.Y / 2f;
                isFirst = false;
            }
            else
            {
                y -= t.Size.Y + ToastVerticalGap;
            }
            t.Position = new Vector2(UIManager.GAME_W / 2f - t.Size.X / 2f, y);
        }
    }

    /// <summary>
    /// 构造 toast 根节点：九宫格底 + 内边距 + 单行 RichTextDisplay；
    /// 有物品图标时为「前缀 + 图标 + 正文」一行。文本宽度夹在 ToastMinBound 与 ToastMaxBound 之间。
    /// </summary>
    private Control BuildToast(string title, string descBBCode, Texture2D itemIcon = null, string itemPrefix = null)
    {
        var panel = ClassicPanelTemplate.PanelC();
        // Stop lets the panel itself receive the GuiInput that PresentToast hooks; the background
        // and margin are set not to take input.
        panel.MouseFilter = Control.MouseFilterEnum.Stop;
        panel.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;

        // 不透明底先于布局绘制；内层 MarginContainer 只承载布局留白，
        // 不进入四边九宫格 content margin，避免文字区域再次缩小。
        var background = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "ToastBg");
        background.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/0b224fa4cf0a41aed58931e3f8c681f2a9f581a8007c4420f25ea897e63246f3.tp@官服原始_20261027_0b:0x0000032D:2944");
        background.StretchFlag = 3;
        background.PatchMargins = OfficialSkinPresets.OfficialTooltipPatch;
        background.TileCenter = false;
        background.AlphaByte = 255;
        background.BlockInput = false;
        background.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        panel.AddChild(background);

        var margin = ClassicPanelTemplate.Margin(ToastInnerInset);
        margin.MouseFilter = Control.MouseFilterEnum.Ignore;
        panel.AddChild(margin);

        var titleColor = OfficialKitAssets.Rgb(16117464); // #F5EED8
        var bodyColor = OfficialKitAssets.Rgb(1708555);   // #1A120B 描边
        var contentFont = OfficialKitAssets.GetFont("res://client/assets/fonts/official_client0_hkyt_w5.ttf");

        var lb = new RichTextDisplay();
        if (contentFont != null)
        {
            lb.SetFont(contentFont);
        }
        lb.SetFontSize(16);
        lb.SetDefaultColor(titleColor);
        lb.SetOutline(bodyColor, 1);
        lb.SetInteractive(false);
        // The label is laid out at the maximum width, then its ContentWidth plus 2 px is clamped:
        // text 90 wide gives 140, text 500 wide gives 360.
        lb.SetWidth(ToastMaxBound); // toast 单行最大宽
        lb.SetAutoHeight(true);
        lb.SetText(MergeLine(title, descBBCode));
        // 宽度夹在 MIN/MAX 之间
        float toastWidth = Mathf.Clamp(lb.ContentWidth + 2f, ToastMinBound, ToastMaxBound);
        lb.CustomMinimumSize = OfficialSkinPresets.Vec(toastWidth, lb.CustomMinimumSize.Y);

        // 有图标：前缀 + 固定 24px 正方形图标 + 正文，同一行排列。
        if (itemIcon == null)
        {
            margin.AddChild(lb);  // 无图标路径仍将 RTD 包在 margin 内
        }
        else
        {
            var h = ClassicPanelTemplate.Row(margin);
            var prefixLabel = new RichTextDisplay();
            if (contentFont != null)
            {
                prefixLabel.SetFont(contentFont);
            }
            prefixLabel.SetFontSize(16);
            prefixLabel.SetDefaultColor(titleColor);
            prefixLabel.SetOutline(bodyColor, 1);
            prefixLabel.SetInteractive(false);
            prefixLabel.SetText(itemPrefix);
            // The prefix is sized to its own content so the row keeps it at text width.
            prefixLabel.SetFixedWidth(prefixLabel.ContentWidth);
            prefixLabel.CustomMinimumSize = OfficialSkinPresets.Vec(prefixLabel.ContentWidth, prefixLabel.ContentHeight);
            prefixLabel.SetVerticalCenter(true);
            h.AddChild(prefixLabel);
            var icon = ClassicImage.Of(itemIcon, true);
            // IgnoreSize lets the minimum size force the icon to 24×24 whatever the texture's
            // size.
            icon.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            icon.CustomMinimumSize = OfficialSkinPresets.Vec(ItemIconPixels, ItemIconPixels);
            h.AddChild(icon);
            h.AddChild(lb);  // RTD 包在 HBox 内
        }

        GameLog.D($"[ToastManager] BuildToast 单行 w={toastWidth:F0} text='{MergeLine(title, descBBCode)}'");
        return panel;
    }

    /// <summary>
    /// 将标题和描述拼成单个 BBCode 行文本。
    /// 标题前缀 #T，描述前缀 #W。
    /// </summary>
    private static string MergeLine(string title, string desc)
    {
        // Title "A" and desc "b" give "#TA #Wb", and a title alone gives "#TA". A description
        // alone is returned unprefixed, and if both are empty or null the result is an empty
        // string.
        bool hasTitle = !string.IsNullOrEmpty(title);
        bool hasDesc = !string.IsNullOrEmpty(desc);
        if (hasTitle && hasDesc) return "#T" + title + " #W" + desc;
        if (hasTitle) return "#T" + title;
        return desc ?? "";
    }
}
