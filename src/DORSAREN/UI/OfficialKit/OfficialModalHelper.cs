/*
 * Builds skinned UI pieces and complete popups from a small set of Godot scenes and frame assets.
 * Each factory gets its node through OfficialSkinPresets.EnsureKitChild, keyed by parent and name.
 * It then sets the frames, patch margins and mouse filter, places the node with ApplyBox and calls
 * RefreshVisual so the skin takes effect. The popup methods are built from the smaller factories:
 * ShowSelect uses BuildWindowChrome, ConfigureVerticalScrollBar and CreatePresetButton, and
 * ShowAlert forwards to ShowConfirm. Both popups share a local closed flag with their Cleanup
 * closure, so the node is queued for freeing once, and Cleanup runs before the user callback.
 */
using System;
using System.Collections.Generic;
using Godot;
using Timer = Godot.Timer;

namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// 官版 UI（OfficialKit）共享常量与工厂方法入口。
///
/// 提供的能力：
/// - BuildWindowChrome            窗口装饰（外壳 + 标题条 + 题名牌 + 可选关闭按钮）
/// - CreateSolidContainer         实心容器（弹窗背板等）
/// - CreateDarkInset              嵌入框背板
/// - CreateLightSlotBar           浅银色横向栏
/// - CreateRichLabel              OfficialRichText 薄包装
/// - CreatePresetButton           OfficialButton 快捷创建（主按钮/取消）
/// - ConfigureVerticalScrollBar   OfficialScrollBar 轨道 + 上下按钮 + 滑块
/// - CreateScrollListWithBar      OfficialScrollList 列表 + 背板 + 滚动条一体化
/// - CreateParchmentScrollListWithBar 输入弹窗备用列表入口
/// - ApplyParchmentRowStyle       输入弹窗行按钮皮肤
/// - ShowConfirm / ShowAlert / ShowSelect 确认框、信息框、选项列表弹窗
/// </summary>
public static class OfficialModalHelper
{
    /// <summary>
    /// Public because callers lay out content under the chrome. The title bar is drawn this tall,
    /// and the title label's box is TITLE_BAR_H - 5 = 26 high so that it fits inside the bar.
    /// </summary>
    public const float TITLE_BAR_H = 31f;

    /// <summary>
    /// Scene paths that EnsureKitChild and InstantiateKit use to create kit nodes. Each factory
    /// passes the scene that matches the generic type it asks for.
    /// </summary>
    private const string NineSliceScene = "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn";
    private const string RichTextScene = "res://client/scripts/ui/official_kit/OfficialRichText.tscn";
    private const string ButtonScene = "res://client/scripts/ui/official_kit/OfficialButton.tscn";
    private const string ScrollBarScene = "res://client/scripts/ui/official_kit/OfficialScrollBar.tscn";
    private const string ScrollListScene = "res://client/scripts/ui/official_kit/OfficialScrollList.tscn";

    /// <summary>
    /// Opaque frame asset references, always wrapped by OfficialSkinPresets.Frames before they are
    /// assigned. They are used as written and never parsed here.
    /// </summary>
    private const string FrameWindowShell = "res://client/assets/官服原始/659c653f72b0d32d8ecc29a8b1dbbbce7b57b9e787dd911a19a8e647b50db5fa.tp@官服原始_20261027_65:0x00000E47:2008";
    private const string FrameTitleBar = "res://client/assets/官服原始/55a1af19e423ac2a67e5b37d8d55e655589d542607e98f67b573e2addd3a5178.tp@官服原始_20261027_55:0x00000F0A:3504";
    private const string FrameTitlePlate = "res://client/assets/官服原始/dddb8fb5d1e5a33af3a4d359f98be09485649968b96afc2b13b3e1123feda877.tp@官服原始_20261027_dd:0x000014FD:3552";
    private const string FrameCloseButton = "res://client/assets/官服原始/63ddf9904d43b07877ca85bdfcb7ff6692ca4b4410dd5cb3594b5e1ea35a1e3f.tp@官服原始_20261027_63:0x00001513:2068";
    private const string FrameLightBorderedPanel = "res://client/assets/官服原始/f0ae16992ddcb6405dcd18e2fe585373e314a18b570629f554deb39202176505.tp@官服原始_20261027_f0:0x00001025:2084";
    private const string FrameSolidDarkDialogBackdrop = "res://client/assets/经典风格/官服新版经典/dialog_hd19/img_对话框_bg2.tcp";
    private const string FrameDarkInsetPanel = "res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248";
    private const string FrameLightSilverSlotBar = "res://client/assets/官服原始/f8c2a7656a94db7f7ec48a9929780fa665161ec8756f45461c5561146387abd2.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x000000D0:1328";
    private const string FrameRedButton = "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084";
    private const string FrameBlueSecondaryButton = "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040";
    private const string FrameScrollTrackVertical = "res://client/assets/官服原始/8edc6cb3fac62cab01c81b1d098edf0578feee323629f4ba9725de26480f2888.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000175:1312";
    private const string FrameScrollArrowUp = "res://client/assets/官服原始/8b61985d467d7be4684045993656188d727798b7237b0fc85ee29c6d4f5d7d53.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000013:1128";
    private const string FrameScrollArrowDown = "res://client/assets/官服原始/23dd3881b96495fcce28ca1edbee23ac547cde1841f83e47c102a8150dfc00d9.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000008:1128";
    private const string FrameScrollThumbVertical = "res://client/assets/官服原始/9412187afdd3ef6fb74c7638d3922c86d43295a901966aab903be7cee13a1117.tp@官服原始_20261027_94:0x000001AE:1796";
    private const string FrameSelectedRow = "res://client/assets/官服原始/c5d3a7b6bca317020f69349649bea37d4344b2e01a20b3fa57f988bd97c13b32.tp@官服原始_20261027_c5:0x0000135F:1328";
    private const string FrameScrim = "res://client/assets/官服原始/6d82005762034b5846fc98f2fb3a5b8e66f75b60c16f46d62a40849ea92e231b.tp@官服原始_20261027_6d:0x00000C2D:1296";
    private const string FrameListSlot = "res://client/assets/官服原始/2a456346ae165c8474f83757e2d4e30f45c9c583c313720fe9a17d836a9cfbd9.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x0000001E:2612";

    /// <summary>构建一套完整的官版窗口装饰：外壳 + 标题条 + 题名牌 + 可选右上角关闭按钮。
    /// 同名子节点已存在则复用。plateW 为题名牌宽度，默认 192。</summary>
    public static OfficialNineSlice BuildWindowChrome(
        Control host,
        float w, float h,
        string title,
        Action onClose,
        out OfficialRichText titleLabel,
        float plateW = 192f)
    {
        // The host keeps its current position but is resized to w×h first. All chrome children
        // below are placed in the host's local coordinates, starting at 0,0.
        OfficialSkinPresets.ApplyBox(host, host.Position.X, host.Position.Y, w, h);
        // The shell covers the whole host. Pass lets it take mouse events while still passing them
        // on to its parent, unlike the title parts, which ignore the mouse.
        OfficialNineSlice shell = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(host, "WindowShell", NineSliceScene);
        shell.FramePaths = OfficialSkinPresets.Frames(FrameWindowShell);
        shell.StretchFlag = 3;
        shell.PatchMargins = OfficialSkinPresets.DialogShellPatch;
        shell.TileCenter = true;
        shell.MouseFilter = Control.MouseFilterEnum.Pass;
        OfficialSkinPresets.ApplyBox(shell, 0, 0, w, h);
        shell.RefreshVisual();

        // The title bar spans the full width at TITLE_BAR_H. It ignores the mouse so that clicks
        // reach the close button and the content under it.
        OfficialNineSlice titleBar = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(host, "TitleBar", NineSliceScene);
        titleBar.FramePaths = OfficialSkinPresets.Frames(FrameTitleBar);
        titleBar.StretchFlag = 1;
        titleBar.PatchMargins = OfficialSkinPresets.DialogTitleBarPatch;
        titleBar.TileCenter = true;
        titleBar.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(titleBar, 0, 0, w, TITLE_BAR_H);
        titleBar.RefreshVisual();

        OfficialNineSlice plate = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(host, "TitlePlate", NineSliceScene);
        plate.FramePaths = OfficialSkinPresets.Frames(FrameTitlePlate);
        plate.StretchFlag = 1;
        plate.PatchMargins = OfficialSkinPresets.DialogTitlePlatePatch;
        plate.TileCenter = true;
        plate.MouseFilter = Control.MouseFilterEnum.Ignore;
        // The plate is centred horizontally and is 27 high. For example, w=350 and plateW=192 give
        // x=(350-192)*0.5=79, so the plate spans 79..271.
        OfficialSkinPresets.ApplyBox(plate, (w - plateW) * 0.5f, 0f, plateW, 27f);
        plate.RefreshVisual();

        titleLabel = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(host, "TitleLabel", RichTextScene);
        titleLabel.FontSize = 16;
        titleLabel.SingleLine = true;
        titleLabel.AlignMode = 1; // Center
        titleLabel.DefaultColorRgb = 0xFFFFFF;
        titleLabel.EdgeColorRgb = 0x1A120B;
        titleLabel.EdgeLen = 1;
        titleLabel.BoundHeight = TITLE_BAR_H - 5;
        titleLabel.VerticalBoundAlign = 1;
        titleLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
        // The label is inset 40 px on both sides, leaving room for the close button on the right.
        // For w=350 the box is x=40, width 270, y=3, height 26, and it is centred in that box.
        OfficialSkinPresets.ApplyBox(titleLabel, 40, 3, w - 80, TITLE_BAR_H - 5);
        // A null title becomes an empty string, so SetContent never receives null.
        titleLabel.SetContent(title ?? "");

        // The close button is created only when a callback is supplied; otherwise the chrome has
        // no close button at all.
        if (onClose != null)
        {
            OfficialButton closeBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(host, "CloseBtn", ButtonScene);
            closeBtn.StretchFlag = 0;
            // The 18×18 button sits 26 px from the right edge and 6 px from the top. For w=350 it
            // occupies x=324..342.
            OfficialSkinPresets.ApplyBox(closeBtn, w - 26, 6, 18, 18);
            closeBtn.SetFrames(OfficialSkinPresets.Frames(FrameCloseButton));
            closeBtn.Activated += () => onClose();
        }
        // Only the shell is returned. The title label reaches the caller through the out
        // parameter, so the title can be changed later.
        return shell;
    }

    /// <summary>创建实心容器（弹窗背板等）。
    /// parent 是挂载父节点；name 在父节点里唯一；style 决定底图；blockInput 为 true 时拦截鼠标。</summary>
    public static OfficialNineSlice CreateSolidContainer(
        Node parent,
        string name,
        float x, float y, float w, float h,
        OfficialSolidContainerStyle style = OfficialSolidContainerStyle.DarkDialog,
        bool blockInput = false)
    {
        OfficialNineSlice nine = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(parent, name, NineSliceScene);
        // The style selects a matching frame and patch-margin pair. Any value not listed,
        // including DarkDialog itself, falls through to the dark dialog backdrop, and only
        // LightParchment turns TileCenter off.
        switch (style)
        {
            case OfficialSolidContainerStyle.WindowShell:
                nine.FramePaths = OfficialSkinPresets.Frames(FrameWindowShell);
                nine.PatchMargins = OfficialSkinPresets.DialogShellPatch;
                nine.TileCenter = true;
                break;
            case OfficialSolidContainerStyle.LightParchment:
                nine.FramePaths = OfficialSkinPresets.Frames(FrameLightBorderedPanel);
                nine.PatchMargins = OfficialSkinPresets.LightPanelPatch;
                nine.TileCenter = false;
                break;
            case OfficialSolidContainerStyle.DarkDialog:
            default:
                nine.FramePaths = OfficialSkinPresets.Frames(FrameSolidDarkDialogBackdrop);
                nine.PatchMargins = OfficialSkinPresets.SolidDarkDialogPatch;
                nine.TileCenter = true;
                break;
        }
        // These settings are shared by every style and are applied after the switch, so each style
        // gets the same stretch mode and full opacity.
        nine.StretchFlag = 3;
        nine.AlphaByte = 255;
        nine.BlockInput = blockInput;
        // With blockInput the container stops mouse events so that nothing underneath reacts.
        // Otherwise it ignores them, and clicks go to its children or to controls behind it.
        nine.MouseFilter = blockInput ? Control.MouseFilterEnum.Stop : Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(nine, x, y, w, h);
        nine.RefreshVisual();
        return nine;
    }

    /// <summary>创建嵌入框（用于列表卡片等）。每个调用方都会有自己的子控件，容器只做背板。</summary>
    public static OfficialNineSlice CreateDarkInset(Node parent, string name, float x, float y, float w, float h)
    {
        // The inset is only a backplate. It ignores the mouse, so any controls the caller places
        // on top of it receive input normally.
        OfficialNineSlice nine = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(parent, name, NineSliceScene);
        nine.FramePaths = OfficialSkinPresets.Frames(FrameDarkInsetPanel);
        nine.StretchFlag = 3;
        nine.PatchMargins = OfficialSkinPresets.DarkInsetPanelPatch;
        nine.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(nine, x, y, w, h);
        nine.RefreshVisual();
        return nine;
    }

    /// <summary>创建浅银色横向栏。</summary>
    public static OfficialNineSlice CreateLightSlotBar(Node parent, string name, float x, float y, float w, float h)
    {
        // Same pattern as CreateDarkInset, using the silver bar frame and its own patch margins;
        // the bar is also mouse-transparent.
        OfficialNineSlice nine = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(parent, name, NineSliceScene);
        nine.FramePaths = OfficialSkinPresets.Frames(FrameLightSilverSlotBar);
        nine.StretchFlag = 3;
        nine.PatchMargins = OfficialSkinPresets.LightSilverSlotBarPatch;
        nine.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(nine, x, y, w, h);
        nine.RefreshVisual();
        return nine;
    }

    /// <summary>OfficialRichText 标准包装。默认：FontSize=16 + SingleLine=true + 描边色 0x1A120B。</summary>
    public static OfficialRichText CreateRichLabel(
        Node parent,
        string name,
        float x, float y, float w, float h,
        string text = "",
        int fontSize = 16,
        int alignMode = 0, // 0=Left, 1=Center, 2=Right
        bool singleLine = true,
        int colorRgb = 0xF5_EE_D8,
        int edgeLen = 1)
    {
        // The edge colour is fixed, while colour, size, alignment and edge width come from the
        // arguments. BoundHeight equals the box height h.
        OfficialRichText rt = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(parent, name, RichTextScene);
        rt.FontSize = fontSize;
        rt.SingleLine = singleLine;
        rt.AlignMode = alignMode;
        rt.DefaultColorRgb = colorRgb;
        rt.EdgeColorRgb = 0x1A120B;
        rt.EdgeLen = edgeLen;
        rt.BoundHeight = h;
        // Single-line labels get vertical bound alignment 1 and multi-line labels get 0, so the
        // same box height is treated differently depending on singleLine.
        rt.VerticalBoundAlign = singleLine ? 1 : 0;
        rt.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(rt, x, y, w, h);
        rt.SetContent(text ?? "");
        return rt;
    }

    /// <summary>主操作按钮 / 取消按钮 的预设工厂：把 OfficialButton 一站式构建好。
    /// 取消按钮用蓝色次按钮皮，主操作按钮用红色按钮皮。</summary>
    public static OfficialButton CreatePresetButton(
        Node parent,
        string name,
        string caption,
        float x, float y, float w, float h,
        Action onActivated,
        bool primaryRed = false)
    {
        OfficialButton btn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(parent, name, ButtonScene);
        // PresetButton 不走自动缩放。
        OfficialSkinPresets.StylePresetButton(btn,
            primaryRed ? FrameRedButton : FrameBlueSecondaryButton,
            primaryRed ? OfficialSkinPresets.RedButtonPatch : OfficialSkinPresets.BlueSecondaryButtonPatch,
            false);
        // A null caption is shown as empty text.
        btn.CaptionText = caption ?? "";
        OfficialSkinPresets.ApplyBox(btn, x, y, w, h);
        // With a null callback no handler is attached, and the button renders but does nothing
        // when activated.
        if (onActivated != null)
            btn.Activated += () => onActivated();
        return btn;
    }

    /// <summary>垂直滚动条快捷构建器。
    /// 含上下箭头 + 滑块；x,y,h 是滚动条轨道盒子。</summary>
    public static void ConfigureVerticalScrollBar(OfficialScrollBar bar, float x, float y, float h, float w = 14f)
    {
        // A null bar is ignored silently, so callers may pass the result of a lookup that failed.
        if (bar == null) return;
        bar.TrackFramePaths = OfficialSkinPresets.Frames(FrameScrollTrackVertical);
        bar.TrackStretchFlag = 3;
        bar.TrackPatchMargins = OfficialSkinPresets.ScrollTrackVerticalPatch;
        bar.UpButtonFrames = OfficialSkinPresets.Frames(FrameScrollArrowUp);
        // The arrow buttons are square at the bar width. The thumb keeps the bar width but never
        // shrinks below 24 px tall.
        bar.UpButtonSize = OfficialSkinPresets.Vec(w, w);
        bar.DownButtonFrames = OfficialSkinPresets.Frames(FrameScrollArrowDown);
        bar.DownButtonSize = OfficialSkinPresets.Vec(w, w);
        bar.ThumbButtonFrames = OfficialSkinPresets.Frames(FrameScrollThumbVertical);
        bar.ThumbStretchFlag = 3;
        bar.ThumbPatchMargins = OfficialSkinPresets.ScrollThumbVerticalPatch;
        bar.ThumbMinSize = OfficialSkinPresets.Vec(w, 24f);
        // The bar's box is w wide and h tall at x,y; the track fills that box.
        OfficialSkinPresets.ApplyBox(bar, x, y, w, h);
        bar.RefreshVisual();
    }

    /// <summary>一次性构建：背板 + OfficialScrollList 列表层 + OfficialScrollBar 滚动条。
    /// 返回列表 + 滚动条的 ValueTuple 方便调用方继续绑定回调。
    /// totalW：整块宽度（含滚动条）；h：可视窗口高度；rowH：列表单行高（取默认 28 时按 30 处理）；
    /// 默认 barW 取 14；如果业务侧需要更宽的拖动槽请显式传 barW。</summary>
    public static (OfficialScrollList list, OfficialScrollBar bar) CreateScrollListWithBar(
        Node parent,
        string namePrefix,
        float x, float y,
        float totalW, float h,
        float rowH = 28f,
        float barW = 14f,
        bool withDarkBackdrop = true)
    {
        // The optional backdrop covers the whole block, scroll bar included, and is named with the
        // Bg suffix so that repeated calls reuse it.
        if (withDarkBackdrop)
            CreateDarkInset(parent, namePrefix + "Bg", x, y, totalW, h);

        float outerPad = 4f; // 四边内边距
        // Only the default 28 is promoted to 30. Any other row height is used unchanged, so 32
        // stays 32.
        float effRowH = Mathf.IsEqualApprox(rowH, 28f) ? 30f : rowH;
        // Three paddings are taken out: left, the gap between list and bar, and right. With
        // totalW=300, barW=14 and h=200 the list is 300-14-12=274 wide and 200-8=192 tall. It is
        // clamped to at least 40 wide and one row tall.
        float listW = Math.Max(40f, totalW - barW - outerPad * 3f);
        float listH = Math.Max(effRowH, h - outerPad * 2f);

        OfficialScrollBar bar = OfficialSkinPresets.EnsureKitChild<OfficialScrollBar>(parent, namePrefix + "Bar", ScrollBarScene);
        // The bar sits flush against the right padding. With x=0 and totalW=300 it spans 282..296,
        // the list spans 4..278, and there is a 4 px gap between them.
        ConfigureVerticalScrollBar(bar, x + totalW - barW - outerPad, y + outerPad, listH, barW);

        OfficialScrollList list = OfficialSkinPresets.EnsureKitChild<OfficialScrollList>(parent, namePrefix + "List", ScrollListScene);
        OfficialSkinPresets.ApplyBox(list, x + outerPad, y + outerPad, listW, listH);
        // The list is given the same width and row height as its box. It is then bound to the bar
        // configured above, so list scrolling and bar dragging stay linked.
        list.ConfigureStandardDarkVirtualList(listW, effRowH, 4f, 1);
        list.BindScrollBar(bar);
        return (list, bar);
    }

    /// <summary>输入算式的备用列表入口：目前与 CreateScrollListWithBar 相同，带背板。</summary>
    public static (OfficialScrollList list, OfficialScrollBar bar) CreateParchmentScrollListWithBar(
        Node parent,
        string namePrefix,
        float x, float y,
        float totalW, float h,
        float rowH = 28f,
        float barW = 14f)
    {
        // This forwards with the backdrop forced on, so callers of this entry cannot turn the
        // backdrop off.
        return CreateScrollListWithBar(parent, namePrefix, x, y, totalW, h, rowH, barW, withDarkBackdrop: true);
    }

    /// <summary>输入算式备用行皮：选中时加选中框，未选中时不加框；
    /// 改 <see cref="OfficialButton.SelectedState"/> 后需调本方法刷新皮肤。</summary>
    public static void ApplyParchmentRowStyle(OfficialButton rowBtn, bool selected)
    {
        // A null row is ignored.
        if (rowBtn == null) return;
        rowBtn.StretchFlag = 1;
        rowBtn.PatchMargins = OfficialSkinPresets.LightTextBarPatch;
        rowBtn.TileCenter = false;
        rowBtn.CheckMode = 2;
        rowBtn.FontSize = 16;
        rowBtn.ColorRgb = 0x12_14_23;
        rowBtn.ColorEnterRgb = 0x5C_3A_1E; // 悬停文字色
        rowBtn.ColorCheckRgb = 0x12_14_23;
        rowBtn.EdgeLen = 0;
        rowBtn.EdgeLenCheck = 0;
        // The selected state is set before the frames are chosen. An unselected row gets an empty
        // frame list, so only its text is drawn, and RefreshVisual then applies the whole skin.
        rowBtn.SetSelectedState(selected);
        rowBtn.FramePaths = selected
            ? OfficialSkinPresets.Frames(FrameSelectedRow)
            : Array.Empty<string>();
        rowBtn.RefreshVisual();
    }

    /// <summary>确认框快捷入口（业务侧危险操作二次确认专用）。
    /// title：标题牌文字；message：正文；
    /// onConfirm/onCancel：用户选定后的回调，确认框在回调前自动关闭；
    /// confirmText：主按钮文字；cancelText：取消按钮文字；
    /// countdownSec：大于 0 时主按钮倒计时结束前不可点；hostOverride 为空时默认挂到 UIManager.HudLayer。</summary>
    public static OfficialConfirmModal ShowConfirm(
        string title,
        string message,
        Action onConfirm,
        Action onCancel = null,
        string confirmText = "确 定",
        string cancelText = "取 消",
        int countdownSec = 0,
        Node hostOverride = null)
    {
        // The closed flag and the modal variable are captured by Cleanup and by the signal
        // handlers. Cleanup frees the modal at most once, and IsInstanceValid covers a modal that
        // is null or already freed.
        bool closed = false;
        OfficialConfirmModal modal = null;
        Action onConfirmWrapped = onConfirm;
        Action onCancelWrapped = onCancel;
        void Cleanup()
        {
            if (closed) return;
            closed = true;
            if (GodotObject.IsInstanceValid(modal))
                modal.QueueFree();
        }

        // An explicit host wins; otherwise the HUD layer is used. When neither exists the method
        // logs an error and returns null, so callers must check the result.
        Node host = hostOverride ?? UIManager.Instance?.HudLayer;
        if (host == null)
        {
            GameLog.E("[OfficialModalHelper.ShowConfirm] host/HudLayer null · 弹窗跳过");
            return null;
        }

        modal = OfficialSkinPresets.InstantiateKit<OfficialConfirmModal>(
            "res://client/scripts/ui/official_kit/OfficialConfirmModal.tscn",
            "OfficialConfirmPopup");
        // 弹窗按整屏尺寸放入父级。
        modal.ZIndex = 900;
        OfficialSkinPresets.ApplyBox(modal, 0, 0, UIManager.GAME_W, UIManager.GAME_H);
        host.AddChild(modal);
        closed = false;
        // Cleanup runs before the user callback, so the modal is already queued for freeing when
        // onConfirm or onCancel executes.
        modal.Confirmed += () =>
        {
            Cleanup();
            onConfirmWrapped?.Invoke();
        };
        modal.Cancelled += () =>
        {
            Cleanup();
            onCancelWrapped?.Invoke();
        };
        // The empty strings and zeros fill OpenModal parameters this helper does not use.
        // cancelText is passed as given, including the null that ShowAlert supplies.
        modal.OpenModal(
            title ?? "确认",
            message ?? "",
            "",
            0,
            0,
            "",
            confirmText ?? "确 定",
            cancelText);

        // countdownSec > 0 时显示倒计时禁用主按钮（用户尚未读完警告就不会被点）。
        OfficialButton confirmBtn = modal.GetNodeOrNull<OfficialButton>("ConfirmBtn");
        // The countdown applies only if the modal contains a node named ConfirmBtn. With
        // countdownSec=3 the caption reads "(3)", then "(2)" and "(1)" after each one-second tick.
        // On the third tick left reaches 0, the button is re-enabled, its caption is restored and
        // the timer is freed.
        if (countdownSec > 0 && confirmBtn != null)
        {
            int left = countdownSec;
            confirmBtn.IsDisabled = true;
            confirmBtn.CaptionText = confirmText + "(" + left + ")";
            Timer timer = new Timer { WaitTime = 1.0, OneShot = false, Autostart = true };
            // The timer is a child of the modal, so it is freed together with the modal if the
            // popup closes before the countdown ends.
            modal.AddChild(timer);
            timer.Timeout += () =>
            {
                left--;
                if (left <= 0)
                {
                    // Each tick checks that the button is still valid before touching it.
                    if (GodotObject.IsInstanceValid(confirmBtn))
                    {
                        confirmBtn.IsDisabled = false;
                        confirmBtn.CaptionText = confirmText ?? "确 定";
                    }
                    timer.Stop();
                    timer.QueueFree();
                    return;
                }
                if (GodotObject.IsInstanceValid(confirmBtn))
                    confirmBtn.CaptionText = confirmText + "(" + left + ")";
            };
        }
        return modal;
    }

    /// <summary>信息框（单按钮「确定」提示），基于 ShowConfirm。</summary>
    public static OfficialConfirmModal ShowAlert(
        string title,
        string message,
        Action onOk = null,
        string okText = "确 定")
        => ShowConfirm(title, message, onConfirm: onOk, onCancel: null, confirmText: okText, cancelText: null, countdownSec: 0);

    /// <summary>官版选项列表弹窗（按文字回调）：点任一选项行后以该行文字走 <paramref name="onPick"/>。
    /// 返回浮层根节点。</summary>
    public static Control ShowSelect(
        string title,
        IEnumerable<string> options,
        Action<string> onPick)
    {
        // The options are copied once, so index i always maps back to the same label. Indices
        // outside the list are dropped. Only the overlay is returned, and the force-close delegate
        // is discarded.
        List<string> labels = options != null ? new List<string>(options) : new List<string>();
        return ShowSelect(title, labels, idx =>
        {
            if (idx >= 0 && idx < labels.Count)
                onPick?.Invoke(labels[idx]);
        }, null).overlay;
    }

    /// <summary>当前是否有官版选项盖层处于打开状态。</summary>
    public static bool HasActiveSelectOverlay => OfficialSelectOverlayHost.AnyActive;

    /// <summary>官版选项列表弹窗：全屏遮罩 + 居中窗口 + 可滚动选项列表 + 取消按钮。
    /// ESC、标题栏关闭、取消按钮、在遮罩或窗口上按鼠标右键：关闭并走 onCancel；
    /// 点任一选项行：关闭并以行号走 onPick。
    /// 返回 (浮层根, 强制关闭委托)：<c>forceCloseRef</c> 可多次安全调用（幂等 QueueFree）。</summary>
    public static (Control overlay, Action forceCloseRef) ShowSelect(
        string title,
        IEnumerable<string> options,
        Action<int> onPick,
        Action onCancel = null)
    {
        // Without a HUD layer both tuple items are null, so callers must check them before use.
        if (UIManager.Instance?.HudLayer == null)
        {
            GameLog.E("[OfficialModalHelper.ShowSelect] HudLayer null · 弹窗跳过");
            return (null, null);
        }
        // 复制选项，行号与选项一一对应。
        List<string> labels = options != null ? new List<string>(options) : new List<string>();
        bool closed = false;

        // ===== 全屏浮层 =====
        OfficialSelectOverlayHost overlay = new OfficialSelectOverlayHost();
        overlay.Name = "OfficialSelectOverlay";
        overlay.MouseFilter = Control.MouseFilterEnum.Stop;
        overlay.ZIndex = 900;
        OfficialSkinPresets.ApplyBox(overlay, 0, 0, UIManager.GAME_W, UIManager.GAME_H);
        UIManager.Instance.HudLayer.AddChild(overlay);

        // The scrim is drawn at alpha 150 out of 255 over the whole screen and blocks input
        // itself.
        OfficialNineSlice scrim = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(overlay, "Scrim", NineSliceScene);
        scrim.FramePaths = OfficialSkinPresets.Frames(FrameScrim);
        scrim.StretchFlag = 3;
        scrim.PatchMargins = OfficialSkinPresets.ItemSlotLockMaskPatch;
        scrim.AlphaByte = 150;
        scrim.BlockInput = true;
        OfficialSkinPresets.ApplyBox(scrim, 0, 0, UIManager.GAME_W, UIManager.GAME_H);
        scrim.RefreshVisual();

        // The window is a plain Control, centred in the game area and 350×326, that hosts the
        // chrome, the list and the cancel button.
        float winW = 350f;
        float winH = 326f;
        Control win = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        win.Name = "SelectWindow";
        win.MouseFilter = Control.MouseFilterEnum.Stop;
        OfficialSkinPresets.ApplyBox(win, (UIManager.GAME_W - winW) * 0.5f, (UIManager.GAME_H - winH) * 0.5f, winW, winH);
        overlay.AddChild(win);
        closed = false;

        // Cleanup marks the overlay as closing, then frees it once. It is also returned as the
        // force-close delegate, and calling it that way does not invoke onCancel.
        void Cleanup()
        {
            if (closed)
                return;
            closed = true;
            overlay.MarkClosing();
            if (GodotObject.IsInstanceValid(overlay))
                overlay.QueueFree();
        }
        // ESC 取消。
        overlay.OnEscapeCancel = () =>
        {
            Cleanup();
            onCancel?.Invoke();
        };

        // The chrome's close button follows the same path as ESC: close first, then onCancel.
        BuildWindowChrome(win, winW, winH, title ?? "请选择", () =>
        {
            Cleanup();
            onCancel?.Invoke();
        }, out _, plateW: 192f);

        // With winW=350 and winH=326: innerW=318, listContentW=304 and listH=234. The list starts
        // at y=38, just below the 31 px title bar. The bar spans x=320..334, leaving the 16 px
        // right margin.
        float padX = 16f;
        float listTopY = 38f;
        float innerW = winW - padX * 2f;
        float listH = winH - 92f;
        float barW = 14f;
        float listContentW = innerW - barW;
        float cellH = 28f;

        // 列表背板。
        OfficialNineSlice listFrame = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(win, "OptionListParchmentBg", NineSliceScene);
        listFrame.FramePaths = OfficialSkinPresets.Frames(FrameListSlot);
        listFrame.StretchFlag = 3;
        // The list backplate uses its own margin values instead of a preset, and it ignores the
        // mouse so the list above it gets the clicks.
        listFrame.PatchMargins = new Vector4I(49, 47, 58, 45);
        listFrame.TileCenter = true;
        listFrame.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(listFrame, padX, listTopY, listContentW, listH);
        listFrame.RefreshVisual();

        OfficialScrollBar bar = OfficialSkinPresets.EnsureKitChild<OfficialScrollBar>(win, "OptionBar", ScrollBarScene);
        ConfigureVerticalScrollBar(bar, padX + listContentW, listTopY, listH, barW);

        float innerPad = 4f;
        // The list sits 4 px inside the backplate, giving 296×226. Rows are 28 tall with a 2 px
        // gap, so a new row starts every 30 px while each scroll step moves 28.
        float listW_inner = Math.Max(40f, listContentW - innerPad * 2f);
        float listH_inner = Math.Max(cellH, listH - innerPad * 2f);

        OfficialScrollList list = OfficialSkinPresets.EnsureKitChild<OfficialScrollList>(win, "OptionList", ScrollListScene);
        list.ClipViewport = true;
        list.ScrollStep = cellH;
        list.CellSize = OfficialSkinPresets.Vec(listW_inner, cellH);
        list.CellGap = OfficialSkinPresets.Vec(0f, 2f);
        list.VirtualRowFrames = Array.Empty<string>();
        list.RowFontSize = 16;
        list.RowColorRgb = 0x12_14_23;
        list.RowColorCheckRgb = 0x12_14_23;
        list.RowColorEnterRgb = 0;
        list.RowEdgeLen = 0;
        list.RowEdgeLenCheck = 0;
        list.RowCaptionAlign = 1; // Center

        OfficialSkinPresets.ApplyBox(list, padX + innerPad, listTopY + innerPad, listW_inner, listH_inner);
        list.BindScrollBar(bar);
        // The labels array is in the same order as the copied list, so the row index reported by
        // RowActivated indexes labels directly.
        list.SetVirtualOptions(labels.ToArray(), Array.Empty<string>(), -1);

        // 可见且选中的行加选中框，其余行不加框。
        void SyncOptionListRowFrames()
        {
            Control contentRoot = list.ContentRoot;
            if (contentRoot == null)
                return;
            foreach (Node child in contentRoot.GetChildren())
            {
                if (child is OfficialButton row)
                {
                    bool selected = row.Visible && row.IsSelected;
                    row.FramePaths = selected
                        ? OfficialSkinPresets.Frames(FrameSelectedRow)
                        : Array.Empty<string>();
                    row.StretchFlag = 1;
                    row.PatchMargins = OfficialSkinPresets.LightTextBarPatch;
                    row.RefreshVisual();
                }
            }
        }

        SyncOptionListRowFrames();
        bar.RefreshVisual();

        // Re-synced after scroll offset and bar ratio changes, because which rows are visible or
        // selected can change when the view moves.
        list.ScrollOffsetChanged += _ => SyncOptionListRowFrames();
        bar.RatioChanged += _ => SyncOptionListRowFrames();

        // Activation refreshes the frames, closes the popup, then reports the row index to onPick.
        list.RowActivated += i =>
        {
            SyncOptionListRowFrames();
            Cleanup();
            onPick?.Invoke(i);
        };

        // ===== 取消键 =====
        float cancelW = 90f;
        float cancelH = 28f;
        float cancelY = winH - cancelH - 12f;
        CreatePresetButton(win, "CancelBtn", "取 消", (winW - cancelW) * 0.5f, cancelY, cancelW, cancelH, () =>
        {
            Cleanup();
            onCancel?.Invoke();
        }, primaryRed: false);

        // 在遮罩或窗口上按鼠标右键：关闭并走 onCancel，事件不再向下传播。
        void StopHost(InputEvent ev)
        {
            if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Right)
            {
                Cleanup();
                onCancel?.Invoke();
                overlay.AcceptEvent();
            }
        }

        // Both the scrim and the window subscribe, so a right click anywhere in the popup cancels
        // it.
        scrim.GuiInput += StopHost;
        win.GuiInput += StopHost;

        // The returned delegate is the same Cleanup, so repeated calls after the first one do
        // nothing.
        return (overlay, Cleanup);
    }
}
