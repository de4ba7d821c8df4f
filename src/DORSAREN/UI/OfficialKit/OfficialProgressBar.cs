using Godot;
namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// 官方型进度条 RVC 组件（底图 + 前景裁剪）。
/// <para>
/// 用法：<c>OfficialProgressBar</c> 主控件需覆盖整条轨道（Rect 已知），
/// 内部分两层：
/// <list type="bullet">
/// <item>
/// <c>Bg</c>：<see cref="OfficialNineSlice"/> 子节点，承载轨道底图（hp_bg / experience_bg），
/// 在 <see cref="BgFramePaths"/> 修改时由脚本同步
/// <see cref="BgStretchFlag"/> / <see cref="BgPatchMargins"/>，铺满主控件。
/// </item>
/// <item>
/// <c>Clip</c>：<see cref="Control"/> 裁剪容器；其内部 <c>Fill</c> 是
/// <see cref="TextureRect"/>，承载前景资源（hp / experience）。
/// <list type="bullet">
/// <item>横向（<see cref="Vertical"/> = false）：Clip 高度使用
/// <c>主控件 Height</c>，宽度 = <c>round(Ratio * Width)</c>，Fill 锚定在 Clip
/// 的左上 +<see cref="FillSourceOffset"/>；让资源的左侧端头作为进度起点。</item>
/// <item>纵向（<see cref="Vertical"/> = true）：Clip 宽度使用
/// <c>主控件 Width</c>，高度 = <c>round(Ratio * Height)</c>，Fill 锚定在 Clip
/// 的左下 +<see cref="FillSourceOffset"/>-Y，让资源底部端头作为进度下沿收尾。</item>
/// </list>
/// </item>
/// <item>支持横向（默认）/ 纵向裁剪；当 <see cref="FillFramePaths"/> 是多帧时使用首帧作为静态资源。</item>
/// </list>
/// 帧资源通过 <see cref="OfficialKitAssets"/> 加载。
/// </para>
/// </summary>
[GlobalClass]
public partial class OfficialProgressBar : Control
{
    private OfficialNineSlice? _bg;
    private Control? _clip;
    private TextureRect? _fill;
    private bool _inRefresh;

    // ---- 轨道底图 ----
    private string[] _bgFramePaths = System.Array.Empty<string>();

    [Export]
    public string[] BgFramePaths
    {
        get => _bgFramePaths;
        set
        {
            // A null assignment becomes an empty array, so the getter never returns null.
            _bgFramePaths = value ?? System.Array.Empty<string>();
            if (IsNodeReady() && !_inRefresh)
            {
                RefreshVisual();
            }
        }
    }

    [Export]
    public int BgStretchFlag { get; set; } = 3;

    [Export]
    public Vector4I BgPatchMargins { get; set; } = Vector4I.Zero;

    // ---- 进度前景 ----
    private string[] _fillFramePaths = System.Array.Empty<string>();

    [Export]
    public string[] FillFramePaths
    {
        get => _fillFramePaths;
        set
        {
            // A null assignment becomes an empty array, so the getter never returns null.
            _fillFramePaths = value ?? System.Array.Empty<string>();
            if (IsNodeReady() && !_inRefresh)
            {
                RefreshVisual();
            }
        }
    }

    /// <summary>
    /// 多帧别名（与 <see cref="FillFramePaths"/> 等价），便于编辑器显式表明 "frames"
    /// 语义；与 <see cref="FillFramePaths"/> 共享底层数组。
    /// </summary>
    [Export]
    public string[] FillFrames
    {
        get => FillFramePaths;
        // Assigning through FillFramePaths keeps both properties on one backing array and triggers
        // the same refresh.
        set => FillFramePaths = value ?? System.Array.Empty<string>();
    }

    [Export]
    public int FillStretchFlag { get; set; } = 3;

    [Export]
    public Vector4I FillPatchMargins { get; set; } = Vector4I.Zero;

    /// <summary>
    /// 进度起点在 <c>Fill</c> 自身坐标系中的偏移。
    /// 横向时表示资源左侧端头的向右/向下修正量；
    /// 纵向时表示资源底部端头修正量。
    /// </summary>
    [Export]
    public Vector2 FillSourceOffset { get; set; } = Vector2.Zero;

    // ---- 进度比例 ----
    private float _ratio = 1.0f;

    [Export(PropertyHint.Range, "0,1,0.01")]
    public float Ratio
    {
        get => _ratio;
        set
        {
            float clamped = Mathf.Clamp(value, 0f, 1f);
            // Skipping near-equal values avoids redundant clip updates; SetRatio bypasses this
            // check and always recomputes.
            if (Mathf.IsEqualApprox(_ratio, clamped))
            {
                return;
            }
            _ratio = clamped;
            // Before _Ready the child nodes are not looked up yet, so only the stored value
            // changes; _Ready applies it later.
            if (IsNodeReady() && !_inRefresh)
            {
                UpdateClipRect();
            }
        }
    }

    [Export]
    public bool Vertical { get; set; }

    public override void _Ready()
    {
        _bg = GetNodeOrNull<OfficialNineSlice>("Bg");
        _clip = GetNodeOrNull<Control>("Clip");
        _fill = GetNodeOrNull<TextureRect>("Clip/Fill");
        // The bar is display-only, so clicks pass through to controls beneath it.
        MouseFilter = MouseFilterEnum.Ignore;
        RefreshVisual();
    }

    public void SetRatio(float ratio)
    {
        _ratio = Mathf.Clamp(ratio, 0f, 1f);
        UpdateClipRect();
    }

    public void RefreshVisual()
    {
        if (_inRefresh)
        {
            return;
        }

        // The flag stops setters from re-entering RefreshVisual while it runs; the finally block
        // clears it even if a frame load throws.
        _inRefresh = true;
        try
        {
            if (_bg is not null)
            {
                bool hasBg = BgFramePaths is { Length: > 0 };
                _bg.Visible = hasBg;
                if (hasBg)
                {
                    _bg.Position = Vector2.Zero;
                    _bg.Size = Size;
                    _bg.StretchFlag = BgStretchFlag;
                    _bg.PatchMargins = BgPatchMargins;
                    _bg.SetFrames(BgFramePaths!);
                }
            }

            if (_fill is not null)
            {
                // Only the first frame is shown; a null first frame hides Fill just like an empty
                // list.
                var fillFrames = OfficialKitAssets.GetFrames(FillFramePaths);
                bool hasFill = fillFrames.Length > 0 && fillFrames[0] is not null;
                _fill.Visible = hasFill;
                if (hasFill)
                {
                    _fill.Texture = fillFrames[0]!;
                    // A zero-sized bar would clip everything, so before layout the texture's own
                    // size is used instead.
                    _fill.Size = Size.X > 0f && Size.Y > 0f ? Size : fillFrames[0]!.GetSize();
                }
            }

            UpdateClipRect();
        }
        finally
        {
            _inRefresh = false;
        }
    }

    private void UpdateClipRect()
    {
        if (_clip is null || _fill is null)
        {
            return;
        }

        // Ratio is already clamped by its setter and SetRatio; clamping again keeps this method
        // independent of how _ratio was set.
        float r = Mathf.Clamp(Ratio, 0f, 1f);
        if (Vertical)
        {
            // Rounding keeps the clip on whole pixels; for Size.Y 100 and Ratio 0.333 the filled
            // height is 33 and the clip starts at y 67.
            float filledHeight = Mathf.Round(Size.Y * r);
            float top = Size.Y - filledHeight;
            _clip.Position = new Vector2(0f, top);
            _clip.Size = new Vector2(Size.X, filledHeight);
            // Fill 自然高度 == Size.Y；通过 -top 把它的内容对齐到 Clip 底部，
            // 让资源的"底部端头"位于 Clip 底部。
            _fill.Position = new Vector2(FillSourceOffset.X, FillSourceOffset.Y - top);
        }
        else
        {
            float filledWidth = Mathf.Round(Size.X * r);
            _clip.Position = Vector2.Zero;
            _clip.Size = new Vector2(filledWidth, Size.Y);
            // Fill 自然宽度 == Size.X；用 FillSourceOffset 把左侧端头对齐到 Clip 左侧，
            // 让"左侧端头"始终留在 Clip 内部；右侧超出部分被裁切。
            _fill.Position = FillSourceOffset;
        }
    }

    public override void _Notification(int what)
    {
        if (what == NotificationResized)
        {
            // Hidden layers are not resized; RefreshVisual sizes them when they become visible.
            if (_bg is not null && _bg.Visible)
            {
                _bg.Size = Size;
            }
            if (_fill is not null && _fill.Visible)
            {
                // 维持 Fill 与主控件同尺寸，由 Clip 裁剪出可见部分。
                _fill.Size = Size;
            }
            UpdateClipRect();
        }
    }
}
