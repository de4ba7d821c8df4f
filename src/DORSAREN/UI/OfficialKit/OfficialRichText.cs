/*
 * Turns markup text into a configured child "Display" node and keeps this control's size in step
 * with the rendered content. RefreshText is the single path that pushes every setting and the
 * normalized text into the display, then picks one of three sizing modes: auto width, auto height,
 * or a fixed or bound height. Setters for the main properties call RefreshText only once the node
 * is ready and no refresh is already running. _Notification handles outside resizes by re-wrapping
 * or resizing the display, while ResizeSelf marks the control's own resizes so they are skipped.
 */
using System.Text.RegularExpressions;
using Godot;

namespace DORSAREN.UI.OfficialKit;

[GlobalClass]
public partial class OfficialRichText : Control, IOfficialInteractiveControl
{
    public const string ScenePath = OfficialSkinPresets.RichTextScenePath;

    /// <summary>AlignMode 取值：0 左，1 居中，2 右。</summary>
    public static class HorizontalAlign { public const int Center = 1; }
    public static class RichAlign { public const int Left = 0; }

    /// <summary>VerticalBoundAlign 取值：3 在 BoundHeight 内垂直居中。</summary>
    public static class VerticalAlign { public const int Center = 3; public const int Middle = 3; }
    public static class BoundAlign { public const int Centered = 3; }
    public static class VerticalBoundAlignType { public const int Center = 3; }

    /// <summary>可交互时阻止右键关闭。</summary>
    public bool BlocksRightClickClose => Interactive;

    [Signal]
    public delegate void ClickedEventHandler();

    private string _preText = "";
    [Export]
    public string PreText
    {
        get => _preText;
        set
        {
            // Null becomes empty, and an equal value returns early, so assigning the same text
            // never triggers a refresh. Values set before the node is ready are only stored, and
            // _Ready renders them once.
            var next = value ?? "";
            if (string.Equals(_preText, next, System.StringComparison.Ordinal)) return;
            _preText = next;
            if (IsNodeReady() && !_inRefresh)
            {
                RefreshText();
            }
        }
    }

    private string _contentText = "";
    [Export(PropertyHint.MultilineText)]
    public string ContentText
    {
        get => _contentText;
        set
        {
            var next = value ?? "";
            if (string.Equals(_contentText, next, System.StringComparison.Ordinal)) return;
            _contentText = next;
            if (IsNodeReady() && !_inRefresh)
            {
                RefreshText();
            }
        }
    }

    [Export]
    public string FontPath { get; set; } = "res://client/assets/fonts/official_client0_hkyt_w5.ttf";

    private int _fontSize = 16;
    [Export]
    public int FontSize
    {
        get => _fontSize;
        set
        {
            if (_fontSize == value) return;
            _fontSize = value;
            if (IsNodeReady() && !_inRefresh) RefreshText();
        }
    }

    /// <summary>
    /// Passed to OfficialKitAssets.Rgb with alpha 255 on each refresh. Changing it re-renders only
    /// after the node is ready.
    /// </summary>
    private int _defaultColorRgb = 0xffffff;
    [Export]
    public int DefaultColorRgb
    {
        get => _defaultColorRgb;
        set
        {
            if (_defaultColorRgb == value) return;
            _defaultColorRgb = value;
            if (IsNodeReady() && !_inRefresh) RefreshText();
        }
    }

    /// <summary>
    /// Applied as the control's Modulate alpha, clamped to 0..255; for example, 128 gives 128/255 ≈
    /// 0.502. Setting it does not trigger a refresh by itself.
    /// </summary>
    [Export]
    public int AlphaByte { get; set; } = 255;

    private int _edgeColorRgb;
    [Export]
    public int EdgeColorRgb
    {
        get => _edgeColorRgb;
        set
        {
            if (_edgeColorRgb == value) return;
            _edgeColorRgb = value;
            if (IsNodeReady() && !_inRefresh) RefreshText();
        }
    }

    private int _edgeLen;
    [Export]
    public int EdgeLen
    {
        get => _edgeLen;
        set
        {
            if (_edgeLen == value) return;
            _edgeLen = value;
            if (IsNodeReady() && !_inRefresh) RefreshText();
        }
    }

    /// <summary>
    /// Raised to at least 3 when sent to the display, and replaced by 0 in SingleLine mode.
    /// </summary>
    [Export]
    public int LineSpace { get; set; } = 3;

    [Export]
    public int FontSpace { get; set; }

    private int _alignMode;
    [Export]
    public int AlignMode
    {
        get => _alignMode;
        set
        {
            if (_alignMode == value) return;
            _alignMode = value;
            if (IsNodeReady() && !_inRefresh) RefreshText();
        }
    }

    private bool _singleLine;
    [Export]
    public bool SingleLine
    {
        get => _singleLine;
        set
        {
            if (_singleLine == value) return;
            _singleLine = value;
            if (IsNodeReady() && !_inRefresh) RefreshText();
        }
    }

    [Export]
    public bool AutoWidth { get; set; }

    [Export]
    public bool Interactive { get; set; }

    /// <summary>
    /// A fraction of the measured content size by which the display is shifted up and left; zero
    /// leaves it at the origin.
    /// </summary>
    [Export]
    public Vector2 TextAnchor { get; set; } = Vector2.Zero;

    [Export]
    public float BoundHeight { get; set; }

    [Export]
    public int VerticalBoundAlign { get; set; }

    public RichTextDisplay? Display => _display;

    private RichTextDisplay? _display;
    /// <summary>
    /// Height the layout falls back to. It is captured in _Ready and again on each outside resize,
    /// so auto height grows from it but never shrinks below it.
    /// </summary>
    private float _designHeight;
    /// <summary>
    /// Width last used for wrapping, which lets _Notification tell whether a resize changed the
    /// width enough to need a re-wrap.
    /// </summary>
    private float _lastWrapWidth;
    private bool _selfResizing;
    private bool _inRefresh;

    /// <summary>用 C# 正则做官方 markup 归一化。</summary>
    private static readonly Regex BbColorOpenRegex =
        new(@"\[color=#([0-9a-fA-F]{6})\]", RegexOptions.Compiled);

    /// <summary>
    /// Rewrites bracket tags into '#' codes, then prefixes "#D" to every line after the first that
    /// is non-empty and does not start with '#'. For example, "[color=#ff0000]Hi[/color][br]x"
    /// becomes "#cFF0000Hi#W\n#Dx". The replacements run in order, so "#r" is already a newline
    /// before "#n" is handled.
    /// </summary>
    private static string NormalizeOfficialMarkup(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";

        var text = BbColorOpenRegex.Replace(
            raw,
            m => "#c" + m.Groups[1].Value.ToUpperInvariant());

        text = text
            .Replace("[/color]", "#W", System.StringComparison.Ordinal)
            .Replace("[br]", "\n", System.StringComparison.Ordinal)
            .Replace("#r", "\n", System.StringComparison.Ordinal)
            .Replace("#n", "#W", System.StringComparison.Ordinal)
            .Replace("#K", "#H", System.StringComparison.Ordinal)
            .Replace("#B", "#L", System.StringComparison.Ordinal);

        if (text.Contains('\n'))
        {
            var lines = text.Split('\n');
            for (var i = 1; i < lines.Length; i++)
            {
                if (lines[i].Length > 0 && lines[i][0] != '#')
                {
                    lines[i] = "#D" + lines[i];
                }
            }

            text = string.Join('\n', lines);
        }

        return text;
    }

    public override void _Ready()
    {
        _display = GetNodeOrNull<RichTextDisplay>("Display");
        // Floored at 1 so a zero-height scene still has a positive fallback height.
        _designHeight = Mathf.Max(1f, Size.Y);
        RefreshText();
    }

    public void SetContent(string? content)
    {
        // Unlike the ContentText setter, this skips the equality check and the re-entrancy check,
        // so it always re-renders once the node is ready.
        _contentText = content ?? "";
        if (IsNodeReady()) RefreshText();
    }

    public void RefreshText()
    {
        // Guards against re-entry from setters or resize notifications triggered during a refresh.
        // The finally block clears the flag even when the method returns early.
        if (_inRefresh) return;

        _inRefresh = true;
        try
        {
            MouseFilter = Interactive ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
            var modulate = Colors.White;
            modulate.A = Mathf.Clamp(AlphaByte, 0, 255) / 255f;
            Modulate = modulate;

            // Without a display, only the mouse filter and alpha are applied.
            if (_display == null) return;

            if (_designHeight <= 0f && Size.Y > 0f) _designHeight = Size.Y;

            // AutoWidth first lays the text out in a fixed 1120×280 box to measure it, then
            // shrinks to the measured size below.
            var wrapWidth = AutoWidth ? 1120f : Mathf.Max(1f, Size.X);
            var designHeight = _designHeight > 0f ? _designHeight : Mathf.Max(1f, Size.Y);
            var displayHeight = AutoWidth ? 280f : designHeight;

            // Height follows the content only for wrapped, multi-line text with no bound height.
            var autoHeight = !AutoWidth && !SingleLine && BoundHeight <= 0f;
            var defaultColor = OfficialKitAssets.Rgb(DefaultColorRgb, 255);
            var text = NormalizeOfficialMarkup(PreText + ContentText);
            _lastWrapWidth = wrapWidth;

            _display.SetAutoHeight(autoHeight);
            _display.SetInteractive(Interactive);
            _display.SetFixedWidth(wrapWidth);
            _display.SetHeight(displayHeight);
            _display.SetFontSize(Mathf.Max(8, FontSize));
            _display.SetDefaultColor(defaultColor);
            _display.SetLineGap(SingleLine ? 0 : Mathf.Max(3, LineSpace));

            var font = OfficialKitAssets.GetFont(FontPath);
            if (font != null) _display.SetFont(font);
            if (FontSpace != 0) _display.SetCharacterSpacing(FontSpace);
            _display.SetSingleLine(SingleLine);

            var align = AlignMode switch
            {
                1 => HorizontalAlignment.Center,
                2 => HorizontalAlignment.Right,
                _ => HorizontalAlignment.Left
            };
            // The auto-width measuring pass is always left-aligned, and centre or right alignment
            // is reapplied after the width is known.
            _display.SetHorizontalAlignment(AutoWidth ? HorizontalAlignment.Left : align);
            _display.SetVerticalCenter(false);
            _display.SetSourceVerticalBound(BoundHeight, VerticalBoundAlign, SingleLine);
            _display.SetOutline(OfficialKitAssets.Rgb(EdgeColorRgb, 255), EdgeLen);
            _display.SetText(text);

            // Runs only when the measuring pass produced positive content size. Otherwise,
            // auto-width text keeps the 1120×280 layout.
            if (AutoWidth && _display.ContentWidth > 0f && _display.ContentHeight > 0f)
            {
                var measuredWidth = _display.ContentWidth;
                var measuredHeight = _display.ContentHeight;
                Vector2 targetSize;

                if (AlignMode is 1 or 2)
                {
                    // Centred or right-aligned text gets a slightly wider box, and the larger of
                    // the two measurements is kept in case re-wrapping changed the size.
                    var layoutWidth = ComputeAutoWidthLayoutWidth(measuredWidth);
                    _lastWrapWidth = layoutWidth;
                    _display.SetFixedWidth(layoutWidth);
                    _display.SetHorizontalAlignment(align);
                    measuredWidth = Mathf.Max(measuredWidth, _display.ContentWidth);
                    measuredHeight = Mathf.Max(measuredHeight, _display.ContentHeight);
                }
                else
                {
                    _lastWrapWidth = measuredWidth;
                    _display.SetFixedWidth(measuredWidth);
                }

                targetSize = new Vector2(measuredWidth, measuredHeight);
                _display.CustomMinimumSize = Vector2.Zero;
                _display.SetHeight(targetSize.Y);
                _display.Size = targetSize;
                ResizeSelf(targetSize);
            }
            else if (autoHeight)
            {
                // Grows to fit the content but never drops below the design height. The 0.5
                // tolerance avoids resize churn from float rounding.
                var h = Mathf.Max(designHeight, _display.ContentHeight);
                _display.SetHeight(h);
                _display.CustomMinimumSize = new Vector2(0f, h);
                _display.Size = new Vector2(wrapWidth, h);
                if (Mathf.Abs(Size.Y - h) > 0.5f) ResizeSelf(new Vector2(Size.X, h));
            }
            else
            {
                // SingleLine ignores BoundHeight. Otherwise the taller of the two is used.
                var effectiveHeight = SingleLine ? displayHeight : Mathf.Max(displayHeight, BoundHeight);
                _display.CustomMinimumSize = Vector2.Zero;
                _display.SetHeight(effectiveHeight);
                _display.Size = new Vector2(wrapWidth, effectiveHeight);
            }

            ApplyAnchorOffset();
        }
        finally
        {
            _inRefresh = false;
        }
    }

    /// <summary>
    /// 自动宽度且非默认左对齐时，换行宽度比内容实测略宽以稳定布局。
    /// </summary>
    public static float ComputeAutoWidthLayoutWidth(float measuredContentWidth)
    {
        // Example: 101.3 gives max(101.3, 102) + 0.5 = 102.5. Non-positive input gives 1.
        if (measuredContentWidth <= 0f) return 1f;
        return Mathf.Max(measuredContentWidth, Mathf.Ceil(measuredContentWidth)) + 0.5f;
    }

    private void ResizeSelf(Vector2 targetSize)
    {
        // Flag set around the assignment so the resize notification it fires is ignored by
        // _Notification instead of re-running layout.
        _selfResizing = true;
        Size = targetSize;
        _selfResizing = false;
    }

    private void ApplyAnchorOffset()
    {
        if (_display == null) return;
        if (TextAnchor == Vector2.Zero)
        {
            _display.Position = Vector2.Zero;
            return;
        }

        // Example: anchor (0.5, 1) with content 200×40 places the display at (-100, -40), so the
        // content's bottom centre sits at the control's origin.
        _display.Position = new Vector2(
            -_display.ContentWidth * TextAnchor.X,
            -_display.ContentHeight * TextAnchor.Y);
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (!Interactive) return;

        // Only a left-button press emits Clicked, and releases and other buttons are ignored.
        if (@event is InputEventMouseButton mouseButton
            && mouseButton.ButtonIndex == MouseButton.Left
            && mouseButton.Pressed)
        {
            EmitSignal(SignalName.Clicked);
        }
    }

    public override void _Notification(int what)
    {
        // Reacts only to outside resizes after the display exists.
        if (what != NotificationResized || _selfResizing || _display == null) return;

        // An outside resize resets the fallback height to the new size.
        _designHeight = Mathf.Max(1f, Size.Y);
        // A width change of more than 0.5 needs a full refresh because wrapping depends on width.
        // Auto-width controls size themselves, so they skip this.
        if (!AutoWidth && Mathf.Abs(Size.X - _lastWrapWidth) > 0.5f)
        {
            RefreshText();
            return;
        }

        // Repeats the height branches of RefreshText without re-setting text, because only the
        // height changed.
        if (!AutoWidth && !SingleLine && BoundHeight <= 0f)
        {
            var h = Mathf.Max(_designHeight, _display.ContentHeight);
            _display.SetHeight(h);
            _display.CustomMinimumSize = new Vector2(0f, h);
            _display.Size = new Vector2(Mathf.Max(1f, Size.X), h);
            if (Mathf.Abs(Size.Y - h) > 0.5f) ResizeSelf(new Vector2(Size.X, h));
        }
        else
        {
            var effectiveHeight = SingleLine ? _designHeight : Mathf.Max(_designHeight, BoundHeight);
            _display.SetHeight(effectiveHeight);
            _display.Size = new Vector2(Mathf.Max(1f, Size.X), effectiveHeight);
        }

        ApplyAnchorOffset();
    }
}
