/*
 * Turns asset-library entries into Godot textures and builds login-screen controls from them. JPG
 * assets are decoded once per SHA-256 and cached. WAS sprite assets go through
 * SafeDecodeWasFrames, which keeps valid RGBA frames with their key anchors; UI decodes also pass
 * through DecodeAlignedCanvasImages so that frames of differing size share one anchored canvas.
 * EraseBakedText repaints a rectangle of those aligned frames by blending between averaged sample
 * columns. The button, input box, label and art-graphic factories wrap these textures in styles
 * from CreateTextureStyle and lock their sizes with SetFixedSize, while every decode failure is
 * logged through GameLog.W and yields null or an empty array instead of an exception.
 */
using System;
using System.Collections.Generic;
using Godot;
using OfficialKit = DORSAREN.UI.OfficialKit;

/// <summary>官方登录皮肤底层辅助：JPG/WAS 解码、皮肤组件工厂、TextureStyle 构建。</summary>
internal static class OfficialLoginSkinHelper
{
    // ── 缓存 ──
    private static readonly Dictionary<string, ImageTexture> JpgCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds both plain UI decodes (key prefix "raw:") and erased variants (prefix "erased:" plus
    /// every erase parameter), so the two kinds never collide in this one dictionary.
    /// </summary>
    private static readonly Dictionary<string, ImageTexture[]> UiCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Textures and frame data are cached as a pair so that a cache hit can also fill the out
    /// frames parameter of DecodeSpriteFrames.
    /// </summary>
    private static readonly Dictionary<string, (ImageTexture[] Textures, WasReader.FrameData[] Frames)> SpriteCache = new(StringComparer.Ordinal);

    // ── 皮肤样式常量 ──
    private const int MarginNone = 0;
    /// <summary>
    /// Nine-slice margins for the input background: 12 px on the left and right and 10 px on the
    /// top and bottom stay unscaled while the middle stretches.
    /// </summary>
    private const int MarginInputX = 12;
    private const int MarginInputY = 10;
    /// <summary>
    /// Vertical content padding of the transparent LineEdit style, which keeps text off the top and
    /// bottom edges of the background.
    /// </summary>
    private const int PadInputV = 4;
    /// <summary>
    /// Extra top padding used in the pressed states to sink the label; it applies only when
    /// bottomVisualBias is positive.
    /// </summary>
    private const int PressSinkPx = 2;

    // ────────────────────────────────────────────
    //  纹理解码
    // ────────────────────────────────────────────

    public static ImageTexture? DecodeJpgTexture(OfficialAssetLibrary.Asset asset)
    {
        // The hash is the cache key, so a handle without one cannot be cached and returns null at
        // once.
        if (asset == null || string.IsNullOrEmpty(asset.Sha256))
        {
            GameLog.W("[OfficialLoginSkinHelper] JPG 资源句柄为空");
            return null;
        }
        // A hit returns the same ImageTexture instance to every caller; nothing in this class
        // removes cache entries.
        if (JpgCache.TryGetValue(asset.Sha256, out var cached))
            return cached;

        try
        {
            // Only successful decodes are stored, so an empty read, a parse error or an exception
            // leaves no entry and the next call tries again.
            var bytes = OfficialAssetLibrary.Read(asset);
            if (bytes == null || bytes.Length == 0)
            {
                GameLog.W("[OfficialLoginSkinHelper] 读取 JPG 失败: " + asset.Sha256);
                return null;
            }

            var image = new Image();
            var err = image.LoadJpgFromBuffer(bytes);
            if (err != Error.Ok)
            {
                GameLog.W($"[OfficialLoginSkinHelper] 解析 JPG 失败({err}): {asset.Sha256}");
                return null;
            }

            var tex = ImageTexture.CreateFromImage(image);
            JpgCache[asset.Sha256] = tex;
            return tex;
        }
        catch (Exception ex)
        {
            GameLog.W($"[OfficialLoginSkinHelper] 解码 JPG 异常: {asset.Sha256} ({ex.GetType().Name}: {ex.Message})");
            return null;
        }
    }

    /// <summary>WAS 精灵多帧纹理（保留像素尺寸与 key 锚点）。</summary>
    public static ImageTexture[] DecodeSpriteFrames(OfficialAssetLibrary.Asset asset, out WasReader.FrameData[] frames)
    {
        // The out value is assigned before the first return so that every exit path leaves frames
        // set, empty on failure.
        frames = Array.Empty<WasReader.FrameData>();
        if (asset == null || string.IsNullOrEmpty(asset.Sha256))
        {
            GameLog.W("[OfficialLoginSkinHelper] 精灵资源句柄为空");
            return Array.Empty<ImageTexture>();
        }

        if (SpriteCache.TryGetValue(asset.Sha256, out var cached))
        {
            frames = cached.Frames;
            return cached.Textures;
        }

        // Frames here are not canvas-aligned; each texture keeps its own pixel size, and its
        // anchor sits in the matching frames[i].X and Y.
        var decoded = SafeDecodeWasFrames(asset);
        if (decoded.Length == 0)
            return Array.Empty<ImageTexture>();

        try
        {
            // textures[i] is built from decoded[i], so both arrays share the same index order.
            var textures = new ImageTexture[decoded.Length];
            for (var i = 0; i < decoded.Length; i++)
                textures[i] = ImageTexture.CreateFromImage(decoded[i].Img);

            // The cache entry is written only after every texture has been built, so a failure
            // part way through caches nothing.
            SpriteCache[asset.Sha256] = (textures, decoded);
            frames = decoded;
            return textures;
        }
        catch (Exception ex)
        {
            GameLog.W($"[OfficialLoginSkinHelper] 构建精灵纹理异常: {asset.Sha256} ({ex.GetType().Name}: {ex.Message})");
            frames = Array.Empty<WasReader.FrameData>();
            return Array.Empty<ImageTexture>();
        }
    }

    public static ImageTexture[] DecodeUiFrames(OfficialAssetLibrary.Asset asset)
    {
        if (asset == null || string.IsNullOrEmpty(asset.Sha256))
        {
            GameLog.W("[OfficialLoginSkinHelper] UI 资源句柄为空");
            return Array.Empty<ImageTexture>();
        }

        // The "raw:" prefix keeps this entry apart from EraseBakedText entries for the same hash.
        var key = "raw:" + asset.Sha256;
        if (UiCache.TryGetValue(key, out var cached))
            return cached;

        try
        {
            // The images that come back all share one size: either the frames were already
            // uniform, or they were placed onto a common canvas.
            var canvasImages = DecodeAlignedCanvasImages(asset);
            if (canvasImages.Length == 0)
                return Array.Empty<ImageTexture>();

            var textures = new ImageTexture[canvasImages.Length];
            for (var i = 0; i < canvasImages.Length; i++)
                textures[i] = ImageTexture.CreateFromImage(canvasImages[i]);

            // Empty results return earlier and are not cached.
            UiCache[key] = textures;
            return textures;
        }
        catch (Exception ex)
        {
            GameLog.W($"[OfficialLoginSkinHelper] 构建 UI 纹理异常: {asset.Sha256} ({ex.GetType().Name}: {ex.Message})");
            return Array.Empty<ImageTexture>();
        }
    }

    public static ImageTexture? DecodeUiFirst(OfficialAssetLibrary.Asset asset)
    {
        // Shares the DecodeUiFrames cache and returns frame 0, or null when the asset yields no
        // frames.
        var frames = DecodeUiFrames(asset);
        return frames.Length > 0 ? frames[0] : null;
    }

    /// <summary>
    /// 擦除 WAS 位图内烧入的文字像素。
    /// 使用左右采样列在同一行的平均色按横向插值回填，只处理擦除区域。
    /// </summary>
    public static ImageTexture[] EraseBakedText(
        OfficialAssetLibrary.Asset asset,
        int eraseX0, int eraseX1, int eraseY0, int eraseY1,
        int leftSampleX0, int leftSampleX1,
        int rightSampleX0, int rightSampleX1,
        int targetFrame = -1)
    {
        if (asset == null || string.IsNullOrEmpty(asset.Sha256))
        {
            GameLog.W("[OfficialLoginSkinHelper] 擦字 UI 资源句柄为空");
            return Array.Empty<ImageTexture>();
        }

        // Every parameter is part of the key, so each distinct erase region gets its own entry,
        // and identical calls return the same array instance.
        var key = $"erased:{asset.Sha256}:{eraseX0},{eraseX1},{eraseY0},{eraseY1}:{leftSampleX0},{leftSampleX1}:{rightSampleX0},{rightSampleX1}:{targetFrame}";
        if (UiCache.TryGetValue(key, out var cached))
            return cached;

        try
        {
            var decoded = DecodeAlignedCanvasImages(asset);
            if (decoded.Length == 0)
                return Array.Empty<ImageTexture>();

            ImageTexture[] textures;
            // A non-negative targetFrame erases just that frame, clamped into range, and returns a
            // one-element array. With 3 frames and targetFrame 5, index 2 is used. A negative
            // value erases all frames.
            if (targetFrame >= 0)
            {
                var idx = Mathf.Clamp(targetFrame, 0, decoded.Length - 1);
                // EraseImageRegion works on a byte copy and builds a new Image, so the decoded
                // images are left untouched.
                var frame = EraseImageRegion(decoded[idx],
                    eraseX0, eraseX1, eraseY0, eraseY1,
                    leftSampleX0, leftSampleX1, rightSampleX0, rightSampleX1);
                textures = new[] { ImageTexture.CreateFromImage(frame) };
            }
            else
            {
                textures = new ImageTexture[decoded.Length];
                for (var i = 0; i < decoded.Length; i++)
                {
                    var frame = EraseImageRegion(decoded[i],
                        eraseX0, eraseX1, eraseY0, eraseY1,
                        leftSampleX0, leftSampleX1, rightSampleX0, rightSampleX1);
                    textures[i] = ImageTexture.CreateFromImage(frame);
                }
            }

            UiCache[key] = textures;
            return textures;
        }
        catch (Exception ex)
        {
            GameLog.W($"[OfficialLoginSkinHelper] 擦字解码异常: {asset.Sha256} ({ex.GetType().Name}: {ex.Message})");
            return Array.Empty<ImageTexture>();
        }
    }

    // ────────────────────────────────────────────
    //  TextureStyle 构建
    // ────────────────────────────────────────────

    public static StyleBoxTexture CreateTextureStyle(
        Texture2D tex,
        int marginL = MarginNone, int marginT = MarginNone,
        int marginR = MarginNone, int marginB = MarginNone,
        int padH = 0, int padTop = 0, int padBottom = 0)
    {
        // Starts from the shared "panel" base style and overrides the texture and its margins.
        // Zero texture margins mean the whole texture stretches as a single piece.
        var sb = ClassicPanelTemplate.NativeClassicStyle("panel");
        sb.Texture = tex;
        sb.TextureMarginLeft = marginL;
        sb.TextureMarginTop = marginT;
        sb.TextureMarginRight = marginR;
        sb.TextureMarginBottom = marginB;
        // padH is applied to both the left and the right content margins.
        sb.ContentMarginLeft = padH;
        sb.ContentMarginRight = padH;
        sb.ContentMarginTop = padTop;
        sb.ContentMarginBottom = padBottom;
        // Stretch on both axes makes the border and centre regions scale rather than tile.
        sb.AxisStretchHorizontal = StyleBoxTexture.AxisStretchMode.Stretch;
        sb.AxisStretchVertical = StyleBoxTexture.AxisStretchMode.Stretch;
        return sb;
    }

    // ────────────────────────────────────────────
    //  组件工厂
    // ────────────────────────────────────────────

    public static Button MakeOfficialButton(
        ImageTexture[] frames,
        string labelText,
        Action? onPressed,
        int fontSize,
        int bottomVisualBias = 0)
    {
        var btn = ClassicPanelTemplate.ButtonNode();
        btn.Text = labelText;
        btn.ClipText = false;
        btn.FocusMode = Control.FocusModeEnum.None;

        // regular / disabled 保持原位，pressed 统一下沉。
        var size = frames.Length > 0 ? frames[0].GetSize() : OfficialKit.OfficialSkinPresets.Vec(120, 32);
        SetFixedSize(btn, size.X, size.Y);

        // Frame roles: 0 is normal, 1 pressed, 2 hover and 3 disabled; any role whose frame is
        // missing falls back to frame 0.
        var tex0 = frames.Length > 0 ? frames[0] : null;
        var tex1 = frames.Length > 1 ? frames[1] : tex0;
        var tex2 = frames.Length > 2 ? frames[2] : tex0;
        var tex3 = frames.Length > 3 ? frames[3] : tex0;

        // Example with bottomVisualBias 5: normal padding is top 0 and bottom 5, pressed padding
        // is top 2 and bottom 3. Total padding stays 5 while the text drops 2 px. With bias 0,
        // both states pad 0 and the text does not move.
        var pressedPadTop = bottomVisualBias > 0 ? PressSinkPx : 0;
        var pressedPadBottom = Mathf.Max(0, bottomVisualBias - pressedPadTop);

        ClassicPanelTemplate.ApplyStylebox(btn, CreateTextureStyle(tex0, padBottom: bottomVisualBias), "normal");
        ClassicPanelTemplate.ApplyStylebox(btn, CreateTextureStyle(tex2, padBottom: bottomVisualBias), "hover");
        ClassicPanelTemplate.ApplyStylebox(btn, CreateTextureStyle(tex1, padTop: pressedPadTop, padBottom: pressedPadBottom), "pressed");
        ClassicPanelTemplate.ApplyStylebox(btn, CreateTextureStyle(tex1, padTop: pressedPadTop, padBottom: pressedPadBottom), "hover_pressed");
        ClassicPanelTemplate.ApplyStylebox(btn, CreateTextureStyle(tex3, padBottom: bottomVisualBias), "disabled");
        // An empty focus style keeps a focus frame from being drawn over the skin texture.
        ClassicPanelTemplate.ApplyStylebox(btn, ClassicPanelTemplate.EmptyStyle(), "focus");

        // Font, size, colours and the 1 px black outline are set only when there is a label text;
        // buttons without text keep the theme defaults.
        if (!string.IsNullOrEmpty(labelText))
        {
            var fontHk = OfficialKit.OfficialKitAssets.GetFont("res://client/assets/fonts/official_client0_hkyt_w5.ttf");
            if (fontHk != null)
                btn.AddThemeFontOverride("font", fontHk);
            btn.AddThemeFontSizeOverride("font_size", fontSize);
            ClassicPanelTemplate.ApplyColor(btn, "font_color", ClassicColorRules.TEXT_PRIMARY);
            ClassicPanelTemplate.ApplyColor(btn, "font_hover_color", ClassicColorRules.WHITE);
            ClassicPanelTemplate.ApplyColor(btn, "font_pressed_color", ClassicColorRules.TEXT_PRIMARY);
            ClassicPanelTemplate.ApplyColor(btn, "font_focus_color", ClassicColorRules.TEXT_PRIMARY);
            ClassicPanelTemplate.ApplyColor(btn, "font_disabled_color", ClassicColorRules.With(ClassicColorRules.WHITE, 0.55f));
            ClassicPanelTemplate.ApplyConstant(btn, "outline_size", 1);
            ClassicPanelTemplate.ApplyColor(btn, "font_outline_color", ClassicColorRules.BLACK);
        }

        // A null callback leaves the button without a Pressed handler.
        if (onPressed != null)
            btn.Pressed += onPressed;

        return btn;
    }

    /// <summary>官方输入框容器：背景纹理 + 透明 LineEdit 覆盖层。</summary>
    public static Control MakeOfficialInputBox(
        Texture2D? bgTex,
        float width,
        bool nineSlice,
        out LineEdit lineEdit,
        string placeholder = "",
        bool secret = false,
        int maxLength = 32,
        bool readOnly = false)
    {
        // The container takes the background texture's height, or 32 without a texture, and the
        // caller's width.
        var inputHeight = bgTex != null ? bgTex.GetSize().Y : 32f;
        var container = ClassicPanelTemplate.Node();
        // The container and its background ignore the mouse, so clicks reach the LineEdit on top.
        container.MouseFilter = Control.MouseFilterEnum.Ignore;
        SetFixedSize(container, width, inputHeight);

        if (bgTex != null)
        {
            // Nine-slice keeps the 12/10 px borders crisp when the box width differs from the
            // texture. The else branch scales the whole texture to fill the box, distorting it if
            // the aspect ratio differs.
            if (nineSlice)
            {
                var panel = ClassicPanelTemplate.PanelNode();
                panel.MouseFilter = Control.MouseFilterEnum.Ignore;
                panel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
                ClassicPanelTemplate.ApplyStylebox(panel, CreateTextureStyle(
                    bgTex,
                    marginL: MarginInputX, marginT: MarginInputY, marginR: MarginInputX, marginB: MarginInputY), "panel");
                container.AddChild(panel);
            }
            else
            {
                var bg = ClassicPanelTemplate.TexRect();
                bg.Texture = bgTex;
                bg.StretchMode = TextureRect.StretchModeEnum.Scale;
                bg.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
                bg.MouseFilter = Control.MouseFilterEnum.Ignore;
                bg.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
                container.AddChild(bg);
            }
        }

        // The LineEdit is added after the background, so it is drawn above it and covers the full
        // rect.
        lineEdit = ClassicPanelTemplate.MakeTextInput(placeholder, secret, maxLength);
        lineEdit.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // Clearing the minimum size stops the LineEdit from growing the fixed-size container.
        lineEdit.CustomMinimumSize = Vector2.Zero;
        // One transparent style with 10 px horizontal and PadInputV vertical padding serves both
        // the normal and read_only states, so the text sits in the same place in both.
        var empty = ClassicPanelTemplate.EmptyStyle();
        empty.ContentMarginLeft = 10;
        empty.ContentMarginRight = 10;
        empty.ContentMarginTop = PadInputV;
        empty.ContentMarginBottom = PadInputV;
        ClassicPanelTemplate.ApplyStylebox(lineEdit, empty, "normal");
        ClassicPanelTemplate.ApplyStylebox(lineEdit, empty, "read_only");
        ClassicPanelTemplate.ApplyStylebox(lineEdit, ClassicPanelTemplate.EmptyStyle(), "focus");
        var fontHk = OfficialKit.OfficialKitAssets.GetFont("res://client/assets/fonts/official_client0_hkyt_w5.ttf");
        if (fontHk != null)
            lineEdit.AddThemeFontOverride("font", fontHk);
        lineEdit.AddThemeFontSizeOverride("font_size", 16);
        var inputInk = ClassicColorRules.TEXT_PRIMARY;
        ClassicPanelTemplate.ApplyColor(lineEdit, "font_color", inputInk);
        // Uneditable text is drawn at 90% and placeholder text at 45% of the primary ink's alpha.
        ClassicPanelTemplate.ApplyColor(lineEdit, "font_uneditable_color", ClassicColorRules.With(inputInk, 0.9f));
        ClassicPanelTemplate.ApplyColor(lineEdit, "font_placeholder_color", ClassicColorRules.With(inputInk, 0.45f));
        ClassicPanelTemplate.ApplyColor(lineEdit, "caret_color", ClassicColorRules.WHITE);

        if (readOnly)
        {
            // 只读但仍可聚焦和选中复制：Editable=false 阻止改写即可
            lineEdit.Editable = false;
            // Selection stays on and click focus is allowed, so read-only text can still be
            // selected and copied.
            lineEdit.SelectingEnabled = true;
            lineEdit.FocusMode = Control.FocusModeEnum.Click;
        }

        container.AddChild(lineEdit);
        return container;
    }

    public static Label MakeHkLabel(
        string text,
        int fontSize,
        Color? color = null,
        HorizontalAlignment align = HorizontalAlignment.Left,
        float minWidth = 0f,
        bool outline = true)
    {
        // Starts from the shared body label, then swaps in the font when it loads. The colour is
        // overridden only when one is given.
        var lbl = ClassicText.Body(text, fontSize, align);
        var fontHk = OfficialKit.OfficialKitAssets.GetFont("res://client/assets/fonts/official_client0_hkyt_w5.ttf");
        if (fontHk != null)
            lbl.AddThemeFontOverride("font", fontHk);
        if (color.HasValue)
            ClassicPanelTemplate.ApplyColor(lbl, "font_color", color.Value);
        // Passing outline false sets outline_size to 0; otherwise the base label's outline setting
        // is kept.
        if (!outline)
            ClassicPanelTemplate.ApplyConstant(lbl, "outline_size", 0);
        // Only positive widths set a minimum; the minimum height of 0 lets the height follow the
        // content.
        if (minWidth > 0f)
            lbl.CustomMinimumSize = OfficialKit.OfficialSkinPresets.Vec(minWidth, 0);
        return lbl;
    }

    // ────────────────────────────────────────────
    //  布局辅助：锁尺寸，防止子控件撑大容器
    // ────────────────────────────────────────────

    public static void SetFixedSize(Control ctrl, float width, float height)
    {
        var v = OfficialKit.OfficialSkinPresets.Vec(width, height);
        // Setting both the minimum and the current size applies the size at once and keeps layout
        // from shrinking the control below it.
        ctrl.CustomMinimumSize = v;
        ctrl.Size = v;
    }

    public static void PlaceControl(Control ctrl, float x, float y, float width, float height)
    {
        // Position is relative to the parent, for absolute placement; the size is then locked as
        // in SetFixedSize.
        ctrl.Position = OfficialKit.OfficialSkinPresets.Vec(x, y);
        SetFixedSize(ctrl, width, height);
    }

    // ────────────────────────────────────────────
    //  安全资源恢复：缺图时返回空结果 + GameLog.W
    // ────────────────────────────────────────────

    /// <summary>WAS 精灵解码；失败时记录 hash、错误类别和简短原因，不向上抛异常。</summary>
    private static WasReader.FrameData[] SafeDecodeWasFrames(OfficialAssetLibrary.Asset asset)
    {
        // Every failure, whether a read, a decode or an image build, is caught and logged, and an
        // empty array is returned.
        try
        {
            var bytes = OfficialAssetLibrary.Read(asset);
            if (bytes == null || bytes.Length == 0)
            {
                GameLog.W("[OfficialLoginSkinHelper] 读取精灵字节为空: " + asset.Sha256);
                return Array.Empty<WasReader.FrameData>();
            }

            var clip = WasReader.DecodeSourceClip(bytes, asset.Sha256);
            // A missing clip, a zero frame or direction count, or an empty frame list are all
            // treated as invalid.
            if (clip == null || clip.FramesPerDirection <= 0 || clip.Directions <= 0 || clip.Frames.Length == 0)
            {
                GameLog.W("[OfficialLoginSkinHelper] 精灵解码无效: " + asset.Sha256);
                return Array.Empty<WasReader.FrameData>();
            }

            // Only the first FramesPerDirection entries are read, capped by the array length. With
            // 2 directions of 4 frames over 8 entries, indices 0 to 3 are used.
            var frameCount = Math.Min(clip.FramesPerDirection, clip.Frames.Length);
            var list = new List<WasReader.FrameData>(frameCount);

            for (var i = 0; i < frameCount; i++)
            {
                var f = clip.Frames[i];
                // Skips non-RGBA frames and pixel buffers too short for their size; a 10x4 frame
                // needs at least 160 bytes. Skipped frames drop out, so an output index can differ
                // from its source index.
                if (f.Format != WasReader.SpritePixelFormat.Rgba || f.Width <= 0 || f.Height <= 0 ||
                    f.Pixels.Length < f.Width * f.Height * 4)
                    continue;

                // 精灵的 KeyX/KeyY 原样透传为帧锚点，不在此处做偏移。
                var img = Image.CreateFromData(f.Width, f.Height, false, Image.Format.Rgba8, f.Pixels);
                // FrameData.X and Y hold KeyX and KeyY, not a position on screen.
                list.Add(new WasReader.FrameData
                {
                    X = f.KeyX,
                    Y = f.KeyY,
                    Width = f.Width,
                    Height = f.Height,
                    Img = img
                });
            }

            // No valid frames logs a warning and still returns the empty array.
            if (list.Count == 0)
                GameLog.W("[OfficialLoginSkinHelper] 精灵无有效帧: " + asset.Sha256);

            return list.ToArray();
        }
        catch (Exception ex)
        {
            GameLog.W($"[OfficialLoginSkinHelper] 解码精灵异常: {asset.Sha256} ({ex.GetType().Name}: {ex.Message})");
            return Array.Empty<WasReader.FrameData>();
        }
    }

    private static Image[] DecodeAlignedCanvasImages(OfficialAssetLibrary.Asset asset)
    {
        // Starts from the same valid frames as DecodeSpriteFrames, then aligns them by their key
        // points.
        var decoded = SafeDecodeWasFrames(asset);
        if (decoded.Length == 0)
            return Array.Empty<Image>();

        try
        {
            var valid = new List<(WasReader.FrameData Frame, Image Image)>(decoded.Length);
            // The loop tracks the largest key point, and whether every frame has the size of the
            // first valid frame.
            var maxKeyX = int.MinValue;
            var maxKeyY = int.MinValue;
            var uniformSize = true;
            var firstW = 0;
            var firstH = 0;
            foreach (var frame in decoded)
            {
                if (frame.Img == null)
                    continue;

                // Converting to RGBA8 lets BlitRect copy frames onto RGBA8 canvases and lets
                // EraseImageRegion read 4 bytes per pixel.
                var img = EnsureRgba8(frame.Img);
                if (valid.Count == 0)
                {
                    firstW = frame.Width;
                    firstH = frame.Height;
                }
                else if (frame.Width != firstW || frame.Height != firstH)
                {
                    uniformSize = false;
                }

                maxKeyX = Mathf.Max(maxKeyX, frame.X);
                maxKeyY = Mathf.Max(maxKeyY, frame.Y);
                valid.Add((frame, img));
            }

            if (valid.Count == 0)
                return Array.Empty<Image>();

            // WAS 原帧只存局部位图和局部 key 点。按钮状态图共享同一个 key 锚点，
            // 不能各自裁掉图外空白，否则 normal/hover/pressed 会按各自包围盒缩放和摆位。
            // 尺寸一致时直接透传；否则把每一帧都放入“最大 key + 最大右下空白”的同一画布。
            if (uniformSize)
            {
                var passthrough = new Image[valid.Count];
                for (var i = 0; i < valid.Count; i++)
                    passthrough[i] = valid[i].Image;
                return passthrough;
            }

            // Example: frame A has key 10 and width 30, frame B has key 4 and width 40. maxKeyX is
            // 10, A needs 30 and B needs 10-4+40=46, so canvasW is 46. A is placed at x 0 and B at
            // x 6, putting both key points at x 10.
            var canvasW = 0;
            var canvasH = 0;
            foreach (var item in valid)
            {
                var frame = item.Frame;
                canvasW = Mathf.Max(canvasW, maxKeyX - frame.X + frame.Width);
                canvasH = Mathf.Max(canvasH, maxKeyY - frame.Y + frame.Height);
            }

            var result = new Image[valid.Count];
            for (var i = 0; i < valid.Count; i++)
            {
                var (frame, img) = valid[i];
                // Each frame gets its own new canvas, which starts fully transparent outside the
                // blitted frame.
                var canvas = Image.CreateEmpty(canvasW, canvasH, false, Image.Format.Rgba8);
                var x = maxKeyX - frame.X;
                var y = maxKeyY - frame.Y;
                canvas.BlitRect(img, new Rect2I(0, 0, frame.Width, frame.Height), new Vector2I(x, y));
                result[i] = canvas;
            }
            return result;
        }
        catch (Exception ex)
        {
            GameLog.W($"[OfficialLoginSkinHelper] 对齐 UI 纹理画布异常: {asset.Sha256} ({ex.GetType().Name}: {ex.Message})");
            return Array.Empty<Image>();
        }
    }

    private static Image EnsureRgba8(Image src)
    {
        // An image already in RGBA8 is returned as is; any other format gets a converted
        // duplicate, and the source is left unchanged.
        if (src.GetFormat() == Image.Format.Rgba8)
            return src;
        var dup = (Image)src.Duplicate(false);
        dup.Convert(Image.Format.Rgba8);
        return dup;
    }

    private static Image EraseImageRegion(Image src,
        int eraseX0, int eraseX1, int eraseY0, int eraseY1,
        int leftSampleX0, int leftSampleX1,
        int rightSampleX0, int rightSampleX1)
    {
        // Image.GetData() 每次调用都会复制整帧字节，不能放在逐行/逐像素循环里。
        // 这里先复制一次，在 byte[] 上完成所有回填，最后只创建一个 Image。
        var imgW = src.GetWidth();
        var imgH = src.GetHeight();
        // An image with no pixels is returned unchanged.
        if (imgW <= 0 || imgH <= 0) return src;

        var bytes = src.GetData();

        // Each range is clamped into the image, and each end is raised to at least its start, so a
        // reversed range becomes one column. For example, eraseX0 -5 and eraseX1 300 on a 200 px
        // wide image give columns 0 to 199.
        var ey0 = Mathf.Clamp(eraseY0, 0, imgH - 1);
        var ey1 = Mathf.Clamp(eraseY1, ey0, imgH - 1);
        var ex0 = Mathf.Clamp(eraseX0, 0, imgW - 1);
        var ex1 = Mathf.Clamp(eraseX1, ex0, imgW - 1);
        var lsx0 = Mathf.Clamp(leftSampleX0, 0, imgW - 1);
        var lsx1 = Mathf.Clamp(leftSampleX1, lsx0, imgW - 1);
        var rsx0 = Mathf.Clamp(rightSampleX0, 0, imgW - 1);
        var rsx1 = Mathf.Clamp(rightSampleX1, rsx0, imgW - 1);
        // The anchors are the centres of the sample ranges. A span of at least 1 prevents division
        // by zero when the right anchor is not right of the left one.
        var leftAnchorX = (lsx0 + lsx1) * 0.5f;
        var rightAnchorX = (rsx0 + rsx1) * 0.5f;
        var anchorSpan = Mathf.Max(1f, rightAnchorX - leftAnchorX);

        for (var y = ey0; y <= ey1; y++)
        {
            // Row y is sampled before any of its pixels are written, so sample columns inside the
            // erase area still read the original colours.
            SampleAverage(bytes, imgW, y, lsx0, lsx1,
                out var lr, out var lg, out var lb, out var la);
            SampleAverage(bytes, imgW, y, rsx0, rsx1,
                out var rr, out var rg, out var rb, out var ra);

            for (var x = ex0; x <= ex1; x++)
            {
                // Example: left samples 10 to 14 give anchor 12, right samples 50 to 54 give 52,
                // and the span is 40. At x 32, t is 0.5, an even blend; pixels left of 12 use the
                // pure left average.
                var t = Mathf.Clamp((x - leftAnchorX) / anchorSpan, 0f, 1f);
                var outIdx = (y * imgW + x) * 4;
                // All four channels, alpha included, are interpolated, rounded and clamped to 0 to
                // 255.
                bytes[outIdx + 0] = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(lr, rr, t)), 0, 255);
                bytes[outIdx + 1] = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(lg, rg, t)), 0, 255);
                bytes[outIdx + 2] = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(lb, rb, t)), 0, 255);
                bytes[outIdx + 3] = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(la, ra, t)), 0, 255);
            }
        }

        return Image.CreateFromData(imgW, imgH, false, Image.Format.Rgba8, bytes);
    }

    private static void SampleAverage(byte[] buf, int w, int y, int col0, int col1,
        out float avgR, out float avgG, out float avgB, out float avgA)
    {
        float r = 0, g = 0, b = 0, a = 0;
        // Both ends are inclusive. The caller's clamping ensures col1 is at least col0, so count
        // is at least 1, and the Max guards the division anyway.
        var count = (col1 - col0 + 1);

        for (var x = col0; x <= col1; x++)
        {
            // Pixels are read in row-major RGBA8 order, 4 bytes per pixel.
            var idx = (y * w + x) * 4;
            r += buf[idx + 0];
            g += buf[idx + 1];
            b += buf[idx + 2];
            a += buf[idx + 3];
        }

        var inv = 1f / Mathf.Max(1, count);
        avgR = r * inv;
        avgG = g * inv;
        avgB = b * inv;
        avgA = a * inv;
    }

    public static OfficialAssetLibrary.Asset? SafeDescribe(OfficialStaticUiAssets.UiTex tex, out bool missing)
    {
        // missing turns true only when Describe throws; a null returned without an exception
        // leaves it false.
        missing = false;
        try
        {
            return OfficialStaticUiAssets.Describe(tex);
        }
        catch (Exception ex)
        {
            missing = true;
            GameLog.W($"[OfficialLoginSkinHelper] 登录皮肤资源缺失({tex}): {ex.Message}");
            return null;
        }
    }

    public static ImageTexture? ToImageTexture(Texture2D? tex)
    {
        if (tex == null) return null;
        // An ImageTexture is returned as is. Any other Texture2D is read back through GetImage and
        // wrapped in a new ImageTexture on each call, or null when it has no image data.
        if (tex is ImageTexture it) return it;

        var img = tex.GetImage();
        return img == null || img.IsEmpty() ? null : ImageTexture.CreateFromImage(img);
    }

    public static OfficialKit.OfficialFramePlayer CreateArtGraphic(
        Node parent,
        string name,
        Texture2D tex,
        float x,
        float y,
        float w,
        float h)
    {
        // The player is set up to show one still frame that fits its box, does not loop and stays
        // visible after it finishes.
        var graphic = OfficialKit.OfficialSkinPresets.InstantiateKit<OfficialKit.OfficialFramePlayer>(
            "res://client/scripts/ui/official_kit/OfficialFramePlayer.tscn", name);
        graphic.FitToBox = true;
        graphic.Loop = false;
        graphic.AutoHideOnFinish = false;
        // The player size is at least 16x16, while ApplyBox receives the raw width and height.
        graphic.PlayerSize = OfficialKit.OfficialSkinPresets.Vec(MathF.Max(16f, w), MathF.Max(16f, h));
        OfficialKit.OfficialSkinPresets.ApplyBox(graphic, x, y, w, h);
        parent.AddChild(graphic);

        var itexture = ToImageTexture(tex);
        // When the texture cannot be converted, no frames are assigned, but the player is still
        // added to the parent and returned.
        if (itexture != null)
            graphic.SetRuntimeFrames(new[] { itexture });

        return graphic;
    }
}
