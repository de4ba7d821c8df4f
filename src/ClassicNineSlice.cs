using Godot;

/// <summary>
/// 经典图片九宫格 / 填充绘制控件（Classic.md ContolTile / NineStretch）。
/// 持有一张经典 WAS（取首帧 Frame 作原图）与一个 <see cref="TileMode"/>，
/// 内部驱动 <see cref="NinePatchRect"/>：
/// <list type="bullet">
/// <item><description><see cref="TileMode.NineSlice"/>：1024x1024 切片拉伸 —
/// 四角（原分辨率）+ 四边拉伸 + 中间拉伸，字段 NINE_SLICE=70。</description></item>
/// <item><description><see cref="TileMode.HStretch"/> / <see cref="TileMode.VStretch"/>：
/// H_SLICE=10 / V_SLICE=37 左右/上下拉伸切片。</description></item>
/// <item><description><see cref="TileMode.Tile"/>：平铺（WASUIControlTile，如灰色列表区）。</description></item>
/// <item><description><see cref="TileMode.Stretch"/>：整图拉伸。</description></item>
/// </list>
/// <para>
/// 内部 NinePatchRect 的 Anchors 为 FullRect，随本控件尺寸拉伸填满。
/// </para>
/// </summary>
public partial class ClassicNineSlice : Control
{
    public enum TileMode { Stretch, HStretch, VStretch, NineSlice, Tile, NineSliceB = 8 }

    /// <summary>
    /// 资源目录现状：敞篷车/面板的经典 .was 全是一张 <b>1024x1024 的平铺/拼贴图</b>
    /// （里面含 16x16 阴影块等纹理，并非纯四角装饰）。
    /// 经典本就用 1024x1024 九宫格切（java <c>NINE_SLICE=70 / H_SLICE=10 / V_SLICE=37</c>），
    /// 这里对整张图按 70px 边缘切片，重点是<b>不要把边角汉字压糊</b>。
    /// </summary>
    private const int NINE_SLICE = 70;   // 9-slice 边缘宽（对齐 Java NINE_SLICE）
    private const int H_SLICE = 10;      // 水平 chrome 边框宽
    private const int V_SLICE = 37;      // 垂直 chrome 边框高
    private const int TILE_BORDER_CROP = 6; // Tile 模式计算 RegionRect 时从图边各裁的像素数（Java WASUIControlTile）。
    // 平铺底图边缘为不完整贴图，裁掉即可去除中段横条。

    [Export] public string WasPath { get; set; } = "";
    [Export] public TileMode Mode { get; set; } = TileMode.NineSlice;

    /// <summary>
    /// 显式 patch 厚度（优先级次于 <see cref="PatchMargins"/>）。<c>-1</c> = 走 Mode 默认（NINE_SLICE/H_SLICE/V_SLICE）；
    /// 设这一个数，所有边都同时变厚。
    /// 数值应当 ≤ 原图对应边长的一半（例如 N 原图 1024 → patch ≤ 512）。
    /// </summary>
    [Export] public int PatchMargin { get; set; } = -1;

    /// <summary>
    /// 显式 patch 顺序 (left, top, right, bottom)。
    /// 四个分量都 ≥ 0 时生效，覆盖 <see cref="PatchMargin"/> 与 Mode 默认。
    /// 用于按用户验量确认的「泡泡字面」精调：左竖柱最粗 / 右竖柱中 / 上下横边薄。
    /// </summary>
    [Export] public Vector4I PatchMargins { get; set; } = NO_MARGINS;
    private static readonly Vector4I NO_MARGINS = new(-1, -1, -1, -1);

    private NinePatchRect _patch;

    // ── 边界夹取 ──
    // 控件小于 2*patch 时，NinePatchRect 会按源图原始分辨率画角块，在图中点处相接
    // 造成汉字跨角糊在一起。故只在控件尺寸小于两侧 patch 之和时按控件半尺寸夹取 patch。

    /// <summary>加载时的原始 patch（2*patch ≤ 控件尺寸 时的「标称值」）。</summary>
    private int _baseL, _baseT, _baseR, _baseB;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        _patch = new NinePatchRect { MouseFilter = MouseFilterEnum.Ignore };
        // FullRect anchors keep the inner rect the same size as this control, so resizes reach it
        // through NotificationResized.
        _patch.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_patch);
        // Load needs _patch to exist, so it must come after the child is created; calling Load
        // before _Ready would dereference a null _patch.
        Load(WasPath);
    }

    public void Load(string wasPath)
    {
        WasPath = wasPath;
        if (string.IsNullOrEmpty(wasPath)) return;
        var was = ClassicAssetLoader.LoadWas(wasPath);
        // An invalid asset returns early, leaving the previous texture and margins untouched.
        if (!was.Valid) return;
        _patch.Texture = was.Frames[0, 0];

        // 显式 patch 顺序：Godot 语义 (left, top, right, bottom) —— 优先级最高，独立于 Mode。
        var m = PatchMargins;
        // All four components must be non-negative; a single -1 makes the whole vector fall back
        // to PatchMargin or the Mode default.
        if (m.X >= 0 && m.Y >= 0 && m.Z >= 0 && m.W >= 0)
        {
            _patch.PatchMarginLeft = m.X;
            _patch.PatchMarginTop = m.Y;
            _patch.PatchMarginRight = m.Z;
            _patch.PatchMarginBottom = m.W;
            _patch.AxisStretchHorizontal = NinePatchRect.AxisStretchMode.Stretch;
            _patch.AxisStretchVertical = NinePatchRect.AxisStretchMode.Stretch;
            // The explicit margins are not capped at half the image; only the host-size clamp
            // applies.
            _baseL = m.X; _baseT = m.Y; _baseR = m.Z; _baseB = m.W;
            ClampMarginsToHostSize();
            GameLog.D($"[ClassicNineSlice] {wasPath} · tex={was.Width}x{was.Height} · patch=L{m.X} T{m.Y} R{m.Z} B{m.W} (四边原图参数)");
            return;
        }

        bool explicitThk = PatchMargin >= 0;
        int nine = explicitThk ? PatchMargin : NINE_SLICE;
        int hSlice = explicitThk ? PatchMargin : H_SLICE;
        int vSlice = explicitThk ? PatchMargin : V_SLICE;
        // 切片厚度上限：各切片必须 < 图宽高的一半，否则中腹区被
        // 双向压缩 → 边角文字被挤压。
        int nSafeH = Mathf.Max(1, was.Width / 2 - 1);
        // Caps each slice just under half the image, e.g. a 1024 image gives 511, so the two
        // opposite patches never meet in the source. Images 3px or smaller still get 1.
        int nSafeV = Mathf.Max(1, was.Height / 2 - 1);
        switch (Mode)
        {
            // NineSliceB = 8 与 NineSlice = 3 走同一段 9-slice 逻辑，
            // 区别仅须以显式 PatchMargins 喂入差异化壁厚以呈"左竖柱最粗 / 右竖柱中 / 上下横边薄"字面。
            case TileMode.NineSlice:
            // Both nine-slice modes share this branch; NineSliceB differs only through the
            // PatchMargins fed to it.
            case TileMode.NineSliceB:
                _patch.PatchMarginLeft = Mathf.Min(nine, nSafeH);
                _patch.PatchMarginRight = Mathf.Min(nine, nSafeH);
                _patch.PatchMarginTop = Mathf.Min(nine, nSafeV);
                _patch.PatchMarginBottom = Mathf.Min(nine, nSafeV);
                _patch.AxisStretchHorizontal = NinePatchRect.AxisStretchMode.Stretch;
                _patch.AxisStretchVertical = NinePatchRect.AxisStretchMode.Stretch;
                break;
            case TileMode.HStretch:
                _patch.PatchMarginLeft = Mathf.Min(hSlice, nSafeH);
                _patch.PatchMarginRight = Mathf.Min(hSlice, nSafeH);
                _patch.PatchMarginTop = 0;
                _patch.PatchMarginBottom = 0;
                _patch.AxisStretchHorizontal = NinePatchRect.AxisStretchMode.Stretch;
                // Vertical stretch mode is not set here, so it keeps whatever value it already
                // had.
                break;
            case TileMode.VStretch:
                _patch.PatchMarginTop = Mathf.Min(vSlice, nSafeV);
                _patch.PatchMarginBottom = Mathf.Min(vSlice, nSafeV);
                _patch.PatchMarginLeft = 0;
                _patch.PatchMarginRight = 0;
                _patch.AxisStretchVertical = NinePatchRect.AxisStretchMode.Stretch;
                break;
            case TileMode.Tile:
                // 平铺底图（灰色列表区等）边缘有不完整贴图 → 下沿一小截横条。
                // patch 全为 0，仅把 NinePatchRect.RegionRect 从各边收进 TILE_BORDER_CROP 像素，
                // 让平铺不再采到不完整贴图。
                _patch.PatchMarginLeft = 0;
                _patch.PatchMarginRight = 0;
                _patch.PatchMarginTop = 0;
                _patch.PatchMarginBottom = 0;
                {
                    // The crop is also kept below half the image, so a tiny image still leaves a
                    // region of at least one pixel.
                    int cut = Mathf.Min(TILE_BORDER_CROP, Mathf.Min(nSafeH, nSafeV));
                    int rw = was.Width - cut * 2;
                    int rh = was.Height - cut * 2;
                    // 区域高度取偶数，避免半像素漂移。
                    rh -= rh % 2;
                    // A region that is zero or negative is skipped and the full texture stays in
                    // use.
                    if (rw > 0 && rh > 0)
                        _patch.RegionRect = new Rect2(cut, cut, rw, rh);
                }
                _patch.AxisStretchHorizontal = NinePatchRect.AxisStretchMode.Tile;
                _patch.AxisStretchVertical = NinePatchRect.AxisStretchMode.Tile;
                break;
            case TileMode.Stretch:
                _patch.PatchMarginLeft = 0;
                _patch.PatchMarginRight = 0;
                _patch.PatchMarginTop = 0;
                _patch.PatchMarginBottom = 0;
                // Stretch sets no axis modes and relies on the NinePatchRect defaults.
                break;
        }

        // Stores the unclamped values so a later resize back to a larger size can restore them.
        _baseL = _patch.PatchMarginLeft;
        _baseT = _patch.PatchMarginTop;
        _baseR = _patch.PatchMarginRight;
        _baseB = _patch.PatchMarginBottom;
        ClampMarginsToHostSize();

        GameLog.D($"[ClassicNineSlice] {wasPath} · tex={was.Width}x{was.Height} · mode={Mode} · patch=L{_patch.PatchMarginLeft} T{_patch.PatchMarginTop} R{_patch.PatchMarginRight} B{_patch.PatchMarginBottom}{(explicitThk ? " (explicit)" : " (泡泡字面)")}");

        // 初始尺寸让 IDE 里能看到效果（运行时容器会覆盖 Size）；
        // 用 CustomMinimumSize。
        if (Size == Vector2.Zero && CustomMinimumSize != Vector2.Zero)
            Size = CustomMinimumSize;
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        if (what == NotificationResized) ClampMarginsToHostSize();
    }

    private void ClampMarginsToHostSize()
    {
        if (_patch == null) return;
        int halfW = Mathf.Max(0, (int)(Size.X / 2f));
        int halfH = Mathf.Max(0, (int)(Size.Y / 2f));
        // If left plus right fits the width, both keep their nominal size. Otherwise each is
        // capped at half the width: on a 100px-wide control, 70+70 becomes 50+50.
        bool fitH = _baseL + _baseR <= Size.X;
        bool fitV = _baseT + _baseB <= Size.Y;
        _patch.PatchMarginLeft = fitH ? _baseL : Mathf.Min(_baseL, halfW);
        _patch.PatchMarginRight = fitH ? _baseR : Mathf.Min(_baseR, halfW);
        _patch.PatchMarginTop = fitV ? _baseT : Mathf.Min(_baseT, halfH);
        _patch.PatchMarginBottom = fitV ? _baseB : Mathf.Min(_baseB, halfH);
    }
}
