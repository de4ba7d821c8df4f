/*
 * Draws one frame out of a list of textures, either stretched as a nine-patch or shown whole at
 * its native size, with tint, alpha, additive blending, horizontal mirroring and optional mouse
 * blocking. The frames come from OfficialKitAssets, or from a shared 1×1 white texture. Each
 * exported setter marks the visual stale and calls RefreshVisual only when the node is ready,
 * visible and not already refreshing. Otherwise the reload waits for the visibility notification.
 * RefreshVisual reloads frames and modulation, then ApplyCurrentTexture chooses the NinePatch or
 * Sprite child, and ApplyNinePatchGeometry sizes the nine-patch again on each resize.
 */
using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>官方素材的多帧盖图：九宫格或整图 Image（按 StretchFlag）。</summary>
[GlobalClass]
public partial class OfficialNineSlice : Control, IOfficialInteractiveControl
{
    /// <summary>StretchFlag 取值：0 整图，非 0 按 PatchMargins 九宫格。</summary>
    public static class StretchMode { public const int H = 3; public const int Tile = 3; public const int CenterRepeat = 3; }
    public static class Stretch { public const int Normal = 0; public const int Tile = 3; }
    public static class StretchFlagEnum { public const int TileFill = 3; }

    private string[] _framePaths = System.Array.Empty<string>();
    /// <summary>
    /// Null becomes an empty array. Every assignment, even of the same array, marks the visual
    /// stale, because there is no equality check here as the other setters have.
    /// </summary>
    [Export] public string[] FramePaths
    {
        get => _framePaths;
        set
        {
            _framePaths = value ?? System.Array.Empty<string>();
            _visualLoaded = false;
            if (IsNodeReady() && !_inRefresh && Visible)
                RefreshVisual();
        }
    }

    /// <summary>0=图像盖图（无九宫格）；非 0 时按 PatchMargins 九宫格切分。</summary>
    private int _stretchFlag = 3;
    /// <summary>
    /// Values 1, 2 and 3 select the NinePatch child even with zero PatchMargins. Any other non-zero
    /// value needs non-zero margins, otherwise the Sprite child is used. For example, 4 with
    /// Vector4I.Zero shows the whole image.
    /// </summary>
    [Export] public int StretchFlag
    {
        get => _stretchFlag;
        set
        {
            if (_stretchFlag == value)
            {
                return;
            }

            _stretchFlag = value;
            _visualLoaded = false;
            if (IsNodeReady() && !_inRefresh && Visible)
            {
                RefreshVisual();
            }
        }
    }

    private Vector4I _patchMargins = Vector4I.Zero;
    [Export] public Vector4I PatchMargins
    {
        get => _patchMargins;
        set
        {
            if (_patchMargins == value)
            {
                return;
            }

            _patchMargins = value;
            _visualLoaded = false;
            if (IsNodeReady() && !_inRefresh && Visible)
            {
                RefreshVisual();
            }
        }
    }

    private bool _tileCenter;
    [Export] public bool TileCenter
    {
        get => _tileCenter;
        set
        {
            if (_tileCenter == value)
            {
                return;
            }

            _tileCenter = value;
            _visualLoaded = false;
            if (IsNodeReady() && !_inRefresh && Visible)
            {
                RefreshVisual();
            }
        }
    }

    private Vector2 _sourceOffset = Vector2.Zero;
    /// <summary>
    /// Only the Sprite path reads this; it becomes the sprite's position. The nine-patch ignores
    /// it.
    /// </summary>
    [Export] public Vector2 SourceOffset
    {
        get => _sourceOffset;
        set
        {
            if (_sourceOffset == value)
            {
                return;
            }

            _sourceOffset = value;
            _visualLoaded = false;
            if (IsNodeReady() && !_inRefresh && Visible)
            {
                RefreshVisual();
            }
        }
    }

    private bool _mirrorH;
    /// <summary>
    /// The nine-patch mirrors through a Scale of -1 around a centre pivot, and the sprite uses
    /// FlipH.
    /// </summary>
    [Export] public bool MirrorH
    {
        get => _mirrorH;
        set
        {
            if (_mirrorH == value)
            {
                return;
            }

            _mirrorH = value;
            _visualLoaded = false;
            if (IsNodeReady() && !_inRefresh && Visible)
            {
                RefreshVisual();
            }
        }
    }

    private int _tintRgb = 0xFFFFFF;
    /// <summary>
    /// Combined with AlphaByte through OfficialKitAssets.Rgb into Modulate during RefreshVisual.
    /// </summary>
    [Export] public int TintRgb
    {
        get => _tintRgb;
        set
        {
            if (_tintRgb == value)
            {
                return;
            }

            _tintRgb = value;
            _visualLoaded = false;
            if (IsNodeReady() && !_inRefresh && Visible)
            {
                RefreshVisual();
            }
        }
    }

    private int _alphaByte = 255;
    [Export] public int AlphaByte
    {
        get => _alphaByte;
        set
        {
            if (_alphaByte == value)
            {
                return;
            }

            _alphaByte = value;
            _visualLoaded = false;
            if (IsNodeReady() && !_inRefresh && Visible)
            {
                RefreshVisual();
            }
        }
    }

    private bool _additiveBlend;
    [Export] public bool AdditiveBlend
    {
        get => _additiveBlend;
        set
        {
            if (_additiveBlend == value)
            {
                return;
            }

            _additiveBlend = value;
            _visualLoaded = false;
            if (IsNodeReady() && !_inRefresh && Visible)
            {
                RefreshVisual();
            }
        }
    }

    private bool _blockInput;
    /// <summary>
    /// This does not reload frames; it only switches MouseFilter. Stop consumes mouse events and
    /// Ignore lets them pass. Before the node is ready, RefreshVisual applies it instead.
    /// </summary>
    [Export] public bool BlockInput
    {
        get => _blockInput;
        set
        {
            if (_blockInput == value)
            {
                return;
            }

            _blockInput = value;
            if (IsNodeReady())
            {
                MouseFilter = _blockInput ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
            }
        }
    }

    public bool BlocksRightClickClose => BlockInput;

    /// <summary>用纯白 1×1 底图代替帧素材；与 TintRgb / AlphaByte 叠色。</summary>
    private bool _useSolidWhiteBase;
    [Export] public bool UseSolidWhiteBase
    {
        get => _useSolidWhiteBase;
        set
        {
            if (_useSolidWhiteBase == value)
            {
                return;
            }

            _useSolidWhiteBase = value;
            _visualLoaded = false;
            if (IsNodeReady() && !_inRefresh && Visible)
            {
                RefreshVisual();
            }
        }
    }

    /// <summary>
    /// Static, so every instance shares it. It is created lazily and created again if the object
    /// has been freed.
    /// </summary>
    private static ImageTexture _solidWhiteTexture;

    /// <summary>
    /// Both are looked up by name in _Ready and either may be null; a null child's branch is
    /// skipped.
    /// </summary>
    private NinePatchRect _ninePatch;
    private TextureRect _sprite;
    private ImageTexture[] _frames = System.Array.Empty<ImageTexture>();
    private int _frameIndex;
    /// <summary>
    /// False means a property changed while no refresh could run; the visibility notification uses
    /// it to catch up. _inRefresh blocks nested refreshes.
    /// </summary>
    private bool _visualLoaded;
    private bool _inRefresh;

    public override void _Ready()
    {
        _ninePatch = GetNodeOrNull<NinePatchRect>("NinePatch");
        _sprite = GetNodeOrNull<TextureRect>("Sprite");
        // A node hidden at ready time loads nothing until it becomes visible.
        if (Visible)
        {
            RefreshVisual();
        }
    }

    /// <summary>替换帧路径并重新加载。</summary>
    public void SetFrames(string[] framePaths)
    {
        _framePaths = framePaths ?? System.Array.Empty<string>();
        // Emptying _frames makes SetFrameIndex a no-op until a refresh reloads, including while
        // the node is hidden.
        _frames = System.Array.Empty<ImageTexture>(); // 强制重新加载
        _visualLoaded = false;
        if (Visible && IsNodeReady())
        {
            RefreshVisual();
        }
    }

    /// <summary>切换到第 index 帧（截断到有效范围）；索引不变时跳过。</summary>
    public void SetFrameIndex(int index)
    {
        // With no frames there is nothing to select, and the requested index is dropped rather
        // than stored.
        if (_frames.Length == 0)
        {
            return;
        }

        // With 3 frames, index 7 clamps to 2 and -1 clamps to 0.
        int clamped = System.Math.Clamp(index, 0, _frames.Length - 1);
        if (_frameIndex == clamped)
        {
            return;
        }

        _frameIndex = clamped;
        ApplyCurrentTexture();
    }

    /// <summary>按当前属性重新加载帧，并应用叠色、输入拦截与贴图。</summary>
    public void RefreshVisual()
    {
        // Blocks re-entry; the finally block clears the flag even if loading throws.
        if (_inRefresh)
        {
            return;
        }

        _inRefresh = true;
        try
        {
            // The tint goes on Modulate so it carries down to the child NinePatch or Sprite.
            // SelfModulate is reset to white so it adds no second tint.
            MouseFilter = BlockInput ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
            SelfModulate = Colors.White;
            Modulate = OfficialKitAssets.Rgb(TintRgb, AlphaByte);

            CanvasItemMaterial blendMat = AdditiveBlend ? OfficialKitAssets.GetAdditiveMaterial() : null;
            _frames = UseSolidWhiteBase
                ? new[] { GetOrCreateSolidWhiteTexture() }
                : OfficialKitAssets.GetFrames(FramePaths);
            // The previous index survives if it is still valid. For example, index 4 with a new
            // list of 2 frames becomes 1, and an empty list resets it to 0.
            _frameIndex = _frames.Length > 0
                ? System.Math.Clamp(_frameIndex, 0, _frames.Length - 1)
                : 0;
            // This counts as loaded only when a child exists to show it.
            _visualLoaded = _ninePatch != null || _sprite != null;
            ApplyCurrentTexture(blendMat);
        }
        finally
        {
            _inRefresh = false;
        }
    }

    private static ImageTexture GetOrCreateSolidWhiteTexture()
    {
        if (_solidWhiteTexture != null && GodotObject.IsInstanceValid(_solidWhiteTexture))
        {
            return _solidWhiteTexture;
        }

        var image = Image.CreateEmpty(1, 1, false, Image.Format.Rgba8);
        image.SetPixel(0, 0, Colors.White);
        _solidWhiteTexture = ImageTexture.CreateFromImage(image);
        return _solidWhiteTexture;
    }

    private void ApplyCurrentTexture(Material blendMat = null)
    {
        blendMat ??= AdditiveBlend ? OfficialKitAssets.GetAdditiveMaterial() : null;
        // A null frame hides both children below.
        ImageTexture frameTex = _frames.Length > 0 ? _frames[_frameIndex] : null;
        bool useNinePatch = StretchFlag != 0 && (PatchMargins != Vector4I.Zero || StretchFlag == 3 || StretchFlag == 1 || StretchFlag == 2);
        bool scanlineFrame = frameTex != null && OfficialKitAssets.IsHorizontalScanlineTexture(frameTex);
        // Scanline frames are always tiled, whatever TileCenter says.
        bool tileCenter = TileCenter || scanlineFrame;

        if (_ninePatch != null)
        {
            // At most one child is visible, because the sprite test uses !useNinePatch. Both are
            // hidden when there is no frame.
            _ninePatch.Visible = useNinePatch && frameTex != null;
            if (_ninePatch.Visible)
            {
                _ninePatch.Texture = frameTex;
                var mode = tileCenter ? NinePatchRect.AxisStretchMode.Tile : NinePatchRect.AxisStretchMode.Stretch;
                _ninePatch.AxisStretchHorizontal = mode;
                _ninePatch.AxisStretchVertical = mode;
                // Scanline textures use Nearest filtering; other frames inherit the parent's
                // filter.
                _ninePatch.TextureFilter = scanlineFrame
                    ? CanvasItem.TextureFilterEnum.Nearest
                    : CanvasItem.TextureFilterEnum.ParentNode;
                // ApplyNinePatchGeometry then sets the final position and size. Scale is set after
                // it, so the mirror pivot is already in place.
                _ninePatch.Position = Vector2.Zero;
                _ninePatch.Material = blendMat;
                ApplyNinePatchGeometry();
                _ninePatch.Scale = MirrorH ? new Vector2(-1f, 1f) : Vector2.One;
            }
        }

        if (_sprite != null)
        {
            _sprite.Visible = !useNinePatch && frameTex != null;
            if (_sprite.Visible)
            {
                _sprite.Texture = frameTex;
                _sprite.TextureFilter = scanlineFrame
                    ? CanvasItem.TextureFilterEnum.Nearest
                    : CanvasItem.TextureFilterEnum.ParentNode;
                _sprite.FlipH = MirrorH;
                _sprite.Material = blendMat;
                _sprite.Position = SourceOffset;
                // The sprite keeps the texture's pixel size and does not follow the control's
                // Size.
                _sprite.Size = frameTex.GetSize();
            }
        }
    }

    private void ApplyNinePatchGeometry()
    {
        // Margins are clamped against the current control Size, so they depend on layout and are
        // recomputed on resize.
        Vector4I margins = OfficialKitAssets.ClampPatchMargins(PatchMargins, Size);
        var nptex = _ninePatch.Texture as ImageTexture;
        bool scanline = nptex != null && OfficialKitAssets.IsHorizontalScanlineTexture(nptex);
        var position = Vector2.Zero;
        var size = Size;
        if (scanline)
        {
            var tex = (ImageTexture)_ninePatch.Texture;
            margins = OfficialKitAssets.AlignScanlinePatchMargins(margins, new Vector2I(tex.GetWidth(), tex.GetHeight()));
            // This cancels the fractional part of this control's own position so the child lands
            // on whole pixels. For example, Position.X 10.3 gives a child offset of -0.3, and
            // Size.X 99.7 rounds to 100.
            position = new Vector2(Mathf.Round(Position.X) - Position.X, Mathf.Round(Position.Y) - Position.Y);
            size = new Vector2(Mathf.Round(Size.X), Mathf.Round(Size.Y));
        }

        _ninePatch.PatchMarginLeft = margins.X;
        _ninePatch.PatchMarginTop = margins.Y;
        _ninePatch.PatchMarginRight = margins.Z;
        _ninePatch.PatchMarginBottom = margins.W;
        _ninePatch.Position = position;
        _ninePatch.Size = size;
        // The pivot at the centre makes the -1 horizontal scale flip the patch in place instead of
        // around its left edge.
        if (MirrorH)
        {
            _ninePatch.PivotOffset = new Vector2(size.X * 0.5f, size.Y * 0.5f);
        }
    }

    public override void _Notification(int what)
    {
        // This runs the refresh that setters skipped while the node was hidden. A refresh is not
        // retried when no child exists.
        if (what == (int)NotificationVisibilityChanged && Visible && !_visualLoaded && (_ninePatch != null || _sprite != null))
        {
            RefreshVisual();
            return;
        }

        // Only the nine-patch depends on Size; the sprite keeps its texture size.
        if (what == (int)NotificationResized && _ninePatch != null && _ninePatch.Visible)
        {
            ApplyNinePatchGeometry();
        }
    }
}
