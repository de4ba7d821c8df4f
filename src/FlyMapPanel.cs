/*
 * Shows a world-map window with seven clickable city hotspots and teleports through the chosen
 * flying-talisman slot. The static Open stores the bag and slot in static pending fields and shows
 * the window. OnOpened copies them into the instance fields that OnCityPressed checks before
 * calling FlyTeleportClient. The window and footer are sized from the base map image's pixel size.
 */
using System;
using DORSAREN;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;

/// <summary>
/// 飞行符·世界地图面板(长安/建邺/傲来/长寿/西梁/宝象/朱紫七城按钮)。
///
/// 流程:
///   1. Open(bag, slot) 记下飞行符格并打开窗口
///   2. 用户点城市按钮 → FlyTeleportClient.TeleportAsync(bag, slot, cityIndex)
///      → 成功后关窗
///
/// 视觉(官方素材,按窗自适应):
///   - 窗壳 BuildWindowChrome · 标题「飞行符 · 世界地图」
///   - 底图 ClassicImageCanvas + 7 个城市按钮热点
/// </summary>
public partial class FlyMapPanel : BasePanel
{
    public const int WINDOW_ID = 31;

    private static readonly string ART_DIR = AssetPaths.ClientAsset("wdf/补充资源/飞行符世界地图/");

    /// <summary>
    /// OffX/OffY place the button texture on the map canvas in image pixels; CityIndex is the value
    /// passed to TeleportAsync, independent of array order.
    /// </summary>
    private record CityBtn(int CityIndex, string Name, string WasFile, int OffX, int OffY);

    private static readonly CityBtn[] Cities = new[]
    {
        new CityBtn(0, "长安", "飞行符按钮_长安.was", 378, 83),
        new CityBtn(1, "建邺", "飞行符按钮_建邺.was", 425, 191),
        new CityBtn(2, "傲来", "飞行符按钮_傲来.was", 574, 244),
        new CityBtn(3, "长寿", "飞行符按钮_长寿.was", 208, 17),
        new CityBtn(4, "西梁", "飞行符按钮_西梁.was", 203, 85),
        new CityBtn(5, "宝象", "飞行符按钮_宝象.was", 186, 161),
        new CityBtn(6, "朱紫", "飞行符按钮_朱紫.was", 249, 224),
    };

    private int _bagIdx = -1;
    private int _slotIdx = -1;
    private bool _built = false;

    private float _winW = 700;
    private float _winH = 408;

    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    /// <summary>
    /// Static because Open runs without an instance; OnOpened moves these into _bagIdx/_slotIdx.
    /// </summary>
    private static int _pendingBag = -1;
    private static int _pendingSlot = -1;

    public static void Open(int bagIdx, int slotIdx)
    {
        _pendingBag = bagIdx;
        _pendingSlot = slotIdx;

        var wm = WindowManager.Instance;
        if (wm == null) { GameLog.E("[FlyMapPanel] WindowManager null"); return; }
        // Closing a visible window first makes ToggleWindow show it rather than hide it, so a
        // second Open with a new slot still ends with the window open.
        if (wm.IsWindowVisible(WINDOW_ID)) wm.CloseWindow(WINDOW_ID);
        wm.ToggleWindow(WINDOW_ID);
    }

    public override void _Ready()
    {
        HasTitleBar = false;
        Name = "FlyMapPanel";
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        IsDraggable = true;
        IsCloseable = true;
        MouseFilter = MouseFilterEnum.Stop;
        base._Ready();

        BuildLayout();
        // Deferred so sizing and centering run after _Ready and base._Ready have finished.
        CallDeferred(MethodName.FitAndCenter);
        GameLog.D("[FlyMapPanel] _Ready · 飞行符世界地图就位");
    }

    public override void OnOpened()
    {
        base.OnOpened();
        _bagIdx = _pendingBag;
        _slotIdx = _pendingSlot;
        GameLog.D($"[FlyMapPanel] OnOpened · 飞行符格 bag={_bagIdx} slot={_slotIdx}");
    }

    public override void OnClosed()
    {
        GameLog.D("[FlyMapPanel] OnClosed");
    }

    private void FitAndCenter()
    {
        CustomMinimumSize = OfficialSkinPresets.Vec(_winW, _winH);
        Size = OfficialSkinPresets.Vec(_winW, _winH);
        SyncBackgroundNow();
        CenterOnGameArea();
    }

    private void BuildLayout()
    {
        // Guard keeps repeated calls from adding a second set of chrome, inset and hotspots.
        if (_built) return;
        _built = true;

        var bg = LoadWas(ART_DIR + "飞行符世界地图_底图.was");
        // If the base map fails to load, 700×372 is assumed: panW = 712, panH = 384, so the window
        // is 744 wide and 36 + 384 + 46 = 466 tall.
        float iw = bg != null ? bg.GetSize().X : 700;
        float ih = bg != null ? bg.GetSize().Y : 372;
        float pad = 16, titleH = 36, innerPad = 6, footerH = 46;
        float panW = iw + innerPad * 2, panH = ih + innerPad * 2;
        _winW = panW + pad * 2;
        _winH = titleH + panH + footerH;

        OfficialModalHelper.BuildWindowChrome(this, _winW, _winH, "飞行符 · 世界地图",
            OnCloseRequested, out _, 192f);
        CustomMinimumSize = OfficialSkinPresets.Vec(_winW, _winH);
        Size = OfficialSkinPresets.Vec(_winW, _winH);

        var mapInset = OfficialModalHelper.CreateDarkInset(this, "MapInset", pad, titleH, panW, panH);
        var mapCanvas = new ClassicImageCanvas();
        mapCanvas.Position = OfficialSkinPresets.Vec(innerPad, innerPad);
        mapCanvas.SetBackground(bg);
        mapInset.AddChild(mapCanvas);

        foreach (var c in Cities)
        {
            var btnTex = LoadWas(ART_DIR + c.WasFile);
            // Copied into locals that the hotspot callback captures, so each button reports its
            // own city.
            int cityIndex = c.CityIndex;
            string cityName = c.Name;
            mapCanvas.AddHotspot(btnTex, OfficialSkinPresets.Vec(c.OffX, c.OffY),
                () => OnCityPressed(cityIndex, cityName));
            // The hotspot is still added with a null texture, and the click handler stays
            // attached.
            if (btnTex == null) GameLog.E($"[FlyMapPanel] 按钮图缺 {c.WasFile}(仍可点·{c.Name})");
        }

        // 底部备注面板：提示文 + 关闭钮(备注不与卷轴画面底部重叠)
        float footerBtnW = 84f;
        // Places the footer row 6 px below the map inset, inside the 46 px footer band counted in
        // _winH.
        float footerY = titleH + panH + 6f;
        OfficialModalHelper.CreateRichLabel(this, "HintLabel", pad, footerY,
            panW - footerBtnW - 10f, 28, "点击世界地图上的城市即可使用飞行符传送",
            fontSize: 16, alignMode: 0,
            singleLine: false, colorRgb: 0xF5EED8);
        OfficialModalHelper.CreatePresetButton(this, "CloseFooterBtn", "关 闭",
            _winW - pad - footerBtnW, footerY, footerBtnW, 28, OnCloseRequested);
    }

    // ==================== 城市按钮交互 ====================

    private async void OnCityPressed(int cityIndex, string cityName)
    {
        GameLog.D($"[FlyMapPanel] 点城市 [{cityIndex}]{cityName} · 飞行符格 bag={_bagIdx} slot={_slotIdx}");
        // Both indices start at -1, so this catches a window opened without a slot from Open.
        if (_bagIdx < 0 || _slotIdx < 0)
        {
            Feedback.Emit(FeedbackEvent.Fail, "飞行符", "未指定飞行符");
            return;
        }

        var ok = await FlyTeleportClient.TeleportAsync(_bagIdx, _slotIdx, cityIndex);
        // On failure the window stays open so another city can be tried.
        if (ok) WindowManager.Instance?.CloseWindow(WINDOW_ID);
    }

    private static Texture2D? LoadWas(string resPath)
    {
        var wr = LayeredWasStack.LoadCachedReader(resPath);
        // Returns null for a missing, invalid or frameless file; only the GetFrame(0, 0) image is
        // turned into a texture.
        if (wr == null || !wr.IsValid || wr.FrameNum <= 0) return null;
        var fd = wr.GetFrame(0, 0);
        if (fd == null || fd.Value.Img == null) return null;
        return ImageTexture.CreateFromImage(fd.Value.Img);
    }
}
