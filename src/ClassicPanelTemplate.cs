/*
 * Builds Godot UI nodes for a classic-styled interface: plain containers with theme overrides,
 * flat and textured styleboxes, and skinned controls. Skin textures come from the first frame of
 * WAS resources loaded through ClassicAssetLoader. Asset data comes from three JSON catalogs: the
 * native classic settings are parsed once and cached, while prefab assets and window frames are
 * read through OfficialUiCatalog.Load on each call. Role-based helpers resolve a role name to its
 * asset entry, convert its margins from left-right-top-bottom order, and then build a stylebox,
 * slice or button binding. The button group and item grid builders create every child control
 * first and then configure and attach a named binding child. Modal overlays are recorded in a
 * static set that AnyModalOpen checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using DORSAREN.UI.OfficialKit;
using Godot;

/// <summary>
/// 经典 UI 节点工厂：基础容器、主题覆盖、经典原生皮肤（native_classic.json）与官服源控件（按钮、按钮组、物品格）。
/// </summary>
public static class ClassicPanelTemplate
{
    /// <summary>
    /// Read lazily by NativeClassicSettings and kept for the life of the process.
    /// </summary>
    private const string NativeClassicJson = "res://client/data/ui/native_classic.json";
    /// <summary>
    /// Looked up by PrefabAsset; a filename missing from its assets object throws
    /// InvalidOperationException.
    /// </summary>
    private const string PrefabAssetsJson = "res://client/data/ui/official_prefab_assets.json";
    /// <summary>
    /// Looked up by MakeOfficialWindowFrame under its styles object.
    /// </summary>
    private const string WindowFramesJson = "res://client/data/ui/official_window_frames.json";

    // ───────────── 基础节点 ─────────────

    public static Control Node() => new Control();
    public static TextureRect TexRect() => new TextureRect();
    public static Panel PanelNode() => new Panel();
    public static PanelContainer PanelC() => new PanelContainer();
    public static Panel MakeBorderPanel() => new Panel();
    public static Button ButtonNode() => new Button();
    public static ScrollContainer Scroll() => new ScrollContainer();

    /// <summary>
    /// With no color the rect keeps ColorRect's default color.
    /// </summary>
    public static ColorRect ColorBox(Color? color = null)
    {
        var rect = new ColorRect();
        if (color.HasValue) rect.Color = color.Value;
        return rect;
    }

    /// <summary>separation 为负时沿用主题默认间距。</summary>
    public static HBoxContainer HBox(int separation = -1)
    {
        var box = new HBoxContainer();
        // Zero still overrides the theme and packs children with no gap; only negative values keep
        // the default.
        if (separation >= 0) ApplySeparation(box, separation);
        return box;
    }

    /// <summary>
    /// Same rule as HBox: a negative separation leaves the theme spacing untouched.
    /// </summary>
    public static VBoxContainer VBox(int separation = -1)
    {
        var box = new VBoxContainer();
        if (separation >= 0) ApplySeparation(box, separation);
        return box;
    }

    public static MarginContainer Margin(int all = 0)
    {
        var margin = new MarginContainer();
        // All four sides get the same value, and the default of 0 actively overrides any theme
        // margins to zero.
        foreach (var side in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
            ApplyConstant(margin, side, all);
        return margin;
    }

    public static GridContainer Grid(int columns, int hSeparation = -1, int vSeparation = -1)
    {
        // Column counts of zero or below are clamped to 1, so Grid(0) yields a single column.
        var grid = new GridContainer { Columns = Math.Max(1, columns) };
        // Each gap is set only when non-negative, so the horizontal and vertical gaps can fall
        // back to the theme independently.
        if (hSeparation >= 0) ApplyConstant(grid, "h_separation", hSeparation);
        if (vSeparation >= 0) ApplyConstant(grid, "v_separation", vSeparation);
        return grid;
    }

    public static HFlowContainer HFlow(int hSeparation, int vSeparation)
    {
        var flow = new HFlowContainer();
        ApplyConstant(flow, "h_separation", hSeparation);
        ApplyConstant(flow, "v_separation", vSeparation);
        return flow;
    }

    /// <summary>新建一行并挂到 parent（parent 为空时只返回该行）。</summary>
    public static HBoxContainer Row(Control parent = null)
    {
        // Ignore lets clicks on empty parts of the row reach controls underneath; child controls
        // still receive their own input.
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        parent?.AddChild(row);
        return row;
    }

    /// <summary>
    /// Unlike Row, parent must be non-null because AddChild is called unconditionally.
    /// </summary>
    public static VBoxContainer Col(Control parent, string name)
    {
        var col = new VBoxContainer { Name = name, MouseFilter = Control.MouseFilterEnum.Ignore };
        parent.AddChild(col);
        return col;
    }

    /// <summary>表格中的一段：parent 下一个带名字的 VBox。</summary>
    public static VBoxContainer Section(Control parent, string name) => Col(parent, name);

    /// <summary>段落间 1px 金色分隔线。</summary>
    public static ColorRect GoldLine() => new ColorRect
    {
        Color = UISpec.C_GOLD_LINE,
        CustomMinimumSize = new Vector2(0, 1),
        SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        MouseFilter = Control.MouseFilterEnum.Ignore,
    };

    /// <summary>全屏染色遮罩：不拦截鼠标。</summary>
    public static ColorRect MakeTintMask(Color color) => new ColorRect { Color = color, MouseFilter = Control.MouseFilterEnum.Ignore };

    /// <summary>覆盖层（点击热区或行容器）；fill 为 true 时铺满父节点。</summary>
    public static Control MakeOverlayLayer(bool fill = false)
    {
        var layer = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        // Without fill the layer keeps default anchors and the caller must place and size it.
        if (fill) layer.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        return layer;
    }

    /// <summary>登录等全屏场景的黑底。</summary>
    public static ColorRect MakeBackdrop() => new ColorRect { Color = ClassicColorRules.BLACK, MouseFilter = Control.MouseFilterEnum.Ignore };

    // ───────────── 主题覆盖 ─────────────

    public static void ApplyStylebox(Control control, StyleBox style, string name = "panel") => control.AddThemeStyleboxOverride(name, style);
    /// <summary>
    /// The helpers below are thin wrappers so every override in this class goes through one call
    /// shape.
    /// </summary>
    public static void ApplyConstant(Control control, string name, int value) => control.AddThemeConstantOverride(name, value);
    public static void ApplyColor(Control control, string name, Color color) => control.AddThemeColorOverride(name, color);
    public static void ApplySeparation(Control box, int separation) => ApplyConstant(box, "separation", separation);

    /// <summary>按钮文字色：Button 各状态同色，其它控件只写 font_color。</summary>
    public static void ApplyButtonFontColor(Control control, Color color)
    {
        // font_color is always set; the extra state colors are written only for Button controls.
        ApplyColor(control, "font_color", color);
        // Returning here keeps labels and other controls from getting button-only theme keys;
        // disabled text color is not touched for either.
        if (control is not Button) return;
        foreach (var name in new[] { "font_hover_color", "font_pressed_color", "font_hover_pressed_color", "font_focus_color" })
            ApplyColor(control, name, color);
    }

    public static StyleBoxEmpty EmptyStyle() => new StyleBoxEmpty();

    public static StyleBoxFlat FlatStyle(Color background, Color? border, int borderWidth, int cornerRadius = 0)
    {
        var style = new StyleBoxFlat { BgColor = background };
        // A border is applied only when both a color and a positive width are given, so
        // FlatStyle(bg, null, 0) is a plain fill.
        if (border.HasValue && borderWidth > 0)
        {
            style.BorderColor = border.Value;
            style.SetBorderWidthAll(borderWidth);
        }
        // Corner radius is set even when zero, giving square corners.
        style.SetCornerRadiusAll(cornerRadius);
        return style;
    }

    /// <summary>纯色底 + 描边写到 control 的 styleName 槽（padH/padV 为内容边距）。</summary>
    public static void ApplyPanelBg(Control control, Color background, Color border, int borderWidth,
        int cornerRadius = 0, int padH = 0, int padV = 0, string styleName = "panel")
    {
        var style = FlatStyle(background, border, borderWidth, cornerRadius);
        // Padding is symmetric: padH fills left and right, padV fills top and bottom.
        style.ContentMarginLeft = style.ContentMarginRight = padH;
        style.ContentMarginTop = style.ContentMarginBottom = padV;
        ApplyStylebox(control, style, styleName);
    }

    // ───────────── 经典原生皮肤（native_classic.json） ─────────────

    private static JsonDocument _nativeClassic;

    /// <summary>经典原生皮肤配置根节点（assets / header_position / close / title_adjust …）。</summary>
    public static JsonElement NativeClassicSettings =>
        (_nativeClassic ??= JsonDocument.Parse(Godot.FileAccess.GetFileAsString(NativeClassicJson))).RootElement;

    /// <summary>
    /// GetProperty throws if the assets object or the role is absent, so an unknown role fails at
    /// build time.
    /// </summary>
    public static JsonElement NativeClassicAsset(string role) => NativeClassicSettings.GetProperty("assets").GetProperty(role);

    /// <summary>
    /// Each role entry must carry a resource string naming the WAS file.
    /// </summary>
    public static string NativeClassicPath(string role) => NativeClassicAsset(role).GetProperty("resource").GetString();

    /// <summary>角色九宫格边距，(left, top, right, bottom)；配置为 margins_lrtb（左右上下）。</summary>
    public static Vector4I NativeClassicMargins(string role) =>
        NativeClassicAsset(role).TryGetProperty("margins_lrtb", out var m) ? FromLrtb(m) : Vector4I.Zero;

    /// <summary>
    /// Reorders the JSON's left, right, top, bottom array into (left, top, right, bottom); for [4,
    /// 6, 2, 8] the result is (4, 2, 6, 8).
    /// </summary>
    private static Vector4I FromLrtb(JsonElement m) => new(m[0].GetInt32(), m[2].GetInt32(), m[1].GetInt32(), m[3].GetInt32());

    /// <summary>角色首帧做底的 StyleBoxTexture，padH/padV 为内容边距。</summary>
    public static StyleBoxTexture NativeClassicStyle(string role, int padH = 0, int padV = 0)
    {
        // X, Y, Z and W of the vector map to the left, top, right and bottom texture margins
        // below.
        var margins = NativeClassicMargins(role);
        // Only frame [0, 0] of the WAS is used, so this stylebox is static even when the resource
        // has more frames.
        return new StyleBoxTexture
        {
            Texture = ClassicAssetLoader.LoadWas(NativeClassicPath(role)).Frames[0, 0],
            TextureMarginLeft = margins.X, TextureMarginTop = margins.Y,
            TextureMarginRight = margins.Z, TextureMarginBottom = margins.W,
            ContentMarginLeft = padH, ContentMarginRight = padH,
            ContentMarginTop = padV, ContentMarginBottom = padV,
        };
    }

    public static ClassicNineSlice MakeNativeClassicSlice(string role, Vector2? scale = null)
    {
        var slice = new ClassicNineSlice
        {
            WasPath = NativeClassicPath(role),
            Mode = ClassicNineSlice.TileMode.NineSlice,
            PatchMargins = NativeClassicMargins(role),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // The scale is applied only when given; otherwise the node keeps its default.
        if (scale.HasValue) slice.Scale = scale.Value;
        // The role is kept as metadata on the node so later code can tell which skin role it was
        // built from.
        slice.SetMeta("native_classic_role", role);
        return slice;
    }

    /// <summary>按角色 WAS 帧给 Button 配四态皮肤（OfficialSpriteButtonBinding）。</summary>
    public static void BindNativeClassicButton(Button button, string role)
    {
        // The binding is a child node named NativeClassicBinding and is given the whole WAS plus
        // the role margins.
        var binding = new OfficialSpriteButtonBinding { Name = "NativeClassicBinding" };
        binding.Configure(button, ClassicAssetLoader.LoadWas(NativeClassicPath(role)), NativeClassicMargins(role));
        button.AddChild(binding);
        // The button is tagged with the same native_classic_role meta key used by
        // MakeNativeClassicSlice.
        button.SetMeta("native_classic_role", role);
    }

    public static Button MakeNativeClassicButton(string role, string text, Action onPressed)
    {
        // Unlike MakeRoleButton, this reads the minimum size from the asset, so width and height
        // must exist in the role entry or GetInt32 lookups throw.
        var asset = NativeClassicAsset(role);
        var button = new Button { Text = text, FocusMode = Control.FocusModeEnum.None };
        button.CustomMinimumSize = new Vector2(asset.GetProperty("width").GetInt32(), asset.GetProperty("height").GetInt32());
        // Size is also set because a button outside a container would otherwise start at zero
        // size.
        button.Size = button.CustomMinimumSize;
        BindNativeClassicButton(button, role);
        if (onPressed != null) button.Pressed += onPressed;
        return button;
    }

    public static void ApplyNativeClassicScrollBar(ScrollBar bar)
    {
        // One stylebox instance is shared by all three grabber states, so the thumb looks the same
        // when hovered or pressed.
        var thumb = NativeClassicStyle("scroll_thumb");
        foreach (var name in new[] { "grabber", "grabber_highlight", "grabber_pressed" })
            ApplyStylebox(bar, thumb, name);
        // Empty scroll and scroll_focus styles draw no track, leaving only the thumb visible.
        ApplyStylebox(bar, EmptyStyle(), "scroll");
        ApplyStylebox(bar, EmptyStyle(), "scroll_focus");
        // Width comes from the scroll_thumb asset while the existing minimum height is kept.
        bar.CustomMinimumSize = new Vector2(NativeClassicAsset("scroll_thumb").GetProperty("width").GetInt32(), bar.CustomMinimumSize.Y);
    }

    // ───────────── 经典按钮 / 输入 ─────────────

    private static Button MakeRoleButton(string role, string text, Action onPressed, int width = 0, int height = 0)
    {
        var button = new Button { Text = text, FocusMode = Control.FocusModeEnum.None };
        // A minimum size is set when either dimension is positive; the other dimension then has no
        // minimum, so MainBtn(text, f, 120) fixes only the width.
        if (width > 0 || height > 0) button.CustomMinimumSize = new Vector2(width, height);
        BindNativeClassicButton(button, role);
        // Role buttons also get the shared button text color on every button state.
        ApplyButtonFontColor(button, ClassicColorRules.BTN_TEXT);
        if (onPressed != null) button.Pressed += onPressed;
        return button;
    }

    /// <summary>主按钮（主按钮_长）。</summary>
    public static Button MainBtn(string text, Action onPressed, int width = 0, int height = 0) => MakeRoleButton("primary", text, onPressed, width, height);
    /// <summary>
    /// Alias kept with the older Make prefix; same result as MainBtn with default sizes.
    /// </summary>
    public static Button MakeMainBtn(string text, Action onPressed) => MainBtn(text, onPressed);

    /// <summary>副按钮（副按钮_小）。</summary>
    public static Button SecondaryBtn(string text, Action onPressed, int width = 0, int height = 0) => MakeRoleButton("tab", text, onPressed, width, height);

    /// <summary>方块小按钮（+ / −）。</summary>
    public static Button SmallBtn(string text) => MakeRoleButton("square", text, null);
    /// <summary>
    /// Alias of SmallBtn.
    /// </summary>
    public static Button MakeSmallBtn(string text) => SmallBtn(text);

    /// <summary>输入框皮肤：value 底图 + 黑字。</summary>
    public static void StyleInput(LineEdit edit)
    {
        // The value skin pads text 6 pixels left and right and 2 pixels top and bottom.
        var style = NativeClassicStyle("value", 6, 2);
        // Normal, focus and read-only share one stylebox, so focus does not change the frame.
        foreach (var name in new[] { "normal", "focus", "read_only" })
            ApplyStylebox(edit, style, name);
        ApplyColor(edit, "font_color", ClassicColorRules.VALUE_BLACK);
        ApplyColor(edit, "font_uneditable_color", ClassicColorRules.VALUE_BLACK);
        ApplyColor(edit, "caret_color", ClassicColorRules.VALUE_BLACK);
        // The custom font is applied only when FontRegistry has one; otherwise the theme font
        // stays.
        if (FontRegistry.CustomFont != null) edit.AddThemeFontOverride("font", FontRegistry.CustomFont);
    }

    /// <summary>maxLength 为 0 时不限长度。</summary>
    public static LineEdit MakeInput(int maxLength)
    {
        // Per Godot's LineEdit, a MaxLength of 0 means no limit.
        var edit = new LineEdit { MaxLength = maxLength };
        StyleInput(edit);
        return edit;
    }

    public static LineEdit MakeTextInput(string placeholder, bool secret, int maxLength)
    {
        var edit = MakeInput(maxLength);
        // A null placeholder becomes an empty string.
        edit.PlaceholderText = placeholder ?? "";
        edit.Secret = secret;
        return edit;
    }

    /// <summary>数字输入框：非数字字符在输入时被剔除。</summary>
    public static LineEdit MakeNumInput()
    {
        // Length is unlimited here; only the character set is restricted.
        var edit = MakeInput(0);
        edit.TextChanged += text =>
        {
            // char.IsAsciiDigit accepts only 0 to 9, so signs, separators and full-width digits
            // are removed too.
            var digits = new string(text.Where(char.IsAsciiDigit).ToArray());
            // When nothing was removed the handler stops, which also ends the round trip if
            // assigning Text raises this event again.
            if (digits == text) return;
            // The caret column refers to the unfiltered text, so it is clamped to the shorter
            // string; typing "12a3" with the caret at 4 leaves "123" with the caret at 3.
            int caret = Math.Min(edit.CaretColumn, digits.Length);
            edit.Text = digits;
            edit.CaretColumn = caret;
        };
        return edit;
    }

    public static ValueChip MakeChip(string text, int width, bool expand)
    {
        var chip = new ValueChip(text, width);
        // Expand stretches the chip across the row; otherwise it keeps its width at the row start.
        chip.SizeFlagsHorizontal = expand ? Control.SizeFlags.ExpandFill : Control.SizeFlags.ShrinkBegin;
        return chip;
    }

    public static ClassicCheckBox MakeCheckBox(string label) => new ClassicCheckBox().Init(label);

    /// <summary>一行滑条：[标题][HSlider][数值]，挂到 parent；返回该行与数值标签。</summary>
    public static (HBoxContainer Row, Label Value) MakeSlider(Control parent, string label, double value, double min, double max,
        string suffix, Action<double> onChanged)
    {
        var row = Row(parent);
        row.AddChild(ClassicText.Label(label ?? ""));
        // Step 1 snaps the slider to whole numbers between min and max.
        var slider = new HSlider { MinValue = min, MaxValue = max, Step = 1, Value = value, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        row.AddChild(slider);
        // The label shows the value with its default number formatting and the suffix appended,
        // for example 50 with "%" shows "50%".
        var valueLabel = ClassicText.Label(value + (suffix ?? ""));
        row.AddChild(valueLabel);
        // Each slider change updates the label text first and then calls the optional callback.
        slider.ValueChanged += v =>
        {
            valueLabel.Text = v + (suffix ?? "");
            onChanged?.Invoke(v);
        };
        return (row, valueLabel);
    }

    /// <summary>表头条：强调色底 + 横排格子容器。</summary>
    public static (PanelContainer Header, HBoxContainer Cells) MakeHeaderBar(int padLeft, int separation, int padRight)
    {
        var header = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        // No border is drawn; only the accent background and the horizontal padding set below.
        var style = FlatStyle(ClassicColorRules.ACCENT_BD, null, 0);
        style.ContentMarginLeft = padLeft;
        style.ContentMarginRight = padRight;
        ApplyStylebox(header, style);
        var cells = HBox(separation);
        // Cells ignore the mouse so the header strip does not capture clicks.
        cells.MouseFilter = Control.MouseFilterEnum.Ignore;
        header.AddChild(cells);
        return (header, cells);
    }

    // ───────────── 面板外壳 / 模态 ─────────────

    /// <summary>给面板挂经典外壳，返回外壳与内容区。</summary>
    public static (ClassicPanelShell Shell, VBoxContainer Body) BuildShell(BasePanel panel, string title, Action onClose)
    {
        var shell = ClassicPanelShell.Build(panel, title, onClose);
        // The body is the shell's Content container, which callers fill with the panel's widgets.
        return (shell, shell.Content);
    }

    /// <summary>按外壳内容重算面板尺寸。</summary>
    public static void FitToContent(BasePanel panel)
    {
        // Only direct children are searched, and only the first ClassicPanelShell is fitted; with
        // no shell the call does nothing.
        foreach (var child in panel.GetChildren())
            if (child is ClassicPanelShell shell) { shell.FitPanel(panel); return; }
    }

    /// <summary>
    /// Every root created by MakeModalOverlay is added here; entries leave the set only when their
    /// node has been freed.
    /// </summary>
    private static readonly HashSet<Control> ModalRoots = new();

    /// <summary>是否有 MakeModalOverlay 建的模态层正在显示。</summary>
    public static bool AnyModalOpen
    {
        get
        {
            // Freed roots are pruned first so the visibility check never touches a disposed node.
            ModalRoots.RemoveWhere(static root => !GodotObject.IsInstanceValid(root));
            // IsVisibleInTree means a root hidden directly or through a hidden ancestor counts as
            // closed.
            return ModalRoots.Any(static root => root.IsVisibleInTree());
        }
    }

    /// <summary>
    /// Handle returned to callers: Root is the full-screen overlay and ContentBox is where the
    /// dialog contents go.
    /// </summary>
    public sealed class ModalOverlay
    {
        public Control Root { get; init; }
        public VBoxContainer ContentBox { get; init; }
        public void Show() => Root.Visible = true;
        public void Hide() => Root.Visible = false;
    }

    /// <summary>全屏暗幕 + 居中宽 width 的面板；closeOnScrim 为 true 时点暗幕关闭。建好后隐藏，由 Show 显示。</summary>
    public static ModalOverlay MakeModalOverlay(Node parent, int width, bool closeOnScrim)
    {
        // The root starts hidden, and its Stop filter blocks input to the UI behind it while
        // shown.
        var root = new Control { Name = "ModalOverlay", Visible = false, MouseFilter = Control.MouseFilterEnum.Stop };
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // The scrim is black at 55 percent opacity, and the mask's Ignore filter is switched to
        // Stop so clicks land on the scrim.
        var scrim = MakeTintMask(ClassicColorRules.With(ClassicColorRules.BLACK, 0.55f));
        scrim.MouseFilter = Control.MouseFilterEnum.Stop;
        scrim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        root.AddChild(scrim);
        // The centering container ignores the mouse so clicks outside the panel fall through to
        // the scrim.
        var center = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        root.AddChild(center);
        // The width is a fixed minimum; the height of 0 lets the panel grow with its content.
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(width, 0) };
        // The panel uses the native panel skin with 16 pixels of horizontal and 12 of vertical
        // padding.
        ApplyStylebox(panel, NativeClassicStyle("panel", 16, 12));
        center.AddChild(panel);
        var content = VBox(8);
        panel.AddChild(content);
        var modal = new ModalOverlay { Root = root, ContentBox = content };
        if (closeOnScrim)
            scrim.GuiInput += e => { if (e is InputEventMouseButton { Pressed: true }) modal.Hide(); };
        // The root is attached to parent before registration, so AnyModalOpen sees it only through
        // its tree visibility.
        parent.AddChild(root);
        ModalRoots.Add(root);
        return modal;
    }

    // ───────────── 头顶表情气泡 ─────────────

    private const int BalloonLoops = 2;

    /// <summary>
    /// 在 target 头顶播放 emoji 表情动画（EmojiAnimCache），高度每帧取 offsetY()；播完 BalloonLoops 轮后释放。
    /// 表情无效或 target 已失效时返回 null。
    /// </summary>
    public static Node2D PlayBalloon(Node2D target, int iconId, Func<float> offsetY)
    {
        // Returns early when the target is missing or already freed.
        if (target == null || !GodotObject.IsInstanceValid(target)) return null;
        var entry = EmojiAnimCache.Get(iconId);
        // Invalid entries or zero frames return null, and FrameNum above zero also prevents a
        // modulo by zero in the timer.
        if (entry == null || !entry.IsValid || entry.FrameNum <= 0) return null;
        // Z index 100 draws the balloon above the target's other children.
        var balloon = new Node2D { Name = $"Balloon_{iconId}", ZIndex = 100, Position = new Vector2(0, offsetY?.Invoke() ?? 0f) };
        // The offset puts the bottom centre of the largest frame at the balloon origin; with
        // MaxSize (40, 30) it subtracts (20, 30) from the frame's own offset.
        var sprite = new Sprite2D { Centered = false, Texture = entry.Textures[0], Offset = entry.Offsets[0] - new Vector2(entry.MaxSize.X / 2f, entry.MaxSize.Y) };
        balloon.AddChild(sprite);
        target.AddChild(balloon);
        // total counts timer ticks; with 6 frames it is 12, and since frame 0 is shown before the
        // first tick, ticks 1 to 11 show frames 1 to 5 and 0 to 5 and tick 12 frees the balloon.
        int frame = 0, shown = 0, total = entry.FrameNum * BalloonLoops;
        // The timer autostarts once it enters the tree, which happens when it is added to the
        // balloon below.
        var timer = new Godot.Timer { WaitTime = EmojiAnimCache.FRAME_SEC, Autostart = true };
        timer.Timeout += () =>
        {
            // QueueFree on the balloon also removes the sprite and timer, so the animation stops
            // with it.
            if (++shown >= total) { balloon.QueueFree(); return; }
            frame = (frame + 1) % entry.FrameNum;
            sprite.Texture = entry.Textures[frame];
            sprite.Offset = entry.Offsets[frame] - new Vector2(entry.MaxSize.X / 2f, entry.MaxSize.Y);
            // The height is read again on each tick, so a target whose height changes keeps the
            // balloon at the reported offset.
            balloon.Position = new Vector2(0, offsetY?.Invoke() ?? 0f);
        };
        // The timer is a child of the balloon, so freeing the target or balloon also ends the
        // timer.
        balloon.AddChild(timer);
        return balloon;
    }

    // ───────────── 官服源控件 ─────────────

    private static JsonElement PrefabAsset(string filename) =>
        OfficialUiCatalog.Load(PrefabAssetsJson).RootElement.GetProperty("assets").TryGetProperty(filename, out var asset)
            ? asset
            : throw new InvalidOperationException("Unresolved official asset: " + filename);

    /// <summary>LayoutMode：row / column 为 Box、grid 为网格（columns 列）、flow 为流式，其余（absolute）为绝对定位 Control。</summary>
    public static Control MakeOfficialLayout(string mode, int gapX, int gapY, int columns)
    {
        // Row uses only gapX and column only gapY; a negative gap keeps the theme spacing, as in
        // HBox and VBox.
        switch (mode)
        {
            case "row": return HBox(gapX);
            case "column": return VBox(gapY);
            case "grid": return Grid(columns, gapX, gapY);
            case "flow": return HFlow(gapX, gapY);
            // absolute and any unknown mode give a bare Control whose children are placed by
            // position.
            default: return new Control();
        }
    }

    /// <summary>源图首帧按原尺寸或拉伸绘制；padding 为内容内边距，wasPadding 为贴图九宫格边距。</summary>
    public static PanelContainer MakeCard(int padding, int wasPadding, string resource)
    {
        var card = new PanelContainer();
        // Only frame [0, 0] of the resource is drawn.
        var style = new StyleBoxTexture { Texture = ClassicAssetLoader.LoadWas(resource).Frames[0, 0] };
        // One wasPadding value is used as the texture margin on all four sides.
        style.TextureMarginLeft = style.TextureMarginTop = style.TextureMarginRight = style.TextureMarginBottom = wasPadding;
        // One padding value is used as the content margin on all four sides.
        style.ContentMarginLeft = style.ContentMarginTop = style.ContentMarginRight = style.ContentMarginBottom = padding;
        ApplyStylebox(card, style);
        return card;
    }

    /// <summary>源图九宫格；margins 为 (left, top, right, bottom)。</summary>
    public static NinePatchRect MakeSourceNineSlice(string resource, Vector4I margins, Vector2 size)
    {
        var slice = new NinePatchRect
        {
            Texture = ClassicAssetLoader.LoadWas(resource).Frames[0, 0],
            PatchMarginLeft = margins.X, PatchMarginTop = margins.Y,
            PatchMarginRight = margins.Z, PatchMarginBottom = margins.W,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
        };
        // Size is set after construction so it is applied with the patch margins already in place.
        slice.Size = size;
        return slice;
    }

    /// <summary>官服窗体底框（official_window_frames.json 的 style）。</summary>
    public static NinePatchRect MakeOfficialWindowFrame(string style, Vector2 size)
    {
        // An unknown style throws at GetProperty; its margins_lrtb is required here, unlike the
        // optional margins of role assets.
        var frame = OfficialUiCatalog.Load(WindowFramesJson).RootElement.GetProperty("styles").GetProperty(style);
        var slice = MakeSourceNineSlice(frame.GetProperty("resource").GetString(), FromLrtb(frame.GetProperty("margins_lrtb")), size);
        slice.Name = "OfficialWindowFrame";
        return slice;
    }

    /// <summary>官服精灵按钮；closeBtn 为 true 时按钮为勾选态（ToggleMode）。size 为零取源图尺寸。</summary>
    public static Button MakeOfficialSpriteButton(string filename, bool closeBtn, Action onPressed, Vector2I size = default)
    {
        var asset = PrefabAsset(filename);
        // closeBtn sets ToggleMode, so the button stays pressed after a click until toggled again.
        var button = new Button { ToggleMode = closeBtn, FocusMode = Control.FocusModeEnum.None, ClipText = false };
        // Only an exact zero size falls back to the asset's width and height; a size like (0, 40)
        // is used as given and gives zero width.
        var px = size == default ? new Vector2(asset.GetProperty("width").GetInt32(), asset.GetProperty("height").GetInt32()) : new Vector2(size.X, size.Y);
        button.CustomMinimumSize = px;
        button.Size = px;
        // Assets without margins_lrtb get zero margins.
        var margins = asset.TryGetProperty("margins_lrtb", out var m) ? FromLrtb(m) : Vector4I.Zero;
        var binding = new OfficialSpriteButtonBinding { Name = "OfficialSpriteBinding" };
        binding.Configure(button, ClassicAssetLoader.LoadWas(asset.GetProperty("resource").GetString()), margins);
        button.AddChild(binding);
        // The catalog filename is stored as meta so the button can be traced back to its asset
        // entry.
        button.SetMeta("official_asset", filename);
        if (onPressed != null) button.Pressed += onPressed;
        return button;
    }

    /// <summary>带文字的官服按钮：文字为子节点 OfficialCaption，由 OfficialButtonCaptionBinding 摆位与换色。</summary>
    public static Button MakeOfficialCaptionButton(string filename, string text, Vector2I size, int fontSize, Vector2I offset, int align,
        bool checkMode, Action onPressed, bool nineSlice, bool verticalText)
    {
        // checkMode is passed as closeBtn, so check-mode caption buttons are toggle buttons.
        var button = MakeOfficialSpriteButton(filename, checkMode, onPressed, size);
        var caption = new Label
        {
            Name = "OfficialCaption",
            Text = verticalText ? string.Join("\n", (text ?? "").ToCharArray()) : text ?? "",
            MouseFilter = Control.MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // A font size of 0 or less keeps the theme size.
        if (fontSize > 0) caption.AddThemeFontSizeOverride("font_size", fontSize);
        if (FontRegistry.CustomFont != null) caption.AddThemeFontOverride("font", FontRegistry.CustomFont);
        button.AddChild(caption);
        var binding = new OfficialButtonCaptionBinding { Name = "OfficialCaptionBinding" };
        // The caption binding is given the button, the label and the offset, align and nineSlice
        // settings, and is attached as a second named child after the sprite binding.
        binding.Configure(button, caption, offset, align, nineSlice);
        button.AddChild(binding);
        return button;
    }

    /// <summary>文字色（0xRRGGBB）与描边；hover/selected/disabled 为 0 表示沿用下一状态色。</summary>
    public static void ApplyOfficialCaptionStyle(Button button, int color, int edgeColor, int edgeLen, int hover, int selected, int disabled)
    {
        // Looked up by name, so buttons not built by MakeOfficialCaptionButton simply skip the
        // state colors.
        button.GetNodeOrNull<OfficialButtonCaptionBinding>("OfficialCaptionBinding")?.ConfigureColors(color, hover, selected, disabled);
        // Without the OfficialCaption label the method stops before any outline or color is set.
        if (button.GetNodeOrNull<Label>("OfficialCaption") is not { } caption) return;
        // Outline width comes straight from edgeLen, and both colors are converted from 0xRRGGBB
        // integers.
        ApplyConstant(caption, "outline_size", edgeLen);
        ApplyColor(caption, "font_outline_color", OfficialKitAssets.Rgb(edgeColor));
        ApplyColor(caption, "font_color", OfficialKitAssets.Rgb(color));
    }

    /// <summary>
    /// 官服按钮组：每个 label 一枚文字按钮，由子节点 OfficialGroupBinding 管选中与排版（direction 0 横排）。
    /// layoutMode 为 source 时按 direction 绝对排布，否则同 MakeOfficialLayout（flow 宽 layoutWidth）。
    /// queue 非空时按帧分批建按钮。
    /// </summary>
    public static (Control Root, OfficialButtonGroupBinding Binding) MakeOfficialButtonGroup(string filename, string[] labels, Vector2I buttonSize,
        int gap, int direction, int fontSize, Action<int> onClick, Vector2I offset, bool nineSlice, bool verticalText,
        string layoutMode, int layoutWidth, int columns, PanelBuildQueue queue)
    {
        // source mode gives a bare Control; other modes use the same gap on both axes.
        var root = layoutMode == "source" ? new Control() : MakeOfficialLayout(layoutMode, gap, gap, columns);
        root.MouseFilter = Control.MouseFilterEnum.Ignore;
        // Only a flow root gets a width so it knows where to wrap; the current height is kept.
        if (root is HFlowContainer) root.Size = new Vector2(layoutWidth, root.Size.Y);
        var binding = new OfficialButtonGroupBinding { Name = "OfficialGroupBinding" };
        // Slots are filled by Build; with a queue they stay null until the queued builds run.
        var buttons = new Button[labels.Length];
        for (int i = 0; i < labels.Length; i++)
        {
            // The loop variable is copied so each queued Build and click lambda keeps its own
            // index rather than the final value of i.
            int index = i;
            void Build()
            {
                // Alignment 0 and check mode are fixed for group buttons, and each click goes
                // through binding.Click with the button's index.
                var button = MakeOfficialCaptionButton(filename, labels[index], buttonSize, fontSize, offset, 0, true,
                    () => binding.Click(index), nineSlice, verticalText);
                button.Name = "GroupButton" + index;
                buttons[index] = button;
                root.AddChild(button);
            }
            // Without a queue every button is built immediately; with one, each button is deferred
            // as its own step.
            if (queue == null) Build(); else queue.Add(Build);
        }
        void Finish()
        {
            // The binding is configured only after the builds, so if the queue runs its steps in
            // the order added it gets the full button array.
            binding.Configure(root, buttons, gap, direction, onClick);
            // The binding is added after the buttons, so it is the root's last child.
            root.AddChild(binding);
        }
        // With a queue the returned binding is not yet configured or in the tree when this method
        // returns.
        if (queue == null) Finish(); else queue.Add(Finish);
        return (root, binding);
    }

    /// <summary>默认 4×5 物品格（50×50 格、51 步距），底图 / 悬停 / 选中取官服 item 资源。</summary>
    public static (Control Root, OfficialItemGridBinding Binding) MakeOfficialItemGrid(Action<int, MouseButton> activated)
    {
        // Twenty cells in 4 rows of 5; each 50-pixel cell sits on a 51-pixel step, leaving a
        // 1-pixel gap, so row 1, column 2 starts at (103, 52).
        var cells = new List<object>();
        for (int row = 0; row < 4; row++)
            for (int column = 0; column < 5; column++)
                cells.Add(new { position = new[] { 1 + column * 51, 1 + row * 51 }, size = new[] { 50, 50 } });
        // Turns a prefab entry into the state shape the spec overload reads, taking resource from
        // first_frame and the two-number source_key as the origin.
        object State(string filename)
        {
            var asset = PrefabAsset(filename);
            var key = asset.GetProperty("source_key");
            return new
            {
                resource = asset.GetProperty("first_frame").GetString(),
                width = asset.GetProperty("width").GetInt32(),
                height = asset.GetProperty("height").GetInt32(),
                source_key = new[] { key[0].GetInt32(), key[1].GetInt32() },
            };
        }
        // All offsets are zero, so images sit exactly on the cell positions apart from their
        // source_key shift.
        var spec = new
        {
            cells,
            placement_offset = new[] { 0, 0 },
            overlay_offset = new[] { 0, 0 },
            selected_offset = new[] { 0, 0 },
            background_offset = new[] { 0, 0 },
            assets = new
            {
                background = State("image/item.tcp"),
                hover = State("button/itemselecting.tcp"),
                selected = State("button/itemselected.tcp"),
            },
        };
        // The anonymous spec is serialized and parsed back so the default grid goes through the
        // same JSON-driven builder; the document is disposed after that call, which reads every
        // value before returning.
        using var document = JsonDocument.Parse(JsonSerializer.Serialize(spec));
        return MakeOfficialItemGrid(document.RootElement, activated);
    }

    /// <summary>
    /// 按规格建物品格：每格底图、悬停图、选中图（各带偏移，减源图原点 source_key）与点击热区，
    /// 交给 OfficialItemGridBinding。
    /// </summary>
    public static (Control Root, OfficialItemGridBinding Binding) MakeOfficialItemGrid(JsonElement spec, Action<int, MouseButton> activated)
    {
        // Reads a two-element JSON array as a vector.
        static Vector2 Vec(JsonElement e) => new(e[0].GetInt32(), e[1].GetInt32());
        var root = new Control { Name = "OfficialItemGrid", MouseFilter = Control.MouseFilterEnum.Ignore };
        var assets = spec.GetProperty("assets");
        // The placement offset shifts every cell, and its images and hit area, by the same amount.
        Vector2 place = Vec(spec.GetProperty("placement_offset"));
        // Each image is added to root as it is made, so images of earlier cells are drawn beneath
        // those of later cells.
        TextureRect Image(string state, Vector2 at, bool visible)
        {
            var asset = assets.GetProperty(state);
            var image = new TextureRect
            {
                Name = state,
                Texture = ClassicAssetLoader.LoadWas(asset.GetProperty("resource").GetString()).Frames[0, 0],
                Position = at - Vec(asset.GetProperty("source_key")),
                Size = new Vector2(asset.GetProperty("width").GetInt32(), asset.GetProperty("height").GetInt32()),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                MouseFilter = Control.MouseFilterEnum.Ignore,
                Visible = visible,
            };
            root.AddChild(image);
            return image;
        }
        // Materialized so cell count and indexing are fixed for the arrays below.
        var cells = spec.GetProperty("cells").EnumerateArray().ToArray();
        var hits = new Control[cells.Length];
        var hover = new Control[cells.Length];
        var selected = new Control[cells.Length];
        Vector2 extent = Vector2.Zero;
        for (int i = 0; i < cells.Length; i++)
        {
            var at = Vec(cells[i].GetProperty("position")) + place;
            var size = Vec(cells[i].GetProperty("size"));
            // Backgrounds are visible and not stored; only hover and selected images are kept per
            // cell.
            Image("background", at + Vec(spec.GetProperty("background_offset")), true);
            // Hover and selected images start hidden and are passed to the binding by cell index.
            hover[i] = Image("hover", at + Vec(spec.GetProperty("overlay_offset")), false);
            selected[i] = Image("selected", at + Vec(spec.GetProperty("selected_offset")), false);
            // Hit areas use Stop so the cell under the cursor takes the mouse event.
            hits[i] = new Control { Name = "Cell" + i, Position = at, Size = size, MouseFilter = Control.MouseFilterEnum.Stop };
            // The extent grows to the furthest right and bottom edge of any hit area; for the
            // default grid it ends at (255, 204), and image overhang is not counted.
            extent = new Vector2(Mathf.Max(extent.X, at.X + size.X), Mathf.Max(extent.Y, at.Y + size.Y));
        }
        // Hit areas are added after every image so they sit above them in the tree and get input
        // first.
        foreach (var hit in hits) root.AddChild(hit);
        // Setting both minimum size and size makes the grid take its extent in containers and
        // outside them.
        root.CustomMinimumSize = extent;
        root.Size = extent;
        var binding = new OfficialItemGridBinding { Name = "OfficialItemGridBinding" };
        binding.Configure(root, hits, hover, selected, activated);
        // The binding is added last, after the images and hit areas it was configured with.
        root.AddChild(binding);
        return (root, binding);
    }
}
