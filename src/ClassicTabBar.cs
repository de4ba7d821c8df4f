/*
 * Builds a horizontal or vertical strip of toggle tabs and reports which one the user picks. At
 * `_Ready` it creates one of two kinds of button, chosen by `Flat`. Flat mode uses Godot `Button`s
 * styled through `ClassicPanelTemplate`, with optional two-line labels. The other mode uses
 * `ClassicButton`s. Buttons are built once from the exported properties, so later changes to
 * `Tabs`, `SubLabels`, `Flat` or `Dir` do not rebuild them. `Select` and `SetSelectedSilent` both
 * restyle every tab, but only `Select` raises `OnSelected`. `SetTabText` updates `Tabs` and the
 * visible text in place.
 */
using Godot;
using Godot.Collections;

/// <summary>
/// 老冒险风格的 tab 切换器(横向 / 纵向)
/// 用法:
///   var tabs = new ClassicTabBar { Tabs = new[]{"I","II","III","IV"} };
///   tabs.OnSelected += idx => SelectTab(idx);
///   parent.AddChild(tabs);
///
/// 平面模式(Flat=true):Button + ClassicPanelTemplate 的 "tab" 样式 · 有副标签时双行(主 + 副,字号均 16)
/// legacy 模式(Flat=false):ClassicButton + "tab" 的 .was 路径
/// </summary>
public partial class ClassicTabBar : Control
{
    public enum Orientation
    {
        Horizontal,
        Vertical,
    }

    [Export] public Orientation Dir { get; set; }
    [Export] public string[] Tabs { get; set; } = System.Array.Empty<string>();
    /// <summary>副标签(双行模式) · 与 Tabs 等长 · null/短长度则回退单行</summary>
    [Export] public string[] SubLabels { get; set; } = System.Array.Empty<string>();
    /// <summary>当前选中索引 0-based</summary>
    [Export] public int SelectedIndex { get; set; }
    /// <summary>按钮宽度(legacy 模式)</summary>
    [Export] public int TabSize { get; set; } = 72;
    /// <summary>开启 ExpandTabs 时每个 tab 拉伸填补水平空间(平面模式)</summary>
    [Export] public bool ExpandTabs { get; set; }
    /// <summary>每个 tab 高度(legacy 模式的按钮高 / 双行模式的最小高,至少 44)</summary>
    [Export] public int TabH { get; set; } = 22;
    /// <summary>
    /// 平面 tab 开关(默认 true)
    /// true:Button + "tab" 样式 · 支持双行
    /// false(legacy):ClassicButton .was tab
    /// </summary>
    [Export] public bool Flat { get; set; } = true;

    public event System.Action<int> OnSelected;

    // legacy ClassicButton 引用(Flat=false 时填)
    private ClassicButton[] _btns;
    // 平面模式容器
    private Button[] _flatBtns;
    private Label[] _flatMain;
    private Label[] _flatSub;
    private BoxContainer _box;

    /// <summary>
    /// Two-line mode needs SubLabels to be non-null, exactly as long as Tabs, and non-empty. For
    /// example, 4 tabs with 3 sub-labels fall back to single-line.
    /// </summary>
    private bool HasSub => SubLabels != null && SubLabels.Length == Tabs.Length && Tabs.Length != 0;

    public override void _Ready()
    {
        // Stop makes clicks that land in the 4-pixel gaps between tabs end here instead of
        // reaching controls behind the bar.
        MouseFilter = MouseFilterEnum.Stop;

        _box = Dir == Orientation.Vertical
            ? new VBoxContainer()
            : new HBoxContainer();
        // The box ignores the mouse, so clicks reach the buttons or, in the gaps, this control.
        _box.MouseFilter = MouseFilterEnum.Ignore;
        _box.AddThemeConstantOverride("separation", 4);
        _box.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_box);

        if (Flat)
        {
            _flatBtns = new Button[Tabs.Length];
            _flatMain = new Label[Tabs.Length];
            _flatSub = new Label[Tabs.Length];
            for (int i = 0; i < Tabs.Length; i++)
            {
                // The loop variable is copied because every lambda would otherwise share `i` and
                // see Tabs.Length after the loop ends.
                int idx = i;
                var btn = new Button { MouseFilter = MouseFilterEnum.Stop, ToggleMode = true };
                // 背景层:走 ClassicPanelTemplate
                btn.AddThemeStyleboxOverride("normal", ClassicPanelTemplate.NativeClassicStyle("tab", 12, 4));
                ClassicPanelTemplate.BindNativeClassicButton(btn, "tab");

                if (ExpandTabs) btn.SizeFlagsHorizontal = SizeFlags.ExpandFill;

                if (HasSub)
                {
                    // 双行模式 · CenterContainer 不能嵌 Button(只装一个 Control 且 anchor 失效)
                    // 改方案:Button 自身撑满 vbox · 主+副两个 Label 全 FullRect 沿垂直 Center 排版
                    btn.CustomMinimumSize = new Vector2(0, Mathf.Max(TabH, 44));
                    var vbox = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
                    vbox.SetAnchorsPreset(LayoutPreset.FullRect);
                    vbox.Alignment = BoxContainer.AlignmentMode.Center;
                    vbox.AddThemeConstantOverride("separation", 0);
                    var mainLbl = new Label
                    {
                        Text = Tabs[i],
                        HorizontalAlignment = HorizontalAlignment.Center,
                        MouseFilter = MouseFilterEnum.Ignore,
                    };
                    mainLbl.AddThemeFontSizeOverride("font_size", 16);
                    var subLbl = new Label
                    {
                        Text = SubLabels[i],
                        HorizontalAlignment = HorizontalAlignment.Center,
                        MouseFilter = MouseFilterEnum.Ignore,
                    };
                    subLbl.AddThemeFontSizeOverride("font_size", 16);
                    vbox.AddChild(mainLbl);
                    vbox.AddChild(subLbl);
                    btn.AddChild(vbox);
                    // `_flatMain` and `_flatSub` are filled only here. In single-line mode their
                    // entries stay null, and `SetTabText` and `ApplyFlatStyle` test for that.
                    _flatMain[i] = mainLbl;
                    _flatSub[i] = subLbl;
                }
                else
                {
                    btn.Text = Tabs[i];
                    btn.AddThemeFontSizeOverride("font_size", 16);
                }
                _flatBtns[i] = btn;
                // If SelectedIndex is out of range, no tab starts pressed.
                ApplyFlatStyle(i, i == SelectedIndex);
                // With ToggleMode, clicking the active tab would untoggle it. `Select` sets
                // ButtonPressed back to true and raises `OnSelected` again.
                btn.Pressed += () => Select(idx);
                _box.AddChild(btn);
            }
            GameLog.D($"[ClassicTabBar·v3] _Ready · {Tabs.Length} tabs · B雾蓝{(HasSub ? "·双行" : "")}");
        }
        else
        {
            _btns = new ClassicButton[Tabs.Length];
            for (int i = 0; i < Tabs.Length; i++)
            {
                int idx = i;
                var btn = new ClassicButton
                {
                    WasPath = ClassicPanelTemplate.NativeClassicPath("tab"),
                    Label = Tabs[i],
                    Toggleable = true,
                    Selected = i == SelectedIndex,
                    CustomMinimumSize = new Vector2(TabSize, TabH),
                };
                btn.OnClick += () => Select(idx);
                _btns[i] = btn;
                _box.AddChild(btn);
            }
            GameLog.D($"[ClassicTabBar·v2] _Ready · {Tabs.Length} tabs · dir={Dir} · 沿 ClassicButton + 主按钮_长_4帧.was");
        }
        // Deferred so the parent re-reads `_GetMinimumSize` after the new buttons contribute their
        // sizes to the box.
        CallDeferred(Control.MethodName.UpdateMinimumSize);
    }

    /// <summary>
    /// Before `_Ready` there is no box, so the minimum is zero.
    /// </summary>
    public override Vector2 _GetMinimumSize() => _box?.GetCombinedMinimumSize() ?? Vector2.Zero;

    /// <summary>选中某索引 · 重绘 + 触发 OnSelected 事件 · 业务侧按需监听 + 调覆盖面板</summary>
    public void Select(int idx)
    {
        // Out-of-range indexes are ignored without raising the event.
        if (idx < 0 || idx >= Tabs.Length) return;
        SelectedIndex = idx;
        // If `_Ready` has not run, only SelectedIndex changes, but `OnSelected` still fires.
        if (Flat && _flatBtns != null)
        {
            for (int i = 0; i < _flatBtns.Length; i++)
                ApplyFlatStyle(i, i == idx);
        }
        else if (_btns != null)
        {
            for (int i = 0; i < _btns.Length; i++) _btns[i].Selected = (i == idx);
        }
        // The event is raised after every button is restyled, so handlers see the new selection
        // already drawn.
        OnSelected?.Invoke(idx);
        GameLog.D($"[ClassicTabBar·v2] Selected · {idx} ({Tabs[idx]})");
    }

    /// <summary>外部改 SelectedIndex 但不触发 OnSelected(避免循环)· 用于业务侧主动同步</summary>
    public void SetSelectedSilent(int idx)
    {
        // Use this when the owner sets the tab itself, so its `OnSelected` handler is not
        // re-entered.
        if (idx < 0 || idx >= Tabs.Length) return;
        SelectedIndex = idx;
        if (Flat && _flatBtns != null)
        {
            for (int i = 0; i < _flatBtns.Length; i++)
                ApplyFlatStyle(i, i == idx);
            return;
        }
        if (_btns != null)
            for (int i = 0; i < _btns.Length; i++) _btns[i].Selected = (i == idx);
    }

    /// <summary>运行时改主 tab 文字(平面模式 · 支持双行 Label 也支持按钮直改 Text)</summary>
    public void SetTabText(int i, string text)
    {
        if (i < 0 || i >= Tabs.Length) return;
        Tabs[i] = text;
        if (Flat)
        {
            // In two-line mode the text lives in the main Label. In single-line mode
            // `_flatMain[i]` is null, so the button's own Text is set.
            if (_flatMain != null && _flatMain[i] != null) _flatMain[i].Text = text;
            else if (_flatBtns != null && _flatBtns[i] != null) _flatBtns[i].Text = text;
            return;
        }
        if (_btns != null && _btns[i] != null) _btns[i].Label = text;
    }

    /// <summary>平面模式下重刷某 idx 的按下状态与字色。</summary>
    private void ApplyFlatStyle(int i, bool active)
    {
        // Only ButtonPressed depends on `active`. Font colours are the same for selected and
        // unselected tabs, so the "tab" style must show the difference through the pressed state.
        var btn = _flatBtns[i];
        btn.ButtonPressed = active;
        if (_flatMain != null && _flatMain[i] != null)
        {
            // 双行模式 · 主=white / 副=white 75%
            _flatMain[i].AddThemeColorOverride("font_color", ClassicColorRules.WHITE);
            // `_flatSub[i]` is always filled together with `_flatMain[i]`, so it is non-null here.
            // The sub line uses white at 75% alpha.
            _flatSub[i].AddThemeColorOverride("font_color", ClassicColorRules.With(ClassicColorRules.WHITE, 0.75f));
            return;
        }
        btn.AddThemeColorOverride("font_color", ClassicColorRules.WHITE);
        btn.AddThemeColorOverride("font_hover_color", ClassicColorRules.WHITE);
        btn.AddThemeColorOverride("font_pressed_color", ClassicColorRules.WHITE);
        // Only the disabled text uses LABEL. Normal, hover and pressed text all stay white.
        btn.AddThemeColorOverride("font_disabled_color", ClassicColorRules.LABEL);
    }
}
