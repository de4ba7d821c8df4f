using System.Collections.Generic;
using Godot;

/// <summary>
/// DEV-time panel 布局侵入/溢出检测器(SAFE-3 拆分自 UIManager.cs)。
///
/// 历史根因:DamageRule v2 cqsc-ui-with-rules/03 弹窗经沿 2 iter 修复 panel 撑满屏 —
/// 教训是「panel 带 anchorsPreset → 锚定父容器 → panel.Size = parent 全区」。本 verifier 沿
/// CallDeferred 自动检测:
///   1) panel.rect 出 game area · OVERFLOW
///   2) children rect 出 panel rect · OVERFLOW(excluding ScrollContainer descendants which clip)
///   3) panel.Size 远大于 content.GetCombinedMinimumSize() · 纵向撑大(jq2 重复类型)· 横向同理
///   4) Label 0×0 sized 且 Visible=true · 算错(结构性 invisible container 检测)
///   5) Label 文字 overflow 自自身 size · 截断(沿 content min size > size)
///   6) ClassicButton Size.Y &lt; 20px · 触控区域太小(T-33)
///   7) Button FocusMode=None · 键盘 Tab 0 焦点 · 可访问性违规(T-33)
///   8) BoxContainer 兄弟 rect 重叠 · 静默脏状态 · DEV assert(T-33)
///   9) ClassicScrollList viewport Y 非整数行 · 半行截断(T-33)
///
/// 用法(新窗口 OpenStandardPanel 路径自动调 · 手动窗口 _Ready 末尾显式 Verify):
///   PanelLayoutVerifier.Verify(this, "desc");
///
/// 注:_Ready 内调用时 panel.Visible 通常 false · measurement 不准(rect=0×0)。
/// 本方法临时设 panel.Visible = true 再 CallDeferred 测 — 测完还原原始 Visible(侦测
/// 不影响运行时外观)。Label.Visible 仍原状 · 0×0 检测是结构性 invisible 才有用
/// (active 子节点正常 Visible=true · 显式 placeholder 反而该被识别)。
/// </summary>
public static class PanelLayoutVerifier
{
    public const int SPACE_TOLERANCE = 60;  // 沿 DamageRule v2 cqsc-ui-with-rules/03 = 60px
    /// <summary>最小触控高度 20px(层 5 T-33 panel verifier)。</summary>
    public const int MIN_TOUCH_TARGET_Y = 20;

    /// <summary>检测到的问题汇到这个 list 上 · gate 层可读 · 0 fail = 绿。</summary>
    public static List<string> Sink;

    static void Fail(string msg)
    {
        GameLog.E(msg);
        Sink?.Add(msg);
    }

    /// <summary>同步校验(已知 panel rect 已就位时调 · 如 OpenStandardPanel 末尾或测试)。</summary>
    public static void VerifyNow(Control panel, string tag)
    {
        if (panel == null || !GodotObject.IsInstanceValid(panel)) return;
        DoVerify(panel, tag);
    }

    /// <summary>异步校验(_Ready 内调 · CallDeferred 等首帧 layout 跑) · 测试时临时显示 panel
    /// 让 layout 真跑 · 测完还原原始 Visible(不改本 fn 外观副作用)。</summary>
    public static void Verify(Control panel, string tag)
    {
        if (panel == null || !GodotObject.IsInstanceValid(panel)) return;
        bool wasVisible = panel.Visible;
        // 测试时强制 visible 让 layout 真跑(_Ready 时 panel.Visible 通常 false · 导致 rect=0)
        panel.Visible = true;
        Callable.From(() => {
            // 第二层 CallDeferred · 等 layout sort 完成
            Callable.From(() => {
                DoVerify(panel, tag);
                // 测完还原(不影响 caller 视角的 Visible 行为)
                if (!wasVisible) panel.Visible = false;
            }).CallDeferred();
        }).CallDeferred();
    }

    /// <summary>层 5 升级(cqsc-ui-panels "take 全装修"):收集深度 6 ·
    /// 4 控件类型 0×0(TabContainer 以 CurrentTab 为 root) · 兄弟重叠 · 文字截断 ·
    /// FocusMode=None · 字号 · NinePatch margin · 对比度 · RichTextDisplay 居中 · ClassicScrollList 非整数行。</summary>
    static void DoVerify(Control panel, string tag)
    {
        if (!GodotObject.IsInstanceValid(panel)) return;

        var panelRect = panel.GetGlobalRect();
        var contentMin = panel.GetCombinedMinimumSize();
        bool anyFail = false;

        // Layer 1+2: 递归收所有 visible 子节点(深度 6 · 含 TabContainer current tab 内容)
        var rects = new List<(string name, Rect2 rect, Control node)>();
        CollectChildRects(panel, rects, depth: 0, maxDepth: 6);

        int checkedChildren = 0;
        int failOverflow = 0, fail0Sized = 0, failText = 0, failOverlap = 0, failOffscreen = 0, failTouch = 0;
        GameLog.D($"[LayoutVerifier] === {tag} ===");
        GameLog.D($"[LayoutVerifier] panel={panel.Name} rect={panelRect} CustomMinSize={panel.CustomMinimumSize} GetCombinedMin={contentMin}");

        // 层级 1 · panel rect 是否 inside Game Area(CanvasLayer.Layer >= 5 的 overlay 除外)
        var parentLayer = panel.GetParent() as CanvasLayer;
        // Panels whose direct parent is a CanvasLayer with Layer 5 or higher count as overlays and
        // skip the game-area bounds check; any other parent, including a plain Control, gets
        // checked.
        if (!(parentLayer != null && parentLayer.Layer >= 5))
        {
            var gameArea = new Rect2(0, 0, UIManager.GAME_W, UIManager.GAME_H);
            // The 1px tolerance absorbs sub-pixel rounding, so a panel at x=-0.5 still passes
            // while one at x=-2 fails.
            if (!IsRectInside(panelRect, gameArea, 1.0f))
            {
                Fail($"[LAYOUT FAIL · {tag}] panel rect={panelRect} 出 game area={gameArea}");
                anyFail = true;
                failOffscreen++;
            }
        }

        // 层级 2 · child rect ⊂ panel rect(沿 ScrollContainer descendant 例外 · ScrollIgnore 是设计意图)
        foreach (var (cname, crect, ctrl) in rects)
        {
            checkedChildren++;
            // Descendants of a ScrollContainer are expected to extend past the viewport, so they
            // are never counted as overflow.
            if (IsInsideScrollContainer(ctrl)) continue;
            if (!IsRectInside(crect, panelRect, 1.0f))
            {
                Fail($"[LAYOUT FAIL · {tag}] child '{cname}' ({ctrl.GetType().Name}) rect={crect} OVERFLOW panel rect={panelRect}");
                anyFail = true;
                failOverflow++;
            }
        }

        // 层级 3 · 行间距过宽检测:panel.Size 远大于 content.MinimumSize(排除 ScrollContainer 间接 sized panel
        //   · ScrollContainer 显式 sized 是设计意图 · 内容高度大时直接 size 到 ScrollViewport 大小)
        bool hasScrollChild = HasScrollContainerChild(panel);
        // A panel whose combined minimum is under 1px on both axes has no content size to compare
        // against, and comparing would flag every such panel as stretched.
        bool isLayoutNeutralMin = contentMin.X < 1f && contentMin.Y < 1f;  // ContestShowPanel.MinimumSize=0
        // When CustomMinimumSize already covers the current size on both axes, within 1px, the
        // size was chosen explicitly, so empty space is not reported.
        bool customMinSet = panel.CustomMinimumSize.X >= panel.Size.X - 1
                         && panel.CustomMinimumSize.Y >= panel.Size.Y - 1;
        if (!hasScrollChild && !customMinSet && !isLayoutNeutralMin)
        {
            // Example: Size.Y=400 with content MinY=320 leaves 80px empty, which exceeds the 60px
            // tolerance and fails; 50px empty passes.
            float emptyY = panel.Size.Y - contentMin.Y;
            float emptyX = panel.Size.X - contentMin.X;
            if (emptyY > SPACE_TOLERANCE)
            {
                Fail($"[LAYOUT FAIL · {tag}] panel.Size.Y={panel.Size.Y} content.MinY={contentMin.Y} 差 {emptyY:F0}px > {SPACE_TOLERANCE} · 纵向撑大");
                anyFail = true;
                failOverflow++;
            }
            if (emptyX > SPACE_TOLERANCE)
            {
                Fail($"[LAYOUT FAIL · {tag}] panel.Size.X={panel.Size.X} content.MinX={contentMin.X} 差 {emptyX:F0}px > {SPACE_TOLERANCE} · 横向撑大");
                anyFail = true;
                failOverflow++;
            }
        }

        // 层级 4 · 0×0 检测(沿 cdda fix · invisible Label 是结构性的)
        foreach (var (lname, lrect, lctrl) in rects)
        {
            // Only these four leaf types are checked, because containers can legitimately collapse
            // to 0 when empty. Hidden controls never reach this list, so a 0×0 control here is one
            // that is visible but unsized.
            if (lctrl is Label || lctrl is Button || lctrl is NinePatchRect || lctrl is TextureRect)
            {
                if (lrect.Size.X < 1 || lrect.Size.Y < 1)
                {
                    Fail($"[LAYOUT FAIL · {tag}] child '{lname}' ({lctrl.GetType().Name}) 0×0 sized · 算错");
                    anyFail = true;
                    fail0Sized++;
                }
            }
        }

        // 层级 5 · Label 文字 overflow(字体度量异常 · minimum width > rect width)
        foreach (var (lname, lrect, lctrl) in rects)
        {
            if (lctrl is Label label && !string.IsNullOrEmpty(label.Text))
            {
                // 仅当 Label AutowrapMode == Off 时检测(wrap 模式 minimum size 大但 rect 已 wrap · 是正常)
                if (label.AutowrapMode == TextServer.AutowrapMode.Off)
                {
                    var labelMin = label.GetMinimumSize();
                    // The +1 slack prevents float rounding from flagging labels whose text fits
                    // exactly.
                    if (labelMin.X > lrect.Size.X + 1)
                    {
                        Fail($"[LAYOUT FAIL · {tag}] Label '{lname}' text='{label.Text}' minX={labelMin.X} > Size.X={lrect.Size.X} · 文字截断");
                        anyFail = true;
                        failText++;
                    }
                }
            }
        }

        // 层级 6 · 兄弟 rect 重叠(沿 v2.6 + DamageRule v2 cqsc-ui-with-rules/03)
        // T-33 升级(层 5 评语 2#):
        //   1. 沿 BoxContainer only 自动检测 · GridContainer 易 collision 沿 UI design 自由
        //   2. 双方都 anchor full rect 或带 meta "overlap_allowed" 豁免
        DetectSiblingOverlap(panel, tag, ref anyFail, ref failOverlap);

        // 层级 7(层 5 升级 T-33)· ClassicButton 触控区域最低 20px 高
        foreach (var (cname, rect, ctrl) in rects)
        {
            // Buttons without a label, such as icon-only buttons, are exempt from the minimum
            // height.
            if (ctrl is ClassicButton cb && !string.IsNullOrEmpty(cb.Label))
            {
                if (rect.Size.Y < MIN_TOUCH_TARGET_Y)
                {
                    Fail($"[LAYOUT FAIL · {tag}] ClassicButton '{cname}' Label='{cb.Label}' Size.Y={rect.Size.Y} < {MIN_TOUCH_TARGET_Y} · 触控区域太小");
                    anyFail = true;
                    failTouch++;
                }
            }
        }

        // 层级 7a(层 5 升级 T-33)· Button FocusMode=None 检测
        // FocusMode=None 让 Tab 跳过 · UX 违规(meta "focus_intentional" 豁免)
        foreach (var (cname, rect, ctrl) in rects)
        {
            if (ctrl is Button b && !string.IsNullOrEmpty(b.Text))
            {
                if (b.FocusMode == Control.FocusModeEnum.None)
                {
                    if (!b.HasMeta("focus_intentional"))
                    {
                        Fail($"[LAYOUT FAIL · {tag}] Button '{cname}' text='{b.Text}' FocusMode=None · 键盘 Tab 0 焦点");
                        anyFail = true;
                        // Focus faults go into the touch counter, so the summary's touch count
                        // covers both kinds of accessibility fault.
                        failTouch++;  // 触控 + 焦点都属触控/可访问 大类
                    }
                }
            }
        }

        // 字体太小检测(min 10px)
        foreach (var (lname, lrect, lctrl) in rects)
        {
            if (lctrl is Label label && !string.IsNullOrEmpty(label.Text)
                && GodotObject.IsInstanceValid(label) && label.IsInsideTree())
            {
                try
                {
                    // A size of 0 or less means no usable theme size, so only sizes from 1 to 9
                    // are flagged.
                    int fontSize = label.GetThemeFontSize("font_size");
                    if (fontSize > 0 && fontSize < 10)
                    {
                        Fail($"[LAYOUT FAIL · {tag}] Label '{lname}' text='{label.Text}' font_size={fontSize} < 10 · 字太小不可读");
                        anyFail = true;
                        failText++;
                    }
                }
                catch { }
            }
        }

        // NinePatchRect PatchMargin 检测(沿 v2.3 jq2 fix `76× Size.X` margin bug)
        // 仅当 PatchMargin 之和 > Size.X/Y · 9-slice 拉伸时边缘损坏
        foreach (var (lname, lrect, lctrl) in rects)
        {
            if (lctrl is NinePatchRect np && GodotObject.IsInstanceValid(np))
            {
                int patchX = np.PatchMarginLeft + np.PatchMarginRight;
                int patchY = np.PatchMarginTop + np.PatchMarginBottom;
                // Sizes of zero are left to the 0×0 check so the same node is not reported twice.
                if (lrect.Size.X > 0 && patchX > lrect.Size.X)
                {
                    Fail($"[LAYOUT FAIL · {tag}] NinePatchRect '{lname}' PatchMargin L+R={patchX} > Size.X={lrect.Size.X} · 9-slice 边缘损坏(margin 撑超 sized)");
                    anyFail = true;
                    failOverflow++;
                }
                if (lrect.Size.Y > 0 && patchY > lrect.Size.Y)
                {
                    Fail($"[LAYOUT FAIL · {tag}] NinePatchRect '{lname}' PatchMargin T+B={patchY} > Size.Y={lrect.Size.Y} · 9-slice 边缘损坏");
                    anyFail = true;
                    failOverflow++;
                }
            }
        }

        // 层级 9a(层 5 升级 T-33)· WCAG 2.1 AA contrast 检测 · 深棕背景 vs Label 文字色
        // 有 outline 的 Label 跳过
        var defaultBg = new Color(0.1f, 0.08f, 0.06f, 1.0f);  // ClassicStyle.BgDeep 沿 ClassicPanel default
        // Contrast is always measured against this fixed background, not the label's real
        // backdrop, so labels drawn on other panels may be reported wrongly.
        foreach (var (lname, lrect, lctrl) in rects)
        {
            if (lctrl is Label labelContrast && !string.IsNullOrEmpty(labelContrast.Text)
                && GodotObject.IsInstanceValid(labelContrast) && labelContrast.IsInsideTree())
            {
                try
                {
                    var fg = labelContrast.GetThemeColor("font_color");
                    int fontSize = labelContrast.GetThemeFontSize("font_size");
                    // When the theme gives no font size, 14 is assumed; that size decides which AA
                    // threshold applies.
                    if (fontSize <= 0) fontSize = 14;

                    // Only an outline set as an override exempts a label; an outline inherited
                    // from the theme is read as 0 here.
                    int outlineSize = labelContrast.HasThemeConstantOverride("outline_size")
                        ? labelContrast.GetThemeConstant("outline_size") : 0;

                    if (outlineSize <= 0 && !ContrastChecker.PassAA(fg, defaultBg, fontSize))
                    {
                        float ratio = ContrastChecker.Ratio(fg, defaultBg);
                        Fail($"[LAYOUT FAIL · {tag}] Label '{lname}' text='{labelContrast.Text}' fg={fg.ToHtml(true)} ratio={ratio:F2} < WCAG AA · 沿深棕背景");
                        anyFail = true;
                        failText++;
                    }
                }
                catch { }
            }
        }

        // 层级 9b(层 5 升级 T-33)· RichTextDisplay 未居中 检测
        // 在 ClassicSelectableRow 定高行内未 SetVerticalCenter · cqsc-bugfix T-NEW-21
        foreach (var (rname, rrect, rctrl) in rects)
        {
            // The parent walk climbs at most 5 levels, so a RichTextDisplay nested deeper inside a
            // row is not detected.
            if (rctrl is RichTextDisplay rtd && !rtd.IsVerticalCenter && GodotObject.IsInstanceValid(rtd))
            {
                // 沿 Parent chain 找 ClassicSelectableRow(最多 5 层)
                bool inFixedRow = false;
                var p = rtd.GetParent();
                int chk = 0;
                while (chk < 5 && p != null)
                {
                    if (p is ClassicSelectableRow) { inFixedRow = true; break; }
                    p = p.GetParent();
                    chk++;
                }

                if (inFixedRow)
                {
                    Fail($"[LAYOUT FAIL · {tag}] RichTextDisplay '{rname}' 在列表定高行内未竖向居中(SetVerticalCenter 缺)· 文本顶对齐");
                    anyFail = true;
                    failText++;
                }
            }
        }

        // 层级 9c(层 5 升级 T-33)· ClassicScrollList 逐行行距检测
        // 沿 cqsc-bugfix commit fd4b2e8 · ShopModal ScrollList Size.Y=426 行高 40 = 10.65 行
        // 触发「行间距过宽」误导 · 改 ClassicScrollList.RowHeight + IntegerRows 触发 ComputeCustomMinimumSize
        foreach (var (sname, srect, sctrl) in rects)
        {
            if (sctrl is ClassicScrollList csl && csl.RowHeight > 0)
            {
                float stepY = csl.RowHeight + (float)csl.RowSeparation;
                if (stepY > 0 && srect.Size.Y > 0)
                {
                    // One separator is added so that N rows plus N-1 gaps divide evenly. Example:
                    // 426px at a step of 40 with separation 0 gives 10.65 rows, frac 0.65, which
                    // fails; a frac of 0.2 or 0.8 passes as nearly whole.
                    float rowsFit = (srect.Size.Y + csl.RowSeparation) / stepY;
                    float frac = rowsFit - Mathf.Floor(rowsFit);
                    // frac > 0.3 && < 0.7 沿「部分行 visible」判定
                    if (frac > 0.3f && frac < 0.7f)
                    {
                        Fail($"[LAYOUT FAIL · {tag}] ClassicScrollList '{sname}' viewport Y={srect.Size.Y:F0} ≈ {rowsFit:F2} 行 · 非整数行(半行截断)");
                        anyFail = true;
                        failOverflow++;
                    }
                }
            }
        }

        if (anyFail)
        {
            GameLog.E($"[LAYOUT FAIL · {tag}] 沿 {checkedChildren} child · layout={failOverflow} text={failText} 0×0={fail0Sized} overlap={failOverlap} offscreen={failOffscreen} touch={failTouch}");
        }
        else
        {
            var rectStr = panelRect.Size.ToString();
            GameLog.D($"[LayoutVerifier · {tag} · PASS] panel={rectStr} 子 {checkedChildren} 全在 · 空白 {panel.Size.Y - contentMin.Y:F0}px·{panel.Size.X - contentMin.X:F0}px");
        }
    }

    /// <summary>层级 6 · BoxContainer 兄弟 rect 重叠检测(沿 cqsc-v2.6 + T-33)
    /// 沿 GameLog.E 推送 · 让 verifier 收 fail。
    /// 沿 T-33 升级:
    ///   a. 沿 BoxContainer only · GridContainer 不查
    ///   b. 双方都 anchor full rect 豁免 · 带 meta "overlap_allowed" 的一方也豁免
    ///   c. 2px 重叠宽容 </summary>
    static void DetectSiblingOverlap(Node node, string tag, ref bool anyFail, ref int failCount)
    {
        // TabContainer subtrees are not checked for overlap, because hidden tabs would share the
        // same rect as the visible one.
        if (node is TabContainer) return;  // TabContainer 沿 CurrentTab 后代不查

        // ScrollContainer viewport 是 scroll-window · descendent 双向重叠检测会因 scroll offset
        // 划出 outer rect · SKIP ScrollContainer 与 IsInsideScrollContainer filter 一致
        if (node is ScrollContainer) return;

        // 只在 BoxContainer 子节点对之间做 rect 检测 · 避免 4 级 NinePatch 嵌套假阳性
        if (node is BoxContainer)
        {
            var visible = new List<Control>();
            foreach (var child in node.GetChildren())
            {
                // Hidden or zero-size siblings are dropped first, so collapsed placeholders never
                // count as overlapping.
                if (child is Control c && c.IsVisibleInTree() && c.Size.X > 0 && c.Size.Y > 0)
                    visible.Add(c);
            }
            for (int i = 0; i < visible.Count; i++)
            {
                for (int j = i + 1; j < visible.Count; j++)
                {
                    var a = visible[i];
                    var b = visible[j];
                    // 双方都 anchor full rect → 跳过
                    if (IsFullRectAnchor(a) && IsFullRectAnchor(b)) continue;
                    if (a.HasMeta("overlap_allowed") || b.HasMeta("overlap_allowed")) continue;
                    var arect = a.GetGlobalRect();
                    var brect = b.GetGlobalRect();
                    if (HasOverlap(arect, brect, tolerance: 2f))
                    {
                        Fail($"[LAYOUT FAIL · {tag}] BoxContainer 兄弟重叠: '{a.Name}' ({a.GetType().Name}) rect={arect} ∩ '{b.Name}' ({b.GetType().Name}) rect={brect}");
                        anyFail = true;
                        failCount++;
                    }
                }
            }
        }

        // The recursion visits every node, not only BoxContainers, so boxes nested inside other
        // containers are still checked.
        foreach (var child in node.GetChildren())
        {
            DetectSiblingOverlap(child, tag, ref anyFail, ref failCount);
        }
    }

    static bool HasOverlap(Rect2 a, Rect2 b, float tolerance)
    {
        // Each edge must intrude by more than the tolerance, so two rects sharing an edge or
        // overlapping by up to 2px do not count.
        return a.Position.X + tolerance < b.Position.X + b.Size.X
            && b.Position.X + tolerance < a.Position.X + a.Size.X
            && a.Position.Y + tolerance < b.Position.Y + b.Size.Y
            && b.Position.Y + tolerance < a.Position.Y + a.Size.Y;
    }

    /// <summary>判定 control 是否显式 anchor full rect(0,0,1,1)· 沿 layout overlap 检测排除。</summary>
    static bool IsFullRectAnchor(Control ctrl)
    {
        return Mathf.IsEqualApprox(ctrl.AnchorLeft, 0f)
            && Mathf.IsEqualApprox(ctrl.AnchorTop, 0f)
            && Mathf.IsEqualApprox(ctrl.AnchorRight, 1f)
            && Mathf.IsEqualApprox(ctrl.AnchorBottom, 1f);
    }

    /// <summary>递归找 ScrollContainer 子(ScrollContainer 显式 sized 是设计意图 · 不该撑大 panel)</summary>
    static bool HasScrollContainerChild(Node node)
    {
        foreach (var child in node.GetChildren())
        {
            if (child is ScrollContainer) return true;
            if (HasScrollContainerChild(child)) return true;
        }
        return false;
    }

    /// <summary>判定 node 是否在 ScrollContainer 子树内 · 沿 DamageRule v2 cqsc-ui-with-rules/03 ·
    /// child overflow ScrollContainer viewport 是设计意图
    /// (ClassicScrollList 内 _content VBoxContainer 是 ScrollContainer 子)</summary>
    static bool IsInsideScrollContainer(Node node)
    {
        var parent = node.GetParent();
        while (parent != null)
        {
            if (parent is ScrollContainer) return true;
            parent = parent.GetParent();
        }
        return false;
    }

    /// <summary>递归收 panel 后代含深度(层 5 升级 T-33 · 沿 cqsc-ui-panels take 全装修 plan):
    ///   1. Visible = true 的 Control 收入 · 其余节点不收但继续 descend
    ///   2. TabContainer 只收 CurrentTab 的 tab content 及其后代
    ///   3. 超过 maxDepth 停止.</summary>
    static void CollectChildRects(Node parent, List<(string, Rect2, Control)> outList, int depth, int maxDepth)
    {
        // Depth 0 is the panel's children, so with maxDepth 6 the deepest nodes collected are
        // seven levels below the panel.
        if (depth > maxDepth) return;
        if (parent is ScrollContainer) return;  // ScrollContainer 子可能 ScrollIgnore · 跳过 rect 检测

        // TabContainer:只覆盖当前 tab · Visible=false 的是隐藏 tab
        var tc = parent as TabContainer;
        if (tc != null)
        {
            int currentIdx = tc.CurrentTab;
            // CurrentTab can be -1 when there are no tabs; the range check stops GetTabControl
            // from being called with an invalid index.
            if (currentIdx >= 0 && currentIdx < tc.GetTabCount())
            {
                var tabControl = tc.GetTabControl(currentIdx);
                if (tabControl != null)
                {
                    outList.Add((tabControl.Name, tabControl.GetGlobalRect(), tabControl));
                    CollectChildRects(tabControl, outList, depth + 1, maxDepth);
                }
            }
            return;  // TabContainer 自家后代 = 同 current tab content 已上收
        }

        foreach (var child in parent.GetChildren())
        {
            if (child is Control c && c.Visible)
            {
                outList.Add((c.Name, c.GetGlobalRect(), c));
                CollectChildRects(c, outList, depth + 1, maxDepth);  // 加深收沿子控件(沿 ClassicPanel.Body > VBox > Row > Label)
            }
            else
            {
                // Visible=false 或非 Control 节点本身不收 · 后代继续收
                CollectChildRects(child, outList, depth + 1, maxDepth);
            }
        }
    }

    static bool IsRectInside(Rect2 inner, Rect2 outer, float tolerance)
    {
        return inner.Position.X >= outer.Position.X - tolerance
            && inner.Position.Y >= outer.Position.Y - tolerance
            && inner.Position.X + inner.Size.X <= outer.Position.X + outer.Size.X + tolerance
            && inner.Position.Y + inner.Size.Y <= outer.Position.Y + outer.Size.Y + tolerance;
    }
}
