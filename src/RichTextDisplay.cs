/*
 * Parses a custom colour-code markup into lines of text and emoji segments, lays them out with its
 * own wrapping, and draws them on a Godot Control. Every AddText call stores its raw input in
 * _addRecord, so any setting that changes layout (font, spacing, width, alignment, colour mode,
 * default colour) clears the laid-out lines and replays that record through RebuildLayout. Text
 * flows AddText → ParseLine → hotspot or legacy body parsing → GenSegData/GenStyle → AddSegToLine,
 * which wraps, → AddLine. CalcDisplayMode then picks the visible line range and whether lines are
 * drawn top-down or bottom-up from a baseline. _Draw, TryClickLink and TryGetFirstLinkGlobalRect
 * each recompute the same line positions, so they must change together; clicks on underlined
 * segments become route previews, action signals or navigation requests.
 */
using System.Collections.Generic;
using System.Linq;
using Lordemex.Contracts;
using System.Text.RegularExpressions;
using Godot;
using System;
using Lordemex.SharedLogic.QuestProcess;

/// <summary>
/// 富文本显示控件：解析色码/表情/链接标记，自行排版与绘制，支持滚动、逐字显示与链接寻路。
/// </summary>
public partial class RichTextDisplay : Control
{
    /// <summary>
    /// Chooses the palette that TryResolveContextColor applies to the K/W/G/B/R/Y keys, and the
    /// default colour that SetOfficialText sets; LegacyDefault resolves keys through ColorMap only.
    /// </summary>
    public enum OfficialContextMode { LegacyDefault = 0, LightBg = 1, DarkBg = 2 }

    /// <summary>
    /// Raised by the navigation paths with the resolved scene id, the link label and tile
    /// coordinates; the scene id can be 0 when no scene is known, and the coordinates are 0 when
    /// only a name is available.
    /// </summary>
    [Signal]
    public delegate void NavLinkClickedEventHandler(int sceneId, string npcName, int x, int y);

    /// <summary>
    /// Raised for underlined segments whose ActionName is set and is neither map_route nor
    /// map_walk; the argument is the segment's CoordX, or empty.
    /// </summary>
    [Signal]
    public delegate void ActionLinkClickedEventHandler(string action, string arg);

    OfficialContextMode _colorMode;
    public OfficialContextMode ColorMode
    {
        get => _colorMode;
        // Context colours are resolved into each segment's Color at parse time, not at draw time,
        // so a mode change has to re-parse the cached text to take effect.
        set
        {
            if (_colorMode == value) return;
            _colorMode = value;
            // Rebuilding only when text exists avoids RebuildLayout resetting the width fields for
            // an empty control.
            if (_addRecord.Count > 0) RebuildLayout(_maxWidth);
            QueueRedraw();
        }
    }

    // ====================================================================
    // 全局配置
    // ====================================================================
    private float _maxWidth = 400;
    /// <summary>
    /// Height budget for CalcDisplayMode; content taller than this switches to bottom-anchored
    /// drawing.
    /// </summary>
    private float _maxHeight = 300;
    /// <summary>
    /// Wrap width used when AddText gets no width override; RebuildLayout and SetWidth set it
    /// together with _maxWidth.
    /// </summary>
    private float _defaultWidth = 400;
    /// <summary>
    /// Placeholder character metrics, replaced by RemeasureFont; _charH is also the starting height
    /// of every new line.
    /// </summary>
    private float _charW = 7;
    private float _charH = 15;
    /// <summary>
    /// Added after every line, including the last, both in _displayHeight and in the draw and
    /// hit-test walks.
    /// </summary>
    private int _lineGap = 3;
    private Color _defaultColor = new Color(1, 1, 1, 1);

    /// <summary>
    /// Text put in front of the continuation of every wrapped segment and before an emoji pushed to
    /// a new line; empty means nothing is inserted.
    /// </summary>
    private string _newlineSym = "";

    // ====================================================================
    // 状态
    // ====================================================================
    private Font _font;
    /// <summary>
    /// Unspaced font chosen by the caller; _font is what measuring and drawing use, and equals this
    /// font when spacing is 0 or the spaced variation otherwise.
    /// </summary>
    private Font _baseFont;
    private FontVariation _spacedFont;
    private int _fontSize = 14;
    private int _characterSpacing;
    private bool _singleLine;
    /// <summary>
    /// Laid-out lines in text order; the draw, click and link-rect walks index into this list.
    /// </summary>
    private readonly List<LineData> _displayList = new List<LineData>();
    private float _displayWidth;
    private float _displayHeight;
    /// <summary>
    /// Mirrors _displayList.Count after each parsed line; CalcDisplayMode and _Draw use it as the
    /// line total.
    /// </summary>
    private int _lineCount;
    /// <summary>
    /// Lines scrolled up from the newest line, clamped by Scroll to 0.._lineCount; RebuildLayout
    /// keeps it, Clear resets it.
    /// </summary>
    private int _scrollV;
    /// <summary>
    /// Walk range set by CalcDisplayMode: drawing goes from _startIdx toward _targetIdx in steps of
    /// _step (+1 top-down, -1 bottom-up), starting at baseline _startY.
    /// </summary>
    private int _startIdx;
    private int _targetIdx;
    private int _step = 1;
    private float _startY;
    private bool _displayMode = true; // true = 从顶部开始，false = 从底部开始
    /// <summary>
    /// Raw strings passed to AddText, in order, before bbcode normalisation and escaping; the
    /// source for every RebuildLayout.
    /// </summary>
    private readonly List<string> _addRecord = new List<string>();

    /// <summary>自动高度模式：RebuildLayout 时将 CustomMinimumSize.Y 调整为内容高度。</summary>
    private bool _autoHeight;
    /// <summary>固定宽度 — true 时 OnResized 不会触发 RebuildLayout。</summary>
    private bool _widthFixed;
    /// <summary>富文本可交互 — 控制 MouseFilter 是否接受鼠标事件。</summary>
    private bool _interactive = true;
    /// <summary>表情逐帧间隔（秒），由 _Process(delta) 累计推进；默认 0.1 秒。</summary>
    public float EmojiFrameSeconds { get; set; } = 0.1f;
    // Animation flags
    private bool _hasAnimatedEmoji;

    /// <summary>
    /// Set when a hotspot or an xx/mr/mt/qh style creates a link; reset only by Clear and
    /// RebuildLayout.
    /// </summary>
    private bool _hasLink;
    /// <summary>是否存在内联链接元素；供栏位等区域避免命中空白吃鼠标。</summary>
    public bool HasLink => _hasLink;

    // Alignment flags
    private bool _vCenter;
    private bool _hCenter;
    private bool _hRight;
    /// <summary>
    /// Alignment and height passed to SetSourceVerticalBound; SourceVerticalOffset derived from
    /// them is added to the starting baseline in drawing, clicking and the link rectangle.
    /// </summary>
    private int _sourceVerticalBoundAlign;
    private float _sourceVerticalBoundHeight;
    public float SourceVerticalOffset { get; private set; }
    /// <summary>
    /// Compared against the running count in DrawDisplayLine; text counts one per UTF-16 character,
    /// each emoji counts one.
    /// </summary>
    private int _revealLimit = -1;  // -1 = 显示全部; 否则只显示前 N 个显示单位
    private int _revealLeft;        // 本次绘制剩余可显示数
    /// <summary>
    /// Transparent and zero by default, so no outline or shadow is drawn until SetOutline or
    /// SetShadow is called; shadows also need a non-zero offset.
    /// </summary>
    private Color _outlineColor = new Color(0, 0, 0, 0);
    private int _outlineSize;
    private Color _shadowColor = new Color(0, 0, 0, 0);
    private Vector2I _shadowOffset = Vector2I.Zero;

    /// <summary>默认色（未写色码的文本）。</summary>
    public Color DefaultColor => _defaultColor;
    /// <summary>全局强制色：每段文本绘制时使用此色替代段色；null = 不强制。</summary>
    private Color? _colorOverride;
    public Color? ColorOverride => _colorOverride;
    /// <summary>当前文本描边像素。</summary>
    public int OutlineSize => _outlineSize;
    /// <summary>当前文本阴影色。</summary>
    public Color ShadowColor => _shadowColor;
    /// <summary>当前文本阴影偏移。</summary>
    public Vector2I ShadowOffset => _shadowOffset;
    /// <summary>配置文本描边 / 阴影。</summary>
    public void SetOutline(Color c, int size) { _outlineColor = c; _outlineSize = size; QueueRedraw(); }
    /// <summary>
    /// Outline and shadow only affect drawing, so these setters redraw without re-laying out text.
    /// </summary>
    public void SetShadow(Color c, Vector2I offset) { _shadowColor = c; _shadowOffset = offset; QueueRedraw(); }

    /// <summary>设置强制色；null 取消强制。</summary>
    public void SetColorOverride(Color? color)
    {
        // Nullable comparison, so setting the same colour or null twice does not queue a redraw.
        if (_colorOverride == color) return;
        _colorOverride = color;
        QueueRedraw();
    }

    /// <summary>返回当前排版后的全部文本段及其实际绘制色。</summary>
    public IReadOnlyList<(string, Color)> GetRenderedTextSegments()
    {
        // Only text segments are returned; emoji segments are skipped, and a wrapped segment comes
        // back as one entry per piece, each with the override colour when one is set.
        var result = new List<(string, Color)>();
        foreach (var line in _displayList)
            foreach (var seg in line.Segs)
                if (seg.Type == 0)
                    result.Add((seg.Content, _colorOverride ?? seg.Color));
        return result;
    }

    /// <summary>设置逐字显示上限：-1 显示全部，否则只绘制前 n 个显示单位（文本一字、表情一格）。</summary>
    public void SetRevealChars(int n)
    {
        // Redraw is enough because reveal only limits drawing; layout and RevealTotal are
        // unaffected.
        if (n == _revealLimit) return;
        _revealLimit = n;
        QueueRedraw();
    }

    /// <summary>
    /// _displayHeight includes the trailing line gap, so the minimum height is slightly taller than
    /// the visible text.
    /// </summary>
    private void UpdateMinSize() { if (_autoHeight) CustomMinimumSize = new Vector2(CustomMinimumSize.X, _displayHeight); }

    /// <summary>align 为 3 时，内容在给定高度内垂直居中。</summary>
    private void RecalculateSourceVerticalOffset()
    {
        // The trailing gap that AddLine adds after the last line is removed before centring.
        // Example: two lines of height 15 with gap 3 give _displayHeight 36 and contentHeight 33;
        // with a bound of 60 the offset is floor(27/2) = 13.
        float contentHeight = _displayList.Count == 0 ? 0 : _displayHeight - _lineGap;
        SourceVerticalOffset = _sourceVerticalBoundAlign == 3 && _sourceVerticalBoundHeight > 0 && contentHeight <= _sourceVerticalBoundHeight
            ? Mathf.Floor((_sourceVerticalBoundHeight - contentHeight) / 2f)
            : 0;
    }

    private bool _hyperlinkHit;  // 鼠标悬停链接命中

    // 当前页面所属场景，用于寻路
    private int? _currentSceneId;
    /// <summary>取发言瞬间的场景Id；优先于 _currentSceneId。</summary>
    private Func<int> _currentSceneForLink;

    // 彩虹段的子 CanvasItem 与材质池
    private readonly List<Rid> _gradItems = new List<Rid>();
    private readonly List<ShaderMaterial> _gradMats = new List<ShaderMaterial>();

    // ====================================================================
    // 初始化
    // ====================================================================

    public override void _Ready()
    {
        // SetFont may already have chosen a font before the node entered the tree, so the fallback
        // font is only used when nothing was chosen.
        if (_baseFont == null)
            SelectFont(ThemeDB.FallbackFont);
        RemeasureFont();
        MouseFilter = _interactive ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        FocusMode = FocusModeEnum.None;
        // Resizing re-lays out on width changes and only recomputes visible lines on height
        // changes; see OnResized.
        Resized += OnResized;
    }

    /// <summary>
    /// 字体/字号变化后重新测量字符宽高（_charW/_charH）。
    /// </summary>
    private void RemeasureFont()
    {
        if (_font != null)
        {
            // The width of "A" and the font line height at the current size become _charW and
            // _charH.
            var sz = _font.GetStringSize("A", HorizontalAlignment.Left, -1, _fontSize);
            _charW = sz.X; _charH = _font.GetHeight(_fontSize);
        }
    }

    /// <summary>AddText 可能早于 _Ready：字体未就位时补绑默认字体并重测。</summary>
    private void EnsureFont()
    {
        // Uses _font rather than _baseFont, so a control with no font yet gets the fallback font
        // and metrics before AddText measures anything.
        if (_font == null)
        {
            SelectFont(ThemeDB.FallbackFont);
            RemeasureFont();
        }
    }

    // ====================================================================
    // 运行时设置（供界面模块动态配置）
    // ====================================================================

    public void SetFontSize(int sz) { if (sz > 0 && sz != _fontSize) { _fontSize = sz; RemeasureFont(); if (_addRecord.Count > 0) RebuildLayout(_maxWidth); QueueRedraw(); } }
    /// <summary>
    /// A null font is ignored; otherwise spacing is reapplied, metrics updated and cached text
    /// re-parsed.
    /// </summary>
    public void SetFont(Font f) { if (f != null) { SelectFont(f); RemeasureFont(); if (_addRecord.Count > 0) RebuildLayout(_maxWidth); QueueRedraw(); } }

    /// <summary>
    /// With zero spacing the font is used directly; otherwise a single FontVariation is reused and
    /// re-pointed at the new base font, so glyph and space spacing follow the current base font.
    /// </summary>
    private void SelectFont(Font font)
    {
        _baseFont = font;
        if (_characterSpacing == 0)
        {
            _font = font;
            return;
        }
        _spacedFont ??= new FontVariation();
        _spacedFont.BaseFont = font;
        _spacedFont.SpacingGlyph = _characterSpacing;
        _spacedFont.SpacingSpace = _characterSpacing;
        _font = _spacedFont;
    }

    /// <summary>运行时设置文字间距：重排布局，确保所有绘制与自动换行判断都使用同一间距字体。</summary>
    public void SetCharacterSpacing(int spacing)
    {
        // Ensures _baseFont is non-null before it is passed back into SelectFont.
        EnsureFont();
        _characterSpacing = spacing;
        SelectFont(_baseFont);
        RemeasureFont();
        if (_addRecord.Count > 0) RebuildLayout(_maxWidth);
        QueueRedraw();
    }

    /// <summary>运行时切换单行模式。</summary>
    public void SetSingleLine(bool singleLine)
    {
        if (_singleLine == singleLine) return;
        // Single-line mode only turns off width wrapping in AddSegToLine; newline characters in
        // the input still start new lines.
        _singleLine = singleLine;
        if (_addRecord.Count > 0) RebuildLayout(_maxWidth);
        QueueRedraw();
    }

    /// <summary>自动高度模式：RebuildLayout/_displayHeight 变化时将 CustomMinimumSize.Y 设为内容高度。</summary>
    public void SetAutoHeight(bool v) { _autoHeight = v; UpdateMinSize(); }

    /// <summary>可交互标志：控制 MouseFilter。
    /// true → Stop (接收鼠标事件/链接点击)；false → Ignore (透传给父节点)。</summary>
    public void SetInteractive(bool v) { _interactive = v; MouseFilter = v ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore; }

    /// <summary>垂直居中：自上而下显示时，如果总高度 &lt; 控件高度，自动在上边距补空间。</summary>
    public void SetVerticalCenter(bool on) { _vCenter = on; QueueRedraw(); }
    /// <summary>水平居中：将每行所有段整体平移到控件水平居中。</summary>
    public void SetHorizontalCenter(bool on) { SetHorizontalAlignment(on ? HorizontalAlignment.Center : HorizontalAlignment.Left); }
    /// <summary>设置水平对齐；右对齐会影响后续排版/换行，而不只是绘制位置。</summary>
    public void SetHorizontalAlignment(HorizontalAlignment alignment)
    {
        // Centre and right are exclusive here; AddLine reads these flags when lines are committed,
        // so existing lines must be re-parsed to move.
        _hCenter = alignment == HorizontalAlignment.Center;
        _hRight = alignment == HorizontalAlignment.Right;
        if (_addRecord.Count > 0) RebuildLayout(_maxWidth);
        QueueRedraw();
    }
    public bool IsVerticalCenter => _vCenter;
    public int FontSizePx => _fontSize;

    /// <summary>设置容器垂直锚点：<paramref name="height"/> 是实际占位高度，align 为 3 时垂直居中；单行时维持顶部布局。</summary>
    public void SetSourceVerticalBound(float height, int align, bool singleLine)
    {
        _sourceVerticalBoundHeight = height;
        // Single-line mode forces alignment 0, which makes RecalculateSourceVerticalOffset produce
        // 0.
        _sourceVerticalBoundAlign = singleLine ? 0 : align;
        RecalculateSourceVerticalOffset();
        QueueRedraw();
    }


    /// <summary>运行时设置固定宽度（同时禁用 Resize 触发 RebuildLayout）。</summary>
    public void SetFixedWidth(float w) { _widthFixed = true; SetWidth(w); }

    /// <summary>宽度变化（且未固定宽度）时按新宽度重排；仅高度变化时只重算可见行。</summary>
    private void OnResized()
    {
        var w = Size.X;
        var h = Size.Y;
        // Changes of 0.5 px or less and sizes of 1 px or less are ignored; width is compared with
        // _defaultWidth, the width of the current layout.
        bool widthChanged = !_widthFixed && w > 1 && Mathf.Abs(w - _defaultWidth) > 0.5f;
        // 高度变化不影响文本布局（布局只按宽换行）
        bool heightChanged = h > 1 && Mathf.Abs(h - _maxHeight) > 0.5f;
        if (heightChanged) _maxHeight = h;   // 改 _maxHeight 只重算显示模式，不改布局缓存
        // The width branch returns early because the replayed AddText calls already run
        // CalcDisplayMode with the updated _maxHeight.
        if (widthChanged)
        {
            RebuildLayout(w);
            return;
        }
        if (heightChanged)
        { CalcDisplayMode(); QueueRedraw(); }
    }


    /// <summary>用新宽度重新解析全部缓存文本（取 _addRecord 重新解析 → 布局刷新）。</summary>
    private void RebuildLayout(float newWidth)
    {
        // The record is copied first because each replayed AddText appends its input back to
        // _addRecord. Width overrides from earlier AddText calls are not stored, so every replayed
        // string wraps at newWidth.
        var saved = new List<string>(_addRecord);
        _displayList.Clear(); _displayWidth = 0; _displayHeight = 0; _lineCount = 0;
        _addRecord.Clear();
        _hasAnimatedEmoji = false;
        _hasLink = false;
        _defaultWidth = newWidth; _maxWidth = newWidth;
        foreach (var s in saved) AddText(s);
    }

    /// <summary>恢复默认字体并按当前宽度重建布局。</summary>
    public void RefreshFont()
    {
        // Replaces any font set through SetFont with the fallback font; SelectFont reapplies the
        // current character spacing.
        SelectFont(ThemeDB.FallbackFont);
        RemeasureFont();
        if (_addRecord.Count > 0) RebuildLayout(_maxWidth);
        QueueRedraw();
    }

    // ====================================================================
    // 表情动画：按 EmojiFrameSeconds 累计 delta 推进多帧表情并重绘
    // ====================================================================
    public override void _Process(double delta)
    {
        // _hasAnimatedEmoji is only set by GenSegData for cached emojis with more than one frame;
        // without one the control does no per-frame work.
        if (!_hasAnimatedEmoji) return;
        foreach (var line in _displayList)
        {
            foreach (var seg in line.Segs)
            {
                if (seg.Type == 1 && seg.EmojiId >= 0)
                {
                    var entry = EmojiAnimCache.Get(seg.EmojiId);
                    if (entry != null && entry.IsValid && entry.FrameNum > 1)
                    {
                        // Each segment keeps its own timer; the loop advances several frames when
                        // delta spans more than one interval. Example: delta 0.25 with 0.1 per
                        // frame advances two frames and leaves 0.05 on the timer.
                        seg.EmojiTimer += (float)delta;
                        while (seg.EmojiTimer >= EmojiFrameSeconds)
                        {
                            seg.EmojiTimer -= EmojiFrameSeconds;
                            seg.EmojiFrame = (seg.EmojiFrame + 1) % entry.FrameNum;
                        }
                    }
                }
            }
        }
        // Redraw every frame while any animated emoji exists, whether or not a frame changed.
        QueueRedraw();
    }

    /// <summary>供 NPC 对话模块注入当前场景Id，用于寻路</summary>
    public void SetCurrentSceneId(int sceneId) => _currentSceneId = sceneId;

    /// <summary>供会话对象注入“发言发生时”的场景Id；优先于 SetCurrentSceneId 注入的值。</summary>
    public void SetCurrentSceneForLink(Func<int> getScene) => _currentSceneForLink = getScene;

    // ====================================================================
    // 属性
    // ====================================================================

    public float ContentWidth => _displayWidth;
    public float ContentHeight => _displayHeight;

    /// <summary>整段可见显示单位数（文本一字、表情一格），供逐字显示判断是否已全部显示。</summary>
    public int RevealTotal
    {
        get
        {
            // Counts units the same way DrawDisplayLine spends them, so reveal is finished when
            // SetRevealChars reaches this total; wrap continuations count their _newlineSym
            // characters too.
            int t = 0;
            foreach (var ln in _displayList)
                foreach (var seg in ln.Segs)
                    t += seg.Type == 0 ? seg.Content.Length : 1;
            return t;
        }
    }

    // ===== 外观 setters =====
    public void SetWidth(float v) { _maxWidth = v; _defaultWidth = v; CalcDisplayMode(); }
    public void SetHeight(float v) { _maxHeight = v; CalcDisplayMode(); }
    /// <summary>
    /// The default colour is copied into segments while parsing, so existing text must be re-parsed
    /// to pick up a new one.
    /// </summary>
    public void SetDefaultColor(Color c) { if (_defaultColor == c) return; _defaultColor = c; if (_addRecord.Count > 0) RebuildLayout(_maxWidth); QueueRedraw(); }
    /// <summary>运行时设置行间距并重排布局。</summary>
    public void SetLineGap(int v) { _lineGap = v; if (_addRecord.Count > 0) RebuildLayout(_maxWidth); QueueRedraw(); }
    /// <summary>运行时换行标识 setter。</summary>
    public void SetNewlineSym(string s) => _newlineSym = s ?? "";

    // ====================================================================
    // 色码表
    // ====================================================================

    private static readonly Dictionary<string, Color> ColorMap = new Dictionary<string, Color>
    {
        { "P", FromArgb(0xFFFF1493) }, // 深粉色
        { "S", FromArgb(0xFF4DBAF4) }, // 浅蓝色
        { "X", ClassicColorRules.TC_X },
        { "W", FromArgb(0xFFFFFFFF) }, // 白色
        { "H", FromArgb(0xFF000000) }, // 黑色
        { "Y", FromArgb(0xFFFFFF00) }, // 黄色
        { "L", FromArgb(0xFF0000FF) }, // 蓝色
        { "R", FromArgb(0xFFFF0000) }, // 红色
        { "G", FromArgb(0xFF00FF00) }, // 绿色
        { "Z", FromArgb(0xFF00FFFF) }, // 青色
        { "N", FromArgb(0xFF000000) }, // 黑底
        { "C", new Color(ClassicColorRules.LABEL, 1f) },
        { "T", new Color(ClassicColorRules.TITLE_GOLD, 1f) },
        { "I", new Color(ClassicColorRules.INFO,  1f) }, // 信息色(可点击链接/寻路)
        { "F", FromArgb(0xFF04BEF2) }, // 天蓝色
        // 品质色
        { "O", ClassicColorRules.QUAL_T5 },
        { "U", ClassicColorRules.QUAL_T6 },
    };

    /// <summary>一个绘制段（文本或表情）的排版与链接数据。</summary>
    private class SegData
    {
        /// <summary>
        /// Text after colour-code parsing with escaped '#' restored; for a missing emoji it holds
        /// the placeholder label.
        /// </summary>
        public string Content = "";
        public int Type;    // 0=文本, 1=Emoji 动画
        /// <summary>
        /// Offset from the line's X, so alignment moves whole lines without touching segments.
        /// </summary>
        public float X;     // 在行内的绝对 X 坐标
        public float Width;
        /// <summary>
        /// Used to centre the segment vertically within its line; text uses _charH, emojis use
        /// their cached size.
        /// </summary>
        public float Height;
        public Color Color; // 渲染颜色（仅 Type==0 有效）
        /// <summary>
        /// Non-zero only for #Colorful (1) and #Rainbow (2); such segments are drawn through the
        /// rainbow shader instead of Color.
        /// </summary>
        public int Grad;    // 0=单色 1=静态彩虹 2=流动彩虹（仅 Type==0）
        public bool Underline;
        public bool Selectable;
        /// <summary>
        /// Link target fields stay as unparsed strings until a click, when the navigation code
        /// parses them.
        /// </summary>
        public string MapId;
        public string Npc;
        public string CoordX;
        public string CoordY;
        public string ActionName;    // 动作名 (map_route/map_walk/retrieve)
        public string HotspotKind;   // 热点类型 (pos/npc/spawn/coord)
        public string HotspotTarget; // 热点目标：NPC key / 坐标。
        // 动画
        public int EmojiId = -1;
        public int EmojiFrame;
        public float EmojiTimer;
        public bool Callback;
        public Variant CallbackData;
        /// <summary>悬停高亮色；null=悬停无变化。</summary>
        public Color? HoverColor;
        // 拼接
        public string ChangeContent;
    }

    /// <summary>
    /// One laid-out row. X is the alignment offset computed by AddLine; Width is the running extent
    /// used for wrapping; Height starts at _charH and grows only for taller emojis.
    /// </summary>
    private class LineData
    {
        public float X;
        public float Width;
        public float Height;
        public bool Center;
        public bool Right;
        public string Content = "";
        public List<SegData> Segs = new List<SegData>();
    }

    // ====================================================================
    // 公共方法
    // ====================================================================

    public void Clear()
    {
        // Unlike RebuildLayout this also resets scrolling; reveal limit, colour override and
        // colour mode are kept.
        _displayList.Clear(); _displayWidth = 0; _displayHeight = 0; _lineCount = 0; _scrollV = 0;
        _addRecord.Clear();
        _hasAnimatedEmoji = false;
        _hasLink = false;
        UpdateMinSize();
        QueueRedraw();
    }

    /// <summary>把 bbcode 颜色标签（[color=#RRGGBB]…[/color]）归一化为本解析器的 #c&lt;6hex&gt; 色码。
    /// 栈感知：[color=#RRGGBB] 入栈，[/color] 出栈恢复（初始 #D）；换行后重申当前色码。
    /// ##、#c&lt;6hex&gt;、#Colorful、#Rainbow 及色表键原样透传。</summary>
    private static string NormalizeBbColorTags(string data)
    {
        // Returns the input unchanged when it has no bbcode colour tags. Otherwise native codes
        // are tracked in cur so a closing tag restores the colour active before the tag. Example:
        // "#Y[color=#ff0000]a[/color]b" becomes "#Y#cFF0000a#Yb".
        if (string.IsNullOrEmpty(data)) return data;
        bool hasBb = data.IndexOf("[color", StringComparison.OrdinalIgnoreCase) >= 0
                     || data.IndexOf("[/color]", StringComparison.OrdinalIgnoreCase) >= 0;
        if (!hasBb) return data;

        var sb = new System.Text.StringBuilder(data.Length + 16);
        var stack = new Stack<string>();
        string cur = "#D";
        int i = 0;
        while (i < data.Length)
        {
            char c = data[i];
            if (c == '#')
            {
                // ## → 转义的 #
                if (i + 1 < data.Length && data[i + 1] == '#') { sb.Append("##"); i += 2; continue; }
                // #cRRGGBB
                if (i + 8 <= data.Length && (data[i + 1] == 'c' || data[i + 1] == 'C')
                    && IsHex6(data, i + 2)) { cur = "#c" + data.Substring(i + 2, 6); sb.Append(cur); i += 8; continue; }
                // #Colorful / #Rainbow 原样透传,解析时识别
                if (i + 9 <= data.Length && data.AsSpan(i + 1, 8).Equals("Colorful", StringComparison.Ordinal)) { sb.Append("#Colorful"); i += 9; continue; }
                // The rainbow keywords pass through without becoming the current colour, so a
                // closing tag after them restores the colour pushed earlier.
                if (i + 8 <= data.Length && data.AsSpan(i + 1, 7).Equals("Rainbow",  StringComparison.Ordinal)) { sb.Append("#Rainbow"); i += 8; continue; }
                // 单字符色键(D K B 及色表键)识别后记为当前色
                if (i + 1 < data.Length)
                {
                    string key = data.Substring(i + 1, 1);
                    if (key == "D" || key == "K" || key == "B" || ColorMap.ContainsKey(key))
                    { cur = "#" + key; sb.Append(cur); i += 2; continue; }
                }
            }
            // [color=#RRGGBB]
            if (i + 15 <= data.Length
                && data.AsSpan(i, 8).Equals("[color=#", StringComparison.OrdinalIgnoreCase)
                && data[i + 14] == ']' && IsHex6(data, i + 8))
            {
                // The enclosing colour is pushed so nested tags unwind in order; an unmatched
                // closing tag falls back to "#D".
                stack.Push(cur);
                cur = "#c" + data.Substring(i + 8, 6).ToUpperInvariant();
                sb.Append(cur); i += 15; continue;
            }
            // [/color]
            if (i + 8 <= data.Length && data.AsSpan(i, 8).Equals("[/color]", StringComparison.OrdinalIgnoreCase))
            { cur = stack.Count > 0 ? stack.Pop() : "#D"; sb.Append(cur); i += 8; continue; }
            // 文本字符
            char ch = data[i++];
            sb.Append(ch);
            // Each line is parsed separately and starts in the default colour, so the open tag's
            // colour is written again after every newline inside it.
            if (ch == '\n' && stack.Count > 0) sb.Append(cur);   // 换行后重申颜色前缀
        }
        return sb.ToString();
    }

    /// <summary>
    /// True only when six hex digits exist starting at start; shorter remaining input is rejected
    /// before indexing.
    /// </summary>
    private static bool IsHex6(string s, int start)
    {
        if (start + 6 > s.Length) return false;
        for (int k = 0; k < 6; k++)
        {
            char h = s[start + k];
            if (!((h >= '0' && h <= '9') || (h >= 'a' && h <= 'f') || (h >= 'A' && h <= 'F'))) return false;
        }
        return true;
    }

    /// <summary>清空后写入文本（AddText 内做 bbcode 颜色标签归一化）。</summary>
    public void SetText(string s) { Clear(); AddText(s); }
    /// <summary>按浅/深底上下文设置默认色后写入文本。</summary>
    public void SetOfficialText(string text, OfficialContextMode mode)
    {
        // The mode is set directly rather than through ColorMode, since SetText clears and
        // re-parses anyway; LegacyDefault leaves _defaultColor as it was.
        _colorMode = mode;
        if (mode == OfficialContextMode.LightBg)
            _defaultColor = DORSAREN.UI.OfficialKit.OfficialKitAssets.Rgb(0x121423, 255);
        else if (mode == OfficialContextMode.DarkBg)
            _defaultColor = DORSAREN.UI.OfficialKit.OfficialKitAssets.Rgb(0xFFFFFF, 255);
        SetText(text ?? string.Empty);
    }

    /// <summary>
    /// Appends to the existing content and returns the total laid-out height, including trailing
    /// gap. widthOverride applies only to this call and is not recorded for rebuilds.
    /// </summary>
    public float AddText(string data, float? widthOverride = null)
    {
        // Null input is neither recorded nor parsed.
        if (data == null) return _displayHeight;
        EnsureFont();   // _Ready 可能晚于 AddText
        _addRecord.Add(data);

        data = NormalizeBbColorTags(data);   // [color=#RRGGBB] 等 bbcode 颜色标签
        // 原始 # 符号转义
        data = data.Replace("##", "#井\0");

        // 确保以 # 开头，无色码时按默认色
        if (data.Length == 0 || data[0] != '#')
        {
            data = "#D" + data;
        }

        _maxWidth = widthOverride ?? _defaultWidth;

        // 逐行解析（末尾补 \n 确保最后一行被处理）
        string input = data + "\n";
        int start = 0;
        while (start <= input.Length)
        {
            int nlIdx = input.IndexOf('\n', start);
            if (nlIdx < 0) break;
            string line = input.Substring(start, nlIdx - start);
            ParseLine(line);
            // Updated after every input line because wrapping inside ParseLine can add more than
            // one entry.
            _lineCount = _displayList.Count;
            start = nlIdx + 1;
        }

        CalcDisplayMode();
        RecalculateSourceVerticalOffset();
        UpdateMinSize();
        QueueRedraw();
        return _displayHeight;
    }

    // ====================================================================
    // 解析核心
    // ====================================================================

    /// <summary>解析一行富文本：先拆出渲染态热点链接，其余部分按色码语法解析。</summary>
    private void ParseLine(string data)
    {
        // Builds one input line; wrapping in AddSegToLine may commit extra lines on the way, and
        // the final AddLine commits whatever remains.
        var line = new LineData { X = 0, Width = 0, Height = _charH, Content = "" };
        float x = 0;

        // A cheap substring check skips the hotspot regex for lines without a "[url=" marker.
        if (string.IsNullOrEmpty(data) || data.IndexOf("[url=", StringComparison.OrdinalIgnoreCase) < 0)
        {
            ParseLegacyLineBody(data ?? string.Empty, ref line, ref x);
            AddLine(line);
            return;
        }

        // The pattern supplies the named groups label, kind, target, cx and cy read by
        // AppendHotspotSegment.
        var matches = QuestHotspotInterpolator.RenderedHotspotPattern.Matches(data);
        if (matches.Count == 0)
        {
            ParseLegacyLineBody(data, ref line, ref x);
            AddLine(line);
            return;
        }

        // Text between hotspots is parsed as separate legacy chunks, so a colour code does not
        // carry across a hotspot.
        int cursor = 0;
        foreach (Match match in matches)
        {
            if (match.Index > cursor)
                ParseLegacyLineBody(data.Substring(cursor, match.Index - cursor), ref line, ref x);
            AppendHotspotSegment(match, ref line, ref x);
            cursor = match.Index + match.Length;
        }
        if (cursor < data.Length)
            ParseLegacyLineBody(data.Substring(cursor), ref line, ref x);
        AddLine(line);
    }

    private void AppendHotspotSegment(Match hm, ref LineData line, ref float x)
    {
        // Bbcode colour tags are removed from the label and escaped '#' restored, so the label is
        // drawn in the link colour.
        string label = Regex.Replace(hm.Groups["label"].Value.Replace("井\0", "#"),
            @"\[/?color[^\]]*\]", string.Empty, RegexOptions.IgnoreCase);
        string kind, target;
        // Explicit cx/cy groups take precedence and are treated as a "coord" hotspot.
        if (hm.Groups["cx"].Success && hm.Groups["cy"].Success)
        {
            kind = "coord";
            target = hm.Groups["cx"].Value + "," + hm.Groups["cy"].Value;
        }
        else
        {
            kind = hm.Groups["kind"].Value.ToLowerInvariant();
            target = hm.Groups["target"].Value.Trim();
        }

        // Only these four kinds become clickable, underlined info-coloured links; any other kind
        // is drawn as plain green text without target data.
        bool navigable = kind == "pos" || kind == "npc" || kind == "spawn" || kind == "coord";
        var segm = new SegData
        {
            Type = 0, X = x, Color = navigable ? ColorMap["I"] : ColorMap["G"], Content = label,
            Width = MeasureWidth(label), Height = _charH,
            Underline = navigable, Selectable = navigable,
            HotspotKind = navigable ? kind : null, HotspotTarget = navigable ? target : null,
        };
        if (navigable)
        {
            _hasLink = true; segm.Npc = label;
            if (kind == "pos" || kind == "coord")
            {
                // Example: "map_12,34,56" splits into 12, 34, 56 giving map 12 at (34, 56);
                // "34:56" gives an empty map id with coordinates only.
                string[] legacy = SplitCoordParts(target);
                if (legacy.Length >= 3) { segm.MapId = legacy[0]; segm.CoordX = legacy[1]; segm.CoordY = legacy[2]; }
                else if (legacy.Length == 2) { segm.MapId = ""; segm.CoordX = legacy[0]; segm.CoordY = legacy[1]; }
            }
            else if (kind == "npc" && TryParseSceneNpcKey(target, out int mapId, out _))
                segm.MapId = mapId.ToString();
        }
        line = AddSegToLine(line, segm);
        // AddSegToLine may wrap and return a new line, so x is re-read from the returned line's
        // width.
        x = line.Width;
    }

    /// <summary>
    /// Each piece between '#' characters is a code followed by text. A trailing '#' is appended so
    /// the last piece is emitted, and empty pieces are skipped.
    /// </summary>
    private void ParseLegacyLineBody(string data, ref LineData line, ref float x)
    {
        if (string.IsNullOrEmpty(data)) return;

        if (data.Contains('#'))
        {
            string sss = data + "#";

            int start = 0;
            int hIdxFirst = 0;

            while (start <= sss.Length)
            {
                int hIdx = sss.IndexOf('#', start);
                if (hIdx < 0) break;
                string segment = sss.Substring(start, hIdx - start);
                start = hIdx + 1;

                if (segment == "") continue;
                hIdxFirst++;

                // 解析文本头部的连续码字 (数字、字母、下划线)
                int k = 0;
                while (k < segment.Length && IsCodeChar(segment[k])) k++;

                bool hit = false;
                for (int j = k; j >= 1; j--)
                {
                    string t = segment.Substring(0, j);
                    // ElemValue must NOT be an Animation by itself if combination is present
                    if (CheckElem(t, out var rgb) && !IsAnimation(t))
                    {
                        hit = true;
                        break;
                    }
                }

                // Pieces carrying alignment or link styles are split on '/' even after a plain
                // code hit; other hit pieces keep '/' as text, so "#Ya/b" shows "a/b" in yellow.
                bool hasGradientStyles = segment.Contains("/jz") || segment.Contains("/jy") || segment.Contains("/xx") || segment.Contains("/qh");

                string elem;
                int elemCount;
                List<string> res = new List<string>();
                // Splits the piece on '/', e.g. "I/12|Name|3|4/xx" gives ["I", "12|Name|3|4",
                // "xx"]; the first part is the base code and the count selects the branch below.
                if (segment.Contains('/') && !(hit && !hasGradientStyles))
                {
                    string tslj = segment + "/";
                    int s2 = 0;
                    while (s2 <= tslj.Length)
                    {
                        int sIdx = tslj.IndexOf('/', s2);
                        if (sIdx < 0) break;
                        res.Add(tslj.Substring(s2, sIdx - s2));
                        s2 = sIdx + 1;
                    }
                    elem = res.Count > 0 ? res[0] : "";
                    elemCount = res.Count;
                }
                else
                {
                    // Without a split, the code run and the remaining text become the two parts;
                    // an unrecognised run falls back to treating the whole piece as a single
                    // element.
                    int k2 = 0;
                    while (k2 < segment.Length && IsCodeChar(segment[k2])) k2++;
                    elem = segment.Substring(0, k2);
                    string wb = segment.Substring(k2);
                    res.Add(elem);
                    res.Add(wb);

                    if (CheckElem(elem, out var ev) && !IsAnimation(elem))
                        elemCount = 2;
                    else
                    {
                        elemCount = 1;
                        elem = segment;
                    }
                }

                SegData seg = null;

                if (elemCount == 1)
                {
                    if (CheckElem(elem, out var ev))
                    {
                        seg = GenSegData(ev, "");
                    }
                    else
                    {
                        // 数字开头：表情Id 按表情入段（其后文本用默认色），其余按默认色整段文本。
                        if (elem.Length > 0 && elem[0] >= '0' && elem[0] <= '9')
                        {
                            int di = 0;
                            while (di < elem.Length && elem[di] >= '0' && elem[di] <= '9') di++;
                            var numStr = elem.Substring(0, di);
                            var rest = elem.Substring(di);
                            if (int.TryParse(numStr, out int numId) && EmojiAnimCache.IsEmojiId(numId))
                            {
                                ev = new ElemValue { Tag = ElemTag.Animation, AnimId = numId };
                                var numSeg = GenSegData(ev, "");
                                numSeg.X = x;
                                line = AddSegToLine(line, numSeg);
                                x = line.Width;
                                if (rest != "")
                                {
                                    ev = new ElemValue { Tag = ElemTag.Color, Color = _defaultColor };
                                    var restSeg = GenSegData(ev, rest);
                                    restSeg.X = x;
                                    line = AddSegToLine(line, restSeg);
                                    x = line.Width;
                                }
                                continue;
                            }
                            ev = new ElemValue { Tag = ElemTag.Color, Color = _defaultColor };
                            var plainSeg = GenSegData(ev, elem);
                            plainSeg.X = x;
                            line = AddSegToLine(line, plainSeg);
                            x = line.Width;
                            continue;
                        }

                        // #Colorful / #Rainbow 彩虹段
                        if (elem.StartsWith("Colorful") || elem.StartsWith("Rainbow"))
                        {
                            // The keyword length is cut off to get the text; Rainbow maps to the
                            // flowing style (2) and Colorful to the static one (1).
                            bool isRainbow = elem[0] == 'R';
                            int nameLen = isRainbow ? 7 : 8;
                            ev = new ElemValue { Tag = ElemTag.Color, Color = ClassicColorRules.WHITE };
                            seg = GenSegData(ev, elem.Substring(nameLen));
                            seg.Grad = isRainbow ? 2 : 1;
                            seg.X = x;
                            line = AddSegToLine(line, seg);
                            x = line.Width;
                            continue;
                        }

                        // 先尝试 c<6hex>、3/2/1 位色码前缀；其后是 #c<6hex> 与 6 位十六进制自定义色。
                        var elemText = "";
                        var elemRest = elem;
                        if (elem.Length >= 7 && (elem[0] == 'c' || elem[0] == 'C') && CheckElem(elem.Substring(0, 7), out var cev))
                        { elemText = elem.Substring(0, 7); elemRest = elem.Substring(7); }
                        else if (elem.Length >= 3 && CheckElem(elem.Substring(0, 3), out cev)) { elemText = elem.Substring(0, 3); elemRest = elem.Substring(3); }
                        else if (elem.Length >= 2 && CheckElem(elem.Substring(0, 2), out cev)) { elemText = elem.Substring(0, 2); elemRest = elem.Substring(2); }
                        else if (elem.Length >= 1 && CheckElem(elem.Substring(0, 1), out cev)) { elemText = elem.Substring(0, 1); elemRest = elem.Substring(1); }
                        // An emoji prefix is emitted as its own segment before the branches below
                        // handle the piece.
                        if (elemText != "" && CheckElem(elemText, out var animEv) && IsAnimation(elemText)) { var animSeg = GenSegData(animEv, ""); animSeg.X = x; line = AddSegToLine(line, animSeg); x = line.Width; }
                        if (elemText != "" && CheckElem(elemText, out var elemEv) && !IsAnimation(elemText))
                        {
                            seg = GenSegData(elemEv, elemRest);
                        }
                        else if (elem.Length >= 7 && (elem[0] == 'c' || elem[0] == 'C') && TryParseHex(elem, 1, out var cHex))
                        {
                            ev = new ElemValue { Tag = ElemTag.Color, Color = new Color(cHex.r, cHex.g, cHex.b, 1f) };
                            seg = GenSegData(ev, elem.Substring(7));
                            seg.X = x;
                            line = AddSegToLine(line, seg);
                            x = line.Width;
                            continue;
                        }
                        else if (elem.Length >= 6 && TryParseHex(elem, 0, out var hex))
                        {
                            ev = new ElemValue { Tag = ElemTag.Color, Color = new Color(hex.r, hex.g, hex.b, 1f) };
                            seg = GenSegData(ev, elem.Substring(6));
                            seg.X = x;
                            line = AddSegToLine(line, seg);
                            x = line.Width;
                            continue;
                        }
                        else
                        {
                            ev = new ElemValue { Tag = ElemTag.Color, Color = _defaultColor };
                            // Unrecognised codes show the whole piece in the default colour, so
                            // "#hello" draws "hello".
                            seg = GenSegData(ev, elem);
                        }
                    }
                }
                else if (elemCount == 2)
                {
                    // Reached for forms such as "#Y hello", which gives yellow " hello"; an emoji
                    // code instead runs the second part through GenStyle.
                    if (CheckElem(elem, out var ev))
                    {
                        if (IsAnimation(elem))
                        {
                            seg = GenSegData(ev, "");
                            seg = GenStyle(seg, res[1]);
                        }
                        else
                        {
                            seg = GenSegData(ev, res[1]);
                        }
                    }
                    else
                    {
                        ev = new ElemValue { Tag = ElemTag.Color, Color = _defaultColor };
                        seg = GenSegData(ev, segment);
                    }
                }
                else
                {
                    // Three or more parts: the first sets the colour or emoji, and each later part
                    // is applied in order through GenStyle; jz and jy also mark the line as
                    // centred or right-aligned.
                    if (!CheckElem(elem, out var ev))
                    {
                        ev = new ElemValue { Tag = ElemTag.Color, Color = _defaultColor };
                    }
                    seg = GenSegData(ev, "");
                    for (int k2 = 1; k2 < elemCount; k2++)
                    {
                        seg = GenStyle(seg, res[k2]);
                        if (res[k2] == "jz") line.Center = true;
                        else if (res[k2] == "jy") line.Right = true;
                    }
                    // GenStyle joins content pieces with '/', leaving a leading '/' on the first
                    // one; it is removed and the width measured again.
                    if (seg.Type == 0 && seg.Content.Length > 0)
                    {
                        seg.Content = seg.Content.StartsWith("/") ? seg.Content.Substring(1) : seg.Content;
                        seg.Width = MeasureWidth(seg.Content);
                    }
                }

                if (seg != null)
                {
                    seg.X = x;
                    // A right-aligned line places segments one after another. AddLine then
                    // recomputes line.X from the real extents.
                    if (line.Right)
                    {
                        seg.X = line.Width;
                    }
                    // AddSegToLine may return a new line after wrapping, so both line and x come
                    // from its result.
                    line = AddSegToLine(line, seg);
                    x = line.Width;
                }
            }
        }
        else
        {
            // 没有颜色码，默认颜色
            var ev = new ElemValue { Tag = ElemTag.Color, Color = _defaultColor };
            // Text without any '#' is one default-colour segment.
            var seg = GenSegData(ev, data);
            seg.X = x;
            line = AddSegToLine(line, seg);
            x = line.Width;
        }
    }

    /// <summary>
    /// Builds an unplaced segment with X 0; callers set X and add it through AddSegToLine.
    /// </summary>
    private SegData GenSegData(ElemValue elem, string content)
    {
        var seg = new SegData();

        if (elem.Tag == ElemTag.Color)
        {
            seg.X = 0;
            seg.Color = elem.Color;
            // Restores '#' from the escape marker, and turns null content into empty.
            seg.Content = content == "井\0" ? "#" : content?.Replace("井\0", "#") ?? "";
            seg.Type = 0;
            seg.Width = MeasureWidth(seg.Content);
            seg.Height = _charH;
        }
        else if (elem.Tag == ElemTag.Animation)
        {
            seg.X = 0;
            seg.Type = 1;
            seg.EmojiId = elem.AnimId;
            seg.Color = _defaultColor;
            // Size comes from the emoji cache; an invalid or missing entry keeps Type 1 but
            // carries a bracketed placeholder label measured with the font, which DrawDisplayLine
            // draws as text.
            var entry = EmojiAnimCache.Get(elem.AnimId);
            if (entry != null && entry.IsValid && entry.FrameNum > 0)
            {
                // 多帧表情右侧留 2px 间隙，单帧不留。
                seg.Width = entry.MaxSize.X + (entry.FrameNum > 1 ? 2 : 0);
                seg.Height = entry.MaxSize.Y;
                // Enables per-frame animation in _Process only for emojis with more than one
                // frame.
                if (entry.FrameNum > 1) _hasAnimatedEmoji = true;
            }
            else
            {
                seg.Content = $"[表情{elem.AnimId}]";
                seg.Width = MeasureWidth(seg.Content);
                seg.Height = _charH;
            }
        }

        return seg;
    }

    /// <summary>装饰样式：n 续行内容；xx/mr/mt/qh 链接；jz/jy 对齐码不拼进内容；其余样式文本拼回内容。
    /// 链接段内容按 |mapId|name|x|y| 等格式解析出寻路目标。</summary>
    private SegData GenStyle(SegData seg, string content)
    {
        // 取头部连续小写字母即 token
        int ti = 0;
        while (ti < content.Length && content[ti] >= 'a' && content[ti] <= 'z') ti++;
        string elem = content.Substring(0, ti);
        string arg;
        if (ti < content.Length && content[ti] == '|')
            arg = content.Substring(ti + 1);
        else
            arg = content.Substring(ti);

        if (elem == "n")
        {
            // 续行内容暂存，在下一个文本样式处拼入
            if (seg.ChangeContent != null)
                seg.ChangeContent = seg.ChangeContent + "\n" + arg;
            else
                seg.ChangeContent = arg;
        }
        else if (elem == "xx" || elem == "mr" || elem == "mt")
        {
            // mr→map_route / mt→map_walk；xx 为普通寻路链接。
            seg.Underline = true;
            seg.Selectable = true;
            if (elem == "mr") seg.ActionName = "map_route";
            if (elem == "mt") seg.ActionName = "map_walk";
            _hasLink = true;
        }
        else if (elem == "qh")
        {
            // 召回链接
            seg.Underline = true;
            seg.Selectable = true;
            seg.ActionName = "retrieve";
            _hasLink = true;
        }
        else if (seg.Type == 0 && elem != "jz" && elem != "jy")
        {
            // #jz、#jy 是对齐码，绝不能拼进内容
            if (seg.ChangeContent != null)
            {
                seg.Content = " " + seg.ChangeContent + "\n" + content;
                seg.ChangeContent = null;
            }
            else
            {
                seg.Content = seg.Content + "/" + content;
            }
            seg.Width = MeasureWidth(seg.Content);
            seg.Height = _charH;
        }

        // Runs after every style part once a segment is underlined, so content appended after a
        // link style is re-parsed as well. Slashes are dropped before splitting on '|'.
        if (seg.Underline)
        {
            seg.Content = seg.Content.Replace("/", "");
            string[] parts = seg.Content.Split('|');
            // 优先坐标格式 `|mapId|name|x|y|`（parts[0]==""），其次老 `mapId|name|x|y` 格式（parts[0] 非空），
            // 最后纯 npc name。
            if (parts.Length >= 4 && parts[0] == "")
            {
                seg.MapId = "";
                seg.Npc = parts[1];
                seg.CoordX = parts[2];
                seg.CoordY = parts[3];
                seg.Content = seg.Npc;
                seg.Width = MeasureWidth(seg.Content);
                seg.Height = _charH;
            }
            else if (parts.Length >= 3 && parts[0] != "")
            {
                seg.MapId = parts[0];
                seg.Npc = parts.Length > 1 ? parts[1] : "";
                seg.CoordX = parts.Length > 2 ? parts[2] : "";
                seg.CoordY = parts.Length > 3 ? parts[3] : "";
                seg.Content = "/" + seg.Npc;
                seg.Width = MeasureWidth(seg.Content);
                seg.Height = _charH;
            }
            else
            {
                // A single value is used as an NPC name looked up in the current scene when
                // clicked.
                seg.Npc = parts.Length > 0 ? parts[0] : "";
                seg.Content = "/" + seg.Npc;
                seg.Width = MeasureWidth(seg.Content);
                seg.Height = _charH;
            }
        }

        return seg;
    }

    /// <summary>
    /// Copies style and link fields so both halves of a wrapped link go to the same target; emoji,
    /// hover and callback fields are not copied, and the caller fills in content and width.
    /// </summary>
    private SegData CopySeg(SegData src)
    {
        return new SegData
        {
            X = 0,
            Type = src.Type,
            Color = src.Color,
            Grad = src.Grad,
            Underline = src.Underline,
            Selectable = src.Selectable,
            MapId = src.MapId,
            Npc = src.Npc,
            CoordX = src.CoordX,
            CoordY = src.CoordY,
            ActionName = src.ActionName,
            HotspotKind = src.HotspotKind,
            HotspotTarget = src.HotspotTarget,
            Width = 0,
            Height = src.Height,
            Content = ""
        };
    }

    private LineData AddLine(LineData line)
    {
        // Wrapping sets line width to _maxWidth, so aligned lines recompute it from the farthest
        // segment end before positioning.
        if (line.Center || _hCenter || line.Right || _hRight)
        {
            line.Width = 0;
            foreach (var seg in line.Segs)
                line.Width = Mathf.Max(line.Width, seg.X + seg.Width);
        }
        // Example: wrap width 400 and line width 100 give X 150 when centred and 300 when
        // right-aligned; right alignment wins when both flags are set.
        if (line.Center || _hCenter) line.X = (_maxWidth - line.Width) / 2f;
        if (line.Right || _hRight) line.X = _maxWidth - line.Width;
        _displayList.Add(line);
        // 每行高度计入行间距
        _displayHeight += line.Height + _lineGap;
        if (line.Width > _displayWidth) _displayWidth = line.Width;
        // Returns a fresh empty line; callers must continue with the returned object, not the one
        // they passed in.
        return new LineData { X = 0, Width = 0, Height = _charH, Content = "" };
    }

    private LineData AddSegToLine(LineData line, SegData seg)
    {
        // Text segments may be split at a character boundary to fit; emoji segments are never
        // split and move whole to the next line.
        if (seg.Type == 0)
        {
            // The extra spacing applies only between two adjacent non-empty text segments,
            // matching the spacing the spaced font puts between glyphs.
            bool useSpacing = _characterSpacing != 0 && seg.Content.Length > 0 && line.Segs.Count > 0
                && line.Segs[line.Segs.Count - 1].Type == 0 && line.Segs[line.Segs.Count - 1].Content.Length > 0;
            float spacing = useSpacing ? _characterSpacing : 0;
            if (!_singleLine && line.Width + spacing + seg.Width > _maxWidth)
            {
                float remainW = _maxWidth - line.Width - spacing;
                int takeLen = 0;
                // Takes the longest prefix that fits the remaining width. Example: wrap width 100,
                // line width 80, 7 px characters, content "abcd": "ab" (14 px) fits in 20 px,
                // "abc" (21 px) does not, so "ab" stays and "cd" moves on.
                while (takeLen < seg.Content.Length && MeasureWidth(seg.Content.Substring(0, takeLen + 1)) <= remainW)
                    takeLen++;
                // With spacing, a segment of which nothing fits moves whole to a new line instead
                // of leaving an empty piece behind.
                if (_characterSpacing != 0 && takeLen == 0 && line.Segs.Count > 0)
                {
                    line = AddLine(line);
                    seg.X = 0;
                    return AddSegToLine(line, seg);
                }
                // On an empty line at least one character is kept, so a character wider than the
                // wrap width still advances the recursion.
                if (takeLen == 0 && line.Width <= 0.01f) takeLen = 1;

                var left = seg.Content.Substring(0, takeLen);
                var right = seg.Content.Substring(takeLen);

                seg.Content = left;
                seg.Width = MeasureWidth(left);
                if (_characterSpacing != 0) seg.X = line.Width + spacing;
                line.Segs.Add(seg);
                // Without spacing the broken line is marked as full width; AddLine recomputes the
                // real width only for aligned lines.
                line.Width = _characterSpacing == 0 ? _maxWidth : seg.X + seg.Width;

                line = AddLine(line);

                var seg2 = CopySeg(seg);
                // The rest gets the newline marker in front and is added recursively, so it can
                // wrap again on later lines.
                seg2.Content = _newlineSym + right;
                seg2.Width = MeasureWidth(seg2.Content);
                line = AddSegToLine(line, seg2);
            }
            else
            {
                if (_characterSpacing != 0) seg.X = line.Width + spacing;
                line.Width += spacing + seg.Width;
                line.Segs.Add(seg);
            }
        }
        else
        {
            if (!_singleLine && line.Width + seg.Width > _maxWidth)
            {
                line.Width = _maxWidth;
                line = AddLine(line);
                // With a newline marker set, it is drawn in the default colour before the emoji
                // that moved down.
                if (_newlineSym != "")
                {
                    line = AddSegToLine(line, GenSegData(
                        new ElemValue { Tag = ElemTag.Color, Color = _defaultColor },
                        _newlineSym));
                }
                seg.X = line.Width;
                line = AddSegToLine(line, seg);
            }
            else
            {
                line.Width += seg.Width;
                line.Segs.Add(seg);
                // Only emoji segments can raise a line's height; text segments all use _charH, the
                // starting height.
                if (seg.Height > line.Height) line.Height = seg.Height;
            }
        }
        return line;
    }

    // ====================================================================
    // 显示模式计算
    // ====================================================================

    private void CalcDisplayMode()
    {
        // Overflowing content is drawn bottom-up. baseLine is one past the newest visible line
        // after scrolling; lines are summed upward until the budget is exceeded. Example: five
        // lines of 15 with gap 3, budget 50, no scroll: sums 18, 36, 54, so _targetIdx is 3 and
        // _startY is 36.
        if (_displayHeight > _maxHeight)
        {
            float tmpHeight = 0;
            int baseLine = _lineCount - _scrollV;
            _targetIdx = 0;

            for (int tmp = baseLine - 1; tmp >= 0; tmp--)
            {
                if (tmp >= 0 && tmp < _displayList.Count)
                {
                    tmpHeight += _displayList[tmp].Height + _lineGap;
                    if (tmpHeight > _maxHeight)
                    {
                        // _startY is the height of the lines that fit, used as the bottom baseline
                        // from which _Draw subtracts each line's height and gap.
                        _startY = tmpHeight - _displayList[tmp].Height - _lineGap;
                        _targetIdx = tmp + 1;
                        break;
                    }
                }
            }

            _startIdx = baseLine - 1;
            _step = -1;
        }
        else
        {
            // Content that fits is drawn top-down from index 0 through the last line, starting at
            // y 0.
            _startIdx = 0;
            _targetIdx = _lineCount - 1;
            _step = 1;
            _startY = 0;
        }
        _displayMode = (_step == 1);
    }

    /// <summary>滚动可见行；返回是否已回到底部。</summary>
    public bool Scroll(int v)
    {
        // Positive values move the view toward older lines; the result is true once scrolled back
        // to the newest line.
        _scrollV += v;
        if (_scrollV < 0) _scrollV = 0;
        else if (_scrollV > _lineCount) _scrollV = _lineCount;
        CalcDisplayMode();
        QueueRedraw();
        return _scrollV == 0;
    }

    /// <summary>返回首个可见内联链接的 Godot 全局矩形，供业务层在富文本最终排版后锚定按钮。
    /// 只覆盖带下划线的链接段；同一目标的相邻段合并为一个矩形。</summary>
    public bool TryGetFirstLinkGlobalRect(out Rect2 globalRect)
    {
        // Works on local layout positions, so it needs the node in the tree and at least one line.
        globalRect = default;
        if (!IsInsideTree() || _lineCount <= 0 || _displayList.Count == 0)
            return false;

        // 必须镜像 _Draw 的起始行与垂直基线。
        float baseY = _startY + SourceVerticalOffset;
        if (_vCenter && _step == 1)
        {
            float totalH = 0;
            for (int k = _startIdx; k <= _targetIdx && k < _displayList.Count; k++)
                totalH += _displayList[k].Height + (k > _startIdx ? _lineGap : 0);
            float topPad = Size.Y - totalH;
            if (topPad > 0) baseY += topPad / 2f;
        }

        var linesWithTop = new List<(LineData line, float y)>();
        if (_step == 1)
        {
            for (int i = _startIdx; i <= _targetIdx && i < _displayList.Count; i++)
            {
                if (i < 0 || i >= _displayList.Count) break;
                var line = _displayList[i];
                // 第一行没有额外 gap，其后按 y=top+prev.Height+gap 推进。
                if (i != _startIdx) baseY += _lineGap + _displayList[i - 1].Height;
                linesWithTop.Add((line, baseY));
            }
        }
        else
        {
            // Bottom-up lines are collected newest first and then reversed, so the search below
            // runs from the top line down.
            for (int i = _startIdx; i >= _targetIdx; i--)
            {
                if (i < 0 || i >= _displayList.Count) continue;
                var line = _displayList[i];
                baseY -= _lineGap + line.Height;
                linesWithTop.Add((line, baseY));
            }
            linesWithTop.Reverse();
        }

        bool found = false;
        bool foundLink = false;
        Rect2 merged = default;
        SegData firstLink = null;
        foreach (var (line, lineTop) in linesWithTop)
        {
            foreach (var seg in line.Segs)
            {
                // After the first link is found, the first non-link segment ends the search; tiny
                // segments, such as empty wrap pieces, are skipped.
                if (!seg.Underline || seg.Width <= 0.5f || seg.Height <= 0.5f) { if (found) { foundLink = true; break; } continue; }
                if (found && !IsSameLinkTarget(firstLink, seg)) { foundLink = true; break; }

                float x = line.X + seg.X;
                float y = Mathf.Floor(lineTop + (line.Height - seg.Height) / 2f);
                // The 2 px extra width and 1 px extra height follow the 2 px and 1 px text offsets
                // used in DrawDisplayLine.
                var rect = new Rect2(x, y, seg.Width + 2f, seg.Height + 1f);
                if (!found)
                {
                    found = true;
                    firstLink = seg;
                    merged = rect;
                }
                else
                {
                    // 同一目标的换行链接合并为一个矩形；不同目标保持独立。
                    merged = merged.Merge(rect);
                }
            }
            if (foundLink) break;
        }

        if (!found || merged.Size.X <= 1f || merged.Size.Y <= 1f)
            return false;

        // The local rectangle is shifted by the control's global position to get screen-space
        // coordinates.
        var origin = GetGlobalRect().Position;
        globalRect = new Rect2(origin + merged.Position, merged.Size);
        return globalRect.Size.X > 1f && globalRect.Size.Y > 1f;
    }

    /// <summary>
    /// Null and empty fields compare equal, so a wrapped link's copy made by CopySeg matches its
    /// first piece.
    /// </summary>
    private static bool IsSameLinkTarget(SegData a, SegData b)
    {
        return a != null && b != null
            && string.Equals(a.MapId ?? string.Empty, b.MapId ?? string.Empty, StringComparison.Ordinal)
            && string.Equals(a.HotspotKind ?? string.Empty, b.HotspotKind ?? string.Empty, StringComparison.Ordinal)
            && string.Equals(a.HotspotTarget ?? string.Empty, b.HotspotTarget ?? string.Empty, StringComparison.Ordinal)
            && string.Equals(a.Npc ?? string.Empty, b.Npc ?? string.Empty, StringComparison.Ordinal)
            && string.Equals(a.CoordX ?? string.Empty, b.CoordX ?? string.Empty, StringComparison.Ordinal)
            && string.Equals(a.CoordY ?? string.Empty, b.CoordY ?? string.Empty, StringComparison.Ordinal)
            && string.Equals(a.ActionName ?? string.Empty, b.ActionName ?? string.Empty, StringComparison.Ordinal);
    }

    // ====================================================================
    // 渲染（_Draw）
    // ====================================================================

    public override void _Draw()
    {
        // The gradient pool index and reveal budget restart every frame; a negative limit means no
        // limit.
        _gradUsed = 0;
        _revealLeft = _revealLimit < 0 ? int.MaxValue : _revealLimit;
        if (_lineCount <= 0)
        {
            ClearUnusedGrad();
            return;
        }
        var mouseLocal = GetLocalMousePosition();
        // Hover is tested only while the mouse is inside the control; outside, null is passed and
        // no segment reports a hit.
        var mouseInside = new Rect2(Vector2.Zero, Size).HasPoint(mouseLocal);
        bool hyperlinkHit = false;
        float baseY = _startY + SourceVerticalOffset;

        // 垂直居中：自上而下显示且有剩余高度时上下均分。
        if (_vCenter && _step == 1)
        {
            float totalH = 0;
            for (int k = _startIdx; k <= _targetIdx && k < _displayList.Count; k++)
                totalH += _displayList[k].Height + (k > _startIdx ? _lineGap : 0);
            float topPad = Size.Y - totalH;
            if (topPad > 0) baseY += topPad / 2f;
        }

        if (_step == 1)
        {
            for (int i = _startIdx; i <= _targetIdx; i++)
            {
                if (i < 0 || i >= _displayList.Count) break;
                var line = _displayList[i];
                // Each later line's top is the previous top plus the previous line's height and
                // the gap.
                if (i != _startIdx) baseY += _lineGap + _displayList[i - 1].Height;
                bool lineHit = DrawDisplayLine(line, baseY, mouseInside ? mouseLocal : null);
                if (lineHit) hyperlinkHit = true;
            }
        }
        else
        {
            for (int i = _startIdx; i >= _targetIdx; i--)
            {
                if (i < 0 || i >= _displayList.Count) continue;
                var line = _displayList[i];
                // Bottom-up drawing subtracts height and gap before drawing, so baseY becomes this
                // line's top.
                baseY -= _lineGap + line.Height;
                bool lineHit = DrawDisplayLine(line, baseY, mouseInside ? mouseLocal : null);
                if (lineHit) hyperlinkHit = true;
            }
        }

        _hyperlinkHit = hyperlinkHit;
        // Pool items not used this frame are cleared, removing rainbow segments that are no longer
        // visible.
        ClearUnusedGrad();
    }

    // 彩虹 shader：按段内横向位置映射色相，flow>0 时随时间流动；字形 alpha 作遮罩。
    private const string RAINBOW_SHADER_CODE = @"
shader_type canvas_item;
uniform float span_w = 1.0;
uniform float flow = 0.0;
varying float lx;
void vertex() { lx = VERTEX.x; }
vec3 hsv2rgb(vec3 c) {
    vec4 K = vec4(1.0, 2.0/3.0, 1.0/3.0, 3.0);
    vec3 p = abs(fract(c.xxx + K.xyz) * 6.0 - K.www);
    return c.z * mix(K.xxx, clamp(p - K.xxx, 0.0, 1.0), c.y);
}
void fragment() {
    float h = fract(lx / max(span_w, 1.0) + flow * TIME * 0.25);
    vec3 rgb = hsv2rgb(vec3(h, 1.0, 1.0));
    float a = texture(TEXTURE, UV).a;          // 字形覆盖 alpha 当 mask
    COLOR = vec4(rgb, a * COLOR.a);
}";

    /// <summary>
    /// Shared by all instances and compiled on first use.
    /// </summary>
    private static Shader _rainbowShader;
    private static Shader RainbowShader()
    {
        return _rainbowShader ??= new Shader { Code = RAINBOW_SHADER_CODE };
    }

    /// <summary>#Colorful#/#Rainbow# 彩虹段：每段使用池中一个带彩虹 shader 的子 CanvasItem 绘制。</summary>
    private int _gradUsed;
    private void DrawGradientSeg(SegData v, Vector2 textPos)
    {
        // Each rainbow segment drawn in a frame takes the next pool slot; a new child canvas item
        // and material are created only when the pool is exhausted.
        int idx = _gradUsed++;
        Rid item;
        if (idx >= _gradItems.Count)
        {
            item = RenderingServer.CanvasItemCreate();
            // Parenting to this control's canvas item makes the child follow the control's
            // transform and visibility.
            RenderingServer.CanvasItemSetParent(item, GetCanvasItem());
            var smat = new ShaderMaterial { Shader = RainbowShader() };
            RenderingServer.CanvasItemSetMaterial(item, smat.GetRid());
            _gradItems.Add(item);
            _gradMats.Add(smat);
        }
        item = _gradItems[idx];
        var mat = _gradMats[idx];
        RenderingServer.CanvasItemClear(item);
        mat.SetShaderParameter("span_w", Mathf.Max(v.Width, 1f));
        mat.SetShaderParameter("flow", v.Grad == 2 ? 1f : 0f);
        // Translating the item to the text position makes the shader's local x start at 0 for each
        // segment, so the hue span matches the segment width.
        RenderingServer.CanvasItemSetTransform(item, new Transform2D(0, textPos));
        // Drawn with no shadow or outline.
        _font.DrawString(item, Vector2.Zero, v.Content, HorizontalAlignment.Left, -1, _fontSize, ClassicColorRules.WHITE);
    }

    private void ClearUnusedGrad()
    {
        for (int i = _gradUsed; i < _gradItems.Count; i++)
            RenderingServer.CanvasItemClear(_gradItems[i]);
    }

    /// <summary>
    /// Rendering server items are not freed by the scene tree and are released here; the pools
    /// refill when the control draws again.
    /// </summary>
    public override void _ExitTree()
    {
        foreach (var item in _gradItems) RenderingServer.FreeRid(item);
        _gradItems.Clear(); _gradMats.Clear();
    }


    /// <summary>
    /// Draws one line at top baseY and reports whether the mouse is over an underlined segment of
    /// it.
    /// </summary>
    private bool DrawDisplayLine(LineData line, float baseY, Vector2? mouseLocal)
    {
        bool hitSeg = false;
        foreach (var seg in line.Segs)
        {
            float sx = line.X + seg.X;
            // Centres each segment vertically within its line and floors to whole pixels, so
            // emojis and text on one line share a middle.
            float sy = Mathf.Floor(baseY + (line.Height - seg.Height) / 2f);
            Color color = _colorOverride ?? seg.Color;

            // 逐字显示：文本一字一单位、表情一格；名额用完后不再绘制
            if (_revealLeft <= 0) break;
            int seglen = seg.Type == 0 ? seg.Content.Length : 1;
            bool part = seglen > _revealLeft;
            string show = (part && seg.Type == 0) ? seg.Content.Substring(0, _revealLeft) : seg.Content;
            _revealLeft -= part ? _revealLeft : seglen;

            if (seg.Type == 0)
            {
                if (_font != null)
                {
                    // The font size stands in for the ascent when placing the baseline; the 2 px
                    // and 1 px offsets are also used in TryGetFirstLinkGlobalRect.
                    var pos = new Vector2(sx + 2, sy + 1 + _fontSize);
                    // A partly revealed segment draws only its visible prefix with optional shadow
                    // and no outline, gradient or underline.
                    if (part)
                    {
                        if (_shadowOffset != Vector2I.Zero && _shadowColor.A > 0)
                            _font.DrawString(GetCanvasItem(), pos + _shadowOffset, show, HorizontalAlignment.Left, -1, _fontSize, _shadowColor);
                        _font.DrawString(GetCanvasItem(), pos, show, HorizontalAlignment.Left, -1, _fontSize, color);
                    }
                    else if (seg.Grad > 0 && _colorOverride == null)
                    {
                        // 彩虹段用 shader 绘制
                        DrawGradientSeg(seg, pos);
                    }
                    else
                    {
                        // Shadow, outline, then fill, so the fill is painted on top.
                        if (_shadowOffset != Vector2I.Zero && _shadowColor.A > 0)
                            _font.DrawString(GetCanvasItem(), pos + _shadowOffset, seg.Content, HorizontalAlignment.Left, -1, _fontSize, _shadowColor);
                        if (_outlineSize > 0)
                            _font.DrawStringOutline(GetCanvasItem(), pos, seg.Content, HorizontalAlignment.Left, -1, _fontSize, _outlineSize, _outlineColor);
                        _font.DrawString(GetCanvasItem(), pos, seg.Content, HorizontalAlignment.Left, -1, _fontSize, color);
                    }
                }

                if (seg.Underline && !part)
                {
                    DrawLine(new Vector2(sx, sy + seg.Height), new Vector2(sx + seg.Width, sy + seg.Height), color);

                    if (mouseLocal.HasValue)
                    {
                        // 命中区向上扩展 20px
                        var rect = new Rect2(sx, sy + seg.Height - 20, seg.Width, seg.Height + 20);
                        if (rect.HasPoint(mouseLocal.Value)) hitSeg = true;
                    }
                }
            }
            else if (seg.Type == 1)
            {
                var entry = EmojiAnimCache.Get(seg.EmojiId);
                if (entry != null && entry.IsValid && entry.FrameNum > 0)
                {
                    // The modulo keeps the stored frame in range if the cache's frame count
                    // differs from the one used while animating.
                    int frameIdx = seg.EmojiFrame % entry.FrameNum;
                    var tex = entry.Textures[frameIdx];
                    if (tex != null)
                    {
                        var pos = new Vector2(sx, sy) + entry.Offsets[frameIdx];
                        DrawTexture(tex, pos);
                    }
                }
                else if (_font != null)
                {
                    // 表情缓存无效时绘制替代文字
                    _font.DrawString(GetCanvasItem(), new Vector2(sx + 4, sy + _fontSize), seg.Content, HorizontalAlignment.Left, -1, _fontSize, _defaultColor);
                }
            }
        }
        return hitSeg;
    }

    // ====================================================================
    // 点击链接处理（_GuiInput）
    // ====================================================================

    public override void _GuiInput(InputEvent @event)
    {
        // A left press tests for a link click; mouse motion only redraws, so hover state is
        // recomputed in _Draw.
        if (@event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            Vector2 mouseLocal = mb.Position;
            GameLog.D($"[RTD·诊断] _GuiInput 左键 local=({mouseLocal.X:F0},{mouseLocal.Y:F0}) size=({Size.X:F0},{Size.Y:F0}) hasLink={_hasLink} step={_step} idx={_startIdx}->{_targetIdx}");
            TryClickLink(mouseLocal);
        }
        else if (@event is InputEventMouseMotion)
        {
            QueueRedraw();
        }
    }

    private void TryClickLink(Vector2 mouseLocal)
    {
        // Click hit-testing adds the same _vCenter padding that _Draw adds.
        float baseY = _startY + SourceVerticalOffset;
        if (_vCenter && _step == 1)
        {
            float totalH = 0;
            for (int k = _startIdx; k <= _targetIdx && k < _displayList.Count; k++)
                totalH += _displayList[k].Height + (k > _startIdx ? _lineGap : 0);
            float topPad = Size.Y - totalH;
            if (topPad > 0) baseY += topPad / 2f;
        }
        if (_step == 1)
        {
            for (int i = _startIdx; i <= _targetIdx; i++)
            {
                if (i < 0 || i >= _displayList.Count) break;
                var line = _displayList[i];
                if (i != _startIdx) baseY += _lineGap + _displayList[i - 1].Height;
                if (CheckLineClick(line, baseY, mouseLocal)) return;
            }
        }
        else
        {
            for (int i = _startIdx; i >= _targetIdx; i--)
            {
                if (i < 0 || i >= _displayList.Count) continue;
                var line = _displayList[i];
                baseY -= _lineGap + line.Height;
                if (CheckLineClick(line, baseY, mouseLocal)) return;
            }
        }
    }

    private bool CheckLineClick(LineData line, float baseY, Vector2 mouseLocal)
    {
        foreach (var seg in line.Segs)
        {
            // Only underlined segments are clickable; the rectangle matches the hover rectangle in
            // DrawDisplayLine.
            if (!seg.Underline) continue;
            float sx = line.X + seg.X;
            float sy = Mathf.Floor(baseY + (line.Height - seg.Height) / 2f);
            // 命中区与 DrawDisplayLine 悬停判定同形（向上扩展 20px）
            var rect = new Rect2(sx, sy + seg.Height - 20, seg.Width, seg.Height + 20);
            bool hit = rect.HasPoint(mouseLocal);
            GameLog.D($"[RTD·诊断] 链接seg content='{seg.Content}' action='{seg.ActionName}' arg='{seg.CoordX}' rect=({rect.Position.X:F0},{rect.Position.Y:F0},{rect.Size.X:F0},{rect.Size.Y:F0}) mouse=({mouseLocal.X:F0},{mouseLocal.Y:F0}) hit={hit}");
            if (hit)
            {
                // map_route/map_walk 预览路线；其他动作链接把动作名 + 参数交给业务层。
                if (seg.ActionName == "map_route") { if (int.TryParse(seg.MapId, out int routeMap)) DORSAREN.Net.NavPathClient.PreviewMapRoute(routeMap, false); }
                else if (seg.ActionName == "map_walk") { if (int.TryParse(seg.MapId, out int walkMap)) DORSAREN.Net.NavPathClient.PreviewMapRoute(walkMap, true); }
                else if (!string.IsNullOrEmpty(seg.ActionName))
                    EmitSignal(SignalName.ActionLinkClicked, seg.ActionName, seg.CoordX ?? "");
                else FireNavigation(seg);
                // True on any hit, even if nothing was dispatched, so a single click never fires
                // two links.
                return true;
            }
        }
        return false;
    }

    private void FireNavigation(SegData seg)
    {
        // Hotspot links built by AppendHotspotSegment carry a kind and use their own resolver.
        if (!string.IsNullOrEmpty(seg.HotspotKind))
        {
            FireHotspotNavigation(seg);
            return;
        }
        // The callback's scene wins over the injected id; 0 means no scene context.
        int currentMap = _currentSceneForLink?.Invoke() ?? _currentSceneId ?? 0;

        // 纯坐标格式 `|mapId|name|x|y|`（MapId 为空）：直接使用 CoordX/CoordY
        if (string.IsNullOrEmpty(seg.MapId))
        {
            // Coordinates must both parse and not both be zero; a missing CoordY counts as 0.
            if (!string.IsNullOrEmpty(seg.CoordX) && int.TryParse(seg.CoordX, out int px) &&
                int.TryParse(seg.CoordY ?? "0", out int py) && (px != 0 || py != 0))
            {
                GameLog.D($"[RichTextDisplay] 坐标链接寻路 ({px},{py})");
                // The current navigation plan is cancelled only when a scene is known.
                if (currentMap != 0) NavPlanExecutor.Cancel();
                EmitSignal(SignalName.NavLinkClicked, currentMap, seg.Npc ?? "", px, py);
                EmitNavigate(px, py);
                // 有场景上下文时到达后自动对话
                if (currentMap > 0)
                    NpcInteractionManager.Instance?.ArmSameMapAutoTalk(currentMap, px, py, seg.Npc);
                return;
            }
            // 无坐标时按 NPC 名在当前场景查坐标
            int sceneForNpc = currentMap;
            if (sceneForNpc == 0)
            {
                GameLog.D($"[RichTextDisplay] 寻路链接(无地图) NPC={seg.Npc} · 缺当前场景上下文 · 跳过");
                return;
            }
            if (NpcCoordLookup.TryGet(sceneForNpc, seg.Npc, out float gx, out float gy))
            {
                // Table coordinates are truncated here, whereas the hotspot NPC path rounds them.
                var tx = (int)gx; var ty = (int)gy;
                GameLog.D($"[RichTextDisplay] 寻路 NPC={seg.Npc} 当前场景={sceneForNpc} 查表→ ({gx},{gy})");
                NavPlanExecutor.Cancel();
                EmitSignal(SignalName.NavLinkClicked, sceneForNpc, seg.Npc, tx, ty);
                EmitNavigate(tx, ty);
                NpcInteractionManager.Instance?.ArmSameMapAutoTalk(sceneForNpc, tx, ty, seg.Npc);
            }
            else
                GameLog.D($"[RichTextDisplay] 寻路链接 NPC={seg.Npc} 在场景 {sceneForNpc} 未查到坐标");
            return;
        }

        // 地图 Id 必须可解析
        if (!int.TryParse(seg.MapId, out int sceneId))
        {
            GameLog.D($"[RichTextDisplay] 寻路链接 地图id={seg.MapId} 解析失败");
            return;
        }

        // Unparsable coordinates become 0 and the route still goes to the parsed map.
        int.TryParse(seg.CoordX, out int x);
        int.TryParse(seg.CoordY, out int y);
        RouteToCoord(currentMap, sceneId, x, y, seg.Npc ?? "");
    }

    private static void EmitNavigate(int x, int y)
    {
        GameLog.D($"[RichTextDisplay] → UIEventBus.NavigateToCoordRequested ({x},{y})");
        // Does nothing when the event bus instance is missing.
        UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.NavigateToCoordRequested, x, y);
    }

    /// <summary>渲染态热点链接：按 pos/coord/spawn/npc 分类寻路。</summary>
    private void FireHotspotNavigation(SegData seg)
    {
        int currentMap = _currentSceneForLink?.Invoke() ?? _currentSceneId ?? 0;
        string kind = seg.HotspotKind ?? string.Empty;
        string target = (seg.HotspotTarget ?? string.Empty).Trim();
        // The label is the hotspot's visible text, which AppendHotspotSegment copied into Npc.
        string label = string.IsNullOrEmpty(seg.Npc) ? (seg.Content ?? string.Empty) : seg.Npc;
        if (kind == "pos" || kind == "coord")
        {
            // An unparsable target does nothing at all, not even the signal. Three parts route to
            // that map; two parts are treated as coordinates in the current scene.
            if (TryParseCoordsTarget(target, out int parsedMap, out int px, out int py, out int coordCount))
            {
                if (coordCount >= 3)
                    RouteToCoord(currentMap, parsedMap, px, py, label);
                else
                {
                    // A negative current scene is reported as 0; the scene coordinate request is
                    // sent only for a positive scene.
                    int fallbackMap = currentMap > 0 ? currentMap : 0;
                    if (currentMap != 0) NavPlanExecutor.Cancel();
                    EmitSignal(SignalName.NavLinkClicked, fallbackMap, label, px, py);
                    if (fallbackMap > 0) UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.NavigateToSceneCoordRequested, fallbackMap, px, py);
                    if (currentMap != 0)
                    {
                        EmitNavigate(px, py);
                        NpcInteractionManager.Instance?.ArmSameMapAutoTalk(currentMap, px, py, label);
                    }
                }
            }
        }
        else if (kind == "spawn")
        {
            // 带场景的坐标按坐标寻路，否则按目标名寻路
            if (TryParseCoordsTarget(target, out int parsedMap, out int px, out int py, out int coordCount) && coordCount >= 3)
                RouteToCoord(currentMap, parsedMap, px, py, label);
            else
            {
                EmitSignal(SignalName.NavLinkClicked, currentMap, label, 0, 0);
                if (currentMap != 0 && !string.IsNullOrEmpty(target)) DORSAREN.Net.NavPathClient.GoTo(0, 0, 0, label, false, null, target);
            }
        }
        else if (kind == "npc")
        {
            var npcs = GameData.Instance?.Npcs;
            // A "scene_npc" key is looked up by scene and id in the game data NPC list; if it is
            // not found, the signal and a route request carry only the scene, label and key.
            if (TryParseSceneNpcKey(target, out int sceneId, out int npcId))
            {
                NpcData scopedNpc = npcs?.FirstOrDefault(n => n.SceneId == sceneId && n.Id == npcId);
                if (scopedNpc != null)
                    RouteToNpc(currentMap, scopedNpc.SceneId, scopedNpc.X, scopedNpc.Y, string.IsNullOrEmpty(scopedNpc.Name) ? label : scopedNpc.Name, target);
                else
                {
                    EmitSignal(SignalName.NavLinkClicked, sceneId, label, 0, 0);
                    if (currentMap != 0) DORSAREN.Net.NavPathClient.GoTo(sceneId, 0, 0, label, false, target);
                }
            }
            else
            {
                // A plain name is matched against the target or label in the current scene first,
                // then in any scene.
                NpcData npc = npcs?.FirstOrDefault(n => n.SceneId == currentMap && (n.Name == target || (!string.IsNullOrEmpty(label) && n.Name == label))) ??
                    npcs?.FirstOrDefault(n => n.Name == target || (!string.IsNullOrEmpty(label) && n.Name == label));
                if (npc != null)
                {
                    RouteToNpc(currentMap, npc.SceneId, npc.X, npc.Y, npc.Name, target);
                    return;
                }
                // The coordinate table is tried next, by label, or by target when the label is
                // empty; if that also fails the signal carries scene 0 with no coordinates.
                if (currentMap != 0 && NpcCoordLookup.TryGet(currentMap, !string.IsNullOrEmpty(label) ? label : target, out float gx, out float gy))
                {
                    int tx = Mathf.RoundToInt(gx), ty = Mathf.RoundToInt(gy);
                    NavPlanExecutor.Cancel();
                    EmitSignal(SignalName.NavLinkClicked, currentMap, label, tx, ty);
                    EmitNavigate(tx, ty);
                    NpcInteractionManager.Instance?.ArmSameMapAutoTalk(currentMap, tx, ty, label, target);
                }
                else
                {
                    EmitSignal(SignalName.NavLinkClicked, 0, label, 0, 0);
                    if (currentMap != 0) DORSAREN.Net.NavPathClient.GoTo(0, 0, 0, label, false, target);
                }
            }
        }
    }

    private void RouteToCoord(int currentMap, int targetMap, int tx, int ty, string label)
    {
        // A target map of 0 or below falls back to the current scene; the signal is emitted in all
        // cases.
        int sceneId = targetMap > 0 ? targetMap : currentMap;
        EmitSignal(SignalName.NavLinkClicked, sceneId, label, tx, ty);
        if (sceneId > 0)
        {
            GameLog.D($"[RichTextDisplay] → UIEventBus.NavigateToSceneCoordRequested ({sceneId}: {tx},{ty})");
            UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.NavigateToSceneCoordRequested, sceneId, tx, ty);
        }
        // Without a current scene only the destination is published, with no movement.
        if (currentMap == 0) { GameLog.D($"[RichTextDisplay] (预览/离线) 热点寻路 地图={sceneId} 坐标=({tx},{ty})"); return; }
        if (currentMap == sceneId)
        {
            GameLog.D($"[RichTextDisplay] 同地图热点寻路 ({tx},{ty})");
            NavPlanExecutor.Cancel();
            EmitNavigate(tx, ty);
            NpcInteractionManager.Instance?.ArmSameMapAutoTalk(sceneId, tx, ty, label);
        }
        else
        {
            GameLog.D($"[RichTextDisplay] 跨地图热点自动寻路 {currentMap} → {sceneId}({tx},{ty})");
            // The cross-map intent id from the auto-talk manager is passed to GoTo, or 0 when the
            // manager is missing.
            ulong intent = NpcInteractionManager.Instance?.ArmCrossMapAutoTalk(sceneId, tx, ty, label) ?? 0ul;
            DORSAREN.Net.NavPathClient.GoTo(sceneId, tx, ty, "", false, null, null, intent);
        }
    }

    private void RouteToNpc(int currentMap, int targetMap, float gx, float gy, string npcName, string npcKey)
    {
        // Coordinates are rounded for signals and same-map movement; the cross-map GoTo gets the
        // original float values.
        int tx = Mathf.RoundToInt(gx), ty = Mathf.RoundToInt(gy);
        if (currentMap == 0)
        {
            // 场景未绑定：只发布目的地信号，不发起寻路。
            EmitSignal(SignalName.NavLinkClicked, targetMap, npcName, tx, ty);
            return;
        }
        if (currentMap == targetMap)
        {
            // 同地图：直接寻路到 NPC 坐标
            GameLog.D($"[RichTextDisplay] 同地图 NPC 热点寻路 {npcName}({tx},{ty})");
            NavPlanExecutor.Cancel();
            EmitSignal(SignalName.NavLinkClicked, currentMap, npcName, tx, ty);
            EmitNavigate(tx, ty);
            NpcInteractionManager.Instance?.ArmSameMapAutoTalk(currentMap, tx, ty, npcName, npcKey);
        }
        else
        {
            // 跨地图：发信号给路由层并启动跨图寻路
            GameLog.D($"[RichTextDisplay] 跨地图 NPC 热点自动寻路 {currentMap} → {targetMap} {npcName}[{npcKey}]({tx},{ty})");
            EmitSignal(SignalName.NavLinkClicked, targetMap, npcName, tx, ty);
            ulong intent = NpcInteractionManager.Instance?.ArmCrossMapAutoTalk(targetMap, tx, ty, npcName, npcKey) ?? 0ul;
            DORSAREN.Net.NavPathClient.GoTo(targetMap, gx, gy, npcName, false, npcKey, null, intent);
        }
    }

    private static bool TryParseSceneNpcKey(string target, out int sceneId, out int npcId)
    {
        sceneId = 0; npcId = 0;
        if (string.IsNullOrWhiteSpace(target)) return false;
        // Only the first underscore splits, and both parts must be positive integers: "12_7" gives
        // (12, 7), while "1_2_3" fails because "2_3" is not an integer.
        int split = target.IndexOf('_');
        return split > 0 && split < target.Length - 1
            && int.TryParse(target.Substring(0, split), out sceneId)
            && int.TryParse(target.Substring(split + 1), out npcId)
            && sceneId > 0 && npcId > 0;
    }

    private static string[] SplitCoordParts(string target)
    {
        string value = (target ?? string.Empty).Trim();
        // A "map_" or "scene_" prefix is removed without regard to case, then empty parts are
        // dropped: "scene_5:10,20" gives ["5", "10", "20"].
        if (value.StartsWith("map_", StringComparison.OrdinalIgnoreCase))
            value = value[4..];
        else if (value.StartsWith("scene_", StringComparison.OrdinalIgnoreCase))
            value = value[6..];
        return value.Split(new[] { ',', ':', '_' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static bool TryParseCoordsTarget(string target, out int mapId, out int x, out int y, out int count)
    {
        mapId = 0; x = 0; y = 0; count = 0;
        if (string.IsNullOrWhiteSpace(target)) return false;
        string[] parts = SplitCoordParts(target);
        // Three or more parts use the first three as map, x and y; if those fail to parse, the
        // two-part form is not tried.
        if (parts.Length >= 3 && int.TryParse(parts[0], out mapId) && int.TryParse(parts[1], out x) && int.TryParse(parts[2], out y))
        {
            count = 3;
            return true;
        }
        if (parts.Length == 2 && int.TryParse(parts[0], out x) && int.TryParse(parts[1], out y))
        {
            count = 2;
            return true;
        }
        return false;
    }

    // ====================================================================
    // 辅助
    // ====================================================================

    private float MeasureWidth(string s)
    {
        // Uses _font, so widths include character spacing and match what is drawn; empty text or
        // no font measures 0.
        if (string.IsNullOrEmpty(s) || _font == null) return 0;
        return _font.GetStringSize(s, HorizontalAlignment.Left, -1, _fontSize).X;
    }

    /// <summary>
    /// Resolution order is D, context colour, ColorMap, hex code, emoji id, so context modes
    /// override map entries for W, G, R and Y.
    /// </summary>
    private bool CheckElem(string ident, out ElemValue elem)
    {
        if (string.IsNullOrEmpty(ident))
        {
            elem = default;
            return false;
        }

        if (ident == "D")
        {
            elem = new ElemValue { Tag = ElemTag.Color, Color = _defaultColor };
            return true;
        }
        if (TryResolveContextColor(ident, out var contextual))
        {
            elem = new ElemValue { Tag = ElemTag.Color, Color = contextual };
            return true;
        }
        if (ColorMap.TryGetValue(ident, out var rgb))
        {
            elem = new ElemValue { Tag = ElemTag.Color, Color = rgb };
            return true;
        }
        if (TryParseHexIdent(ident, out var hex))
        {
            elem = new ElemValue { Tag = ElemTag.Color, Color = hex };
            return true;
        }
        if (int.TryParse(ident, out int animId) && EmojiAnimCache.IsEmojiId(animId))
        {
            elem = new ElemValue { Tag = ElemTag.Animation, AnimId = animId };
            return true;
        }

        elem = default;
        return false;
    }

    /// <summary>LegacyDefault 保留 ColorMap 行为；LightBg/DarkBg 下 K/W/G/B/R/Y 改用上下文色。</summary>
    private bool TryResolveContextColor(string ident, out Color color)
    {
        // Only LightBg and DarkBg supply colours; in LegacyDefault every key falls through, so "K"
        // and "B" are not colour codes there.
        int? argb = _colorMode == OfficialContextMode.LightBg
            ? ident switch { "K" => 0x121423, "W" => 0x121423, "G" => 0x008100, "B" => 0x0000FF, "R" => 0xFF0000, "Y" => 0xA65200, _ => null }
            : _colorMode == OfficialContextMode.DarkBg
                ? ident switch { "K" => 0xFFFFFF, "W" => 0xFFFFFF, "G" => 0x6DF33A, "B" => 0x72A3FF, "R" => 0xF81D1D, "Y" => 0xFFFF01, _ => null }
                : null;
        if (argb.HasValue) { color = DORSAREN.UI.OfficialKit.OfficialKitAssets.Rgb(argb.Value, 255); return true; }
        color = default;
        return false;
    }

    /// <summary>解析 c&lt;6hex&gt; 或 6hex 色码。</summary>
    private static bool TryParseHexIdent(string ident, out Color color)
    {
        string hex = null;
        // The length must match exactly: "c" plus six hex digits, or six hex digits alone, e.g.
        // "c00ff00" or "00ff00".
        if (ident.Length == 7 && (ident[0] == 'c' || ident[0] == 'C') && AllHex(ident, 1, 6)) hex = ident.Substring(1, 6);
        else if (ident.Length == 6 && AllHex(ident, 0, 6)) hex = ident.Substring(0, 6);
        if (hex == null) { color = default; return false; }
        int r = Convert.ToInt32(hex.Substring(0, 2), 16);
        int g = Convert.ToInt32(hex.Substring(2, 2), 16);
        int b = Convert.ToInt32(hex.Substring(4, 2), 16);
        color = new Color(r / 255f, g / 255f, b / 255f, 1f);
        return true;
    }

    /// <summary>
    /// Checks len characters from start and rejects ranges that run past the end.
    /// </summary>
    private static bool AllHex(string s, int start, int len)
    {
        if (start + len > s.Length) return false;
        for (int i = 0; i < len; i++)
        {
            char h = s[start + i];
            if (!((h >= '0' && h <= '9') || (h >= 'a' && h <= 'f') || (h >= 'A' && h <= 'F'))) return false;
        }
        return true;
    }

    private bool IsAnimation(string ident)
    {
        // Only numeric ids known to the emoji cache count; colour codes never do.
        if (int.TryParse(ident, out int animId) && EmojiAnimCache.IsEmojiId(animId)) return true;
        return false;
    }

    private static bool IsCodeChar(char c)
    {
        // ASCII letters, digits and underscore only, so the code run ends at spaces, '/', '|' and
        // any non-ASCII text.
        return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_';
    }

    /// <summary>
    /// Reads exactly six hex digits at start and ignores whatever follows, unlike TryParseHexIdent.
    /// </summary>
    private static bool TryParseHex(string s, int start, out (float r, float g, float b) rgb)
    {
        rgb = default;
        if (start + 6 > s.Length) return false;
        for (int i = 0; i < 6; i++)
        {
            char c = s[start + i];
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                return false;
        }
        int r = Convert.ToInt32(s.Substring(start, 2), 16);
        int g = Convert.ToInt32(s.Substring(start + 2, 2), 16);
        int b = Convert.ToInt32(s.Substring(start + 4, 2), 16);
        rgb = (r / 255f, g / 255f, b / 255f);
        return true;
    }

    // ====================================================================
    // 色码元素
    // ====================================================================

    private static Color FromArgb(uint argb)
    {
        // Reads 0xAARRGGBB; for example 0x80FF0000 gives red 1, green 0, blue 0 and alpha 128/255.
        byte a = (byte)((argb >> 24) & 0xFF);
        byte r = (byte)((argb >> 16) & 0xFF);
        byte g = (byte)((argb >> 8) & 0xFF);
        byte b = (byte)(argb & 0xFF);
        return new Color(r / 255f, g / 255f, b / 255f, a / 255f);
    }

    private enum ElemTag { Color, Animation }

    /// <summary>
    /// Color is meaningful when Tag is Color, AnimId when Tag is Animation.
    /// </summary>
    private struct ElemValue
    {
        public ElemTag Tag;
        public Color Color;
        public int AnimId;
    }

}
