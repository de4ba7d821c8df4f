/*
 * Builds the classic-style window frame for a BasePanel and sizes that panel to fit its content.
 * Build attaches the shell to the panel. _Ready then creates the rounded clip, the background, the
 * title bar, the Body margin and the Content VBox. ApplyNativeClassicAppearance then swaps the
 * background and title for slices driven by the native classic settings, and
 * ArrangeNativeClassicTitle positions them. The refit paths run FitPanel deferred, guarded by one
 * flag each, then SyncBackgroundNow. The full refit also centres the panel on the game area, while
 * the size-only refit leaves its Position untouched.
 */
using System;
using System.Linq;
using System.Text.Json;
using Godot;

/// <summary>
/// 弹窗壳.
/// 隐藏 panel 里的 TierBackground + TierBorderOverlay (底/内框), 改用原经典整窗背景 (window)
/// + 标题外框 (header) + 标题底板 (title) + 关闭钮 (close)。
///
/// 通用壳保持窄: 标题条 + 关闭钮 + 内容区。
/// 本类只管"自身根节点外壳", 不持有业务回调之外的状态; 尺寸按内容自适应后居中。
/// </summary>
public partial class ClassicPanelShell : Control {
	/// <summary>
	/// Fixed height of the title row inside RootVBox, so FitPanel always counts at least this much
	/// above Body.
	/// </summary>
	public const int TITLE_BAR_H = 32;
	public const int CLOSE_BTN_SIZE = 16;
	// 圆角裁切半径
	private const int PANEL_CORNER_RADIUS = 6;

	public Control BgLayer {
		get;
		private set;
	}
	public Control TitleBar {
		get;
		private set;
	}
	public ClassicTitleDecor TitleDecor {
		get;
		private set;
	}
	public Label TitleLabel {
		get;
		private set;
	}
	public ClassicButton CloseButton {
		get;
		private set;
	}
	public MarginContainer Body {
		get;
		private set;
	}
	public VBoxContainer Content {
		get;
		private set;
	}
	public VBoxContainer RootVBox {
		get;
		private set;
	}

	/// <summary>
	/// 按 Root<VBox>.GetCombinedMinimumSize + panel.FixedSize 给 panel 打 CustomMinimumSize,
	/// 让壳一路撑到内容所需宽高；上下左右留 20px 边距。
	/// 同时扫描 TabContents (若设置) 的最大尺寸, 避免切页撑开/缩小.
	/// </summary>
	private BasePanel _panel;
	/// <summary>
	/// Set while a deferred AutoFitAndCenter is pending, so repeated ScheduleAutoFit calls in one
	/// frame run it only once.
	/// </summary>
	private bool _autoFitScheduled;
	/// <summary>
	/// Assigned by the owning panel after Build, and read only by FitPanel; null entries are
	/// skipped.
	/// </summary>
	public Control[] TabContents;

	/// <summary>
	/// 强制按内容重撑尺寸 (CustomMinimumSize / Size)；_Ready 已自动触发一轮,
	/// 仅新数据到位时调。
	/// </summary>
	public void FitPanel(BasePanel panel) {
		// RootVBox is created in _Ready, so calling this before the shell enters the tree does
		// nothing.
		if (RootVBox == null) return;
		// 锚点改左上, 由 Position 定位
		panel.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
		// 防御: 量尺寸前先摘除待删节点, 杜绝 dangling Node* 崩引擎。
		PurgeQueuedForDeletion(RootVBox);
		// 最小尺寸 = RootVBox 所需 (标题条 + 内容区).
		var min = RootVBox.GetCombinedMinimumSize();
		// TitleBar 下的子 Container 也纳入量测, 避免标题被裁.
		if (TitleBar != null) {
			// Title children are absolutely anchored rather than laid out by RootVBox, so their
			// widths would not otherwise reach the combined minimum.
			foreach (Node tn in TitleBar.GetChildren()) {
				if (tn is Container tc) {
					float tw = tc.GetCombinedMinimumSize().X;
					min.X = Mathf.Max(min.X, tw);
				}
			}
		}
		// 切页: 量全部 TabContents, 按最大切页与可见切页的差值补足, 避免切页时窗体撑开/缩小
		if (TabContents != null && TabContents.Length > 0) {
			// For example, tabs measuring (300,200) and (250,150) with only the second visible
			// give an extra of (50,50), so the window already has room for the larger tab.
			Vector2 maxTab = Vector2.Zero;
			Vector2 visTab = Vector2.Zero;
			foreach (var tc in TabContents) {
				if (tc == null) continue;
				var tm = tc.GetCombinedMinimumSize();
				maxTab = new Vector2(Mathf.Max(maxTab.X, tm.X), Mathf.Max(maxTab.Y, tm.Y));
				if (tc.Visible) visTab = new Vector2(Mathf.Max(visTab.X, tm.X), Mathf.Max(visTab.Y, tm.Y));
			}
			// Clamped at zero so a visible tab that is larger than the recorded maximum never
			// shrinks min.
			float extraX = Mathf.Max(0, maxTab.X - visTab.X);
			float extraY = Mathf.Max(0, maxTab.Y - visTab.Y);
			min.X += extraX;
			min.Y += extraY;
			GameLog.D($"[ClassicPanelShell·TabFit] {panel.Name} maxTab={maxTab} visTab={visTab} extra=({extraX},{extraY}) → min={min}");
		}
		// 面板声明固定尺寸 (panel.FixedSize) 则作 min 下限
		if (panel.FixedSize.X > 0) min.X = Mathf.Max(min.X, panel.FixedSize.X);
		if (panel.FixedSize.Y > 0) min.Y = Mathf.Max(min.Y, panel.FixedSize.Y);
		// 限制最大尺寸: 保证四周有 20px 空白边距
		min.X = Mathf.Min(min.X, UIManager.GAME_W - 40);
		min.Y = Mathf.Min(min.Y, UIManager.GAME_H - 40);
		// 最小保护: 极端小内容不应缩没标题/按钮
		min.X = Mathf.Max(min.X, 200);
		min.Y = Mathf.Max(min.Y, 100);
		// Both are set: CustomMinimumSize stops layout shrinking the panel, and Size applies the
		// change immediately.
		panel.CustomMinimumSize = min;
		panel.Size = min;
	}

	/// <summary>
	/// 递归摘除所有 IsQueuedForDeletion 的节点.
	/// 背景: QueueFree 只标记 deferred 删除, 节点仍在树上; GetCombinedMinimumSize
	/// 可能访问待删 Control 触发 SIGSEGV, 故量尺寸前先摘除.
	/// </summary>
	private static void PurgeQueuedForDeletion(Node root) {
		if (root == null) return;
		// GetChildren returns a snapshot array, so removing a child during the loop does not skip
		// siblings. A removed node is not descended into, and it is still freed by its pending
		// QueueFree.
		foreach (Node child in root.GetChildren()) {
			if (child.IsQueuedForDeletion()) {
				root.RemoveChild(child);
			} else {
				PurgeQueuedForDeletion(child);
			}
		}
	}

	/// <summary>
	/// Raised through the CloseButton OnClick handler wired in _Ready.
	/// </summary>
	public event System.Action OnCloseClicked;

	/// <summary>请求重算尺寸并居中 (panel 初始 !Visible 那一刻 _Ready 算的尺寸不可靠).</summary>
	public void RequestRefit() { ScheduleAutoFit(); }

	/// <summary>
	/// 只重算尺寸, 不动位置; 同一帧内的多次请求合并为一次 deferred 执行.
	/// </summary>
	private bool _sizeOnlyScheduled;
	/// <summary>
	/// Held so _Ready can bind the title text, since Build sets it before the shell enters the
	/// tree.
	/// </summary>
	private string _title;

	public void RequestRefitSizeOnly() {
		// Without a panel from Build there is nothing to size, and the flag merges repeated calls
		// into one deferred run.
		if (_sizeOnlyScheduled || _panel == null) return;
		_sizeOnlyScheduled = true;
		Callable.From(() => {
			_sizeOnlyScheduled = false;
			// The panel may have been freed between the request and the deferred call.
			if (_panel == null || !GodotObject.IsInstanceValid(_panel)) return;
			var before = _panel.Size;
			FitPanel(_panel);
			_panel.SyncBackgroundNow();
			GameLog.D($"[ClassicPanelShell·RefitSizeOnly] panel={_panel.Name} {before} → size={_panel.Size}(仅重撑·定位不动)");
		}).CallDeferred();
	}

	/// <summary>
	/// 构造器: 把壳附到 panel.
	/// 用法:
	///   var shell = ClassicPanelShell.Build(this, title: "右键 · 张三");
	///   shell.Content.AddChild(myContent);
	/// </summary>
	public static ClassicPanelShell Build(BasePanel panel, string title, System.Action onClose = null) {
		var shell = new ClassicPanelShell {
			_title = title,
			_panel = panel,
		};
		// Build wires the optional onClose handler to OnCloseClicked.
		if (onClose != null) shell.OnCloseClicked += onClose;
		// 直接挂 panel 根节点
		panel.AddChild(shell);
		return shell;
	}

	public override void _Ready() {
		// 壳自身不截取鼠标, 不拦邻面板点击.
		MouseFilter = MouseFilterEnum.Ignore;
		// 铺满父 panel.
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		// 圆角裁切: Panel + StyleBoxFlat 圆角 + ClipChildren, 裁掉底层矩形外露的角部
		var clipPanel = new Panel {
			Name = "RoundClip",
			MouseFilter = MouseFilterEnum.Ignore,
		};
		clipPanel.SetAnchorsPreset(LayoutPreset.FullRect);
		// Only mode draws children just inside the rounded stylebox shape and hides the panel's
		// own fill.
		clipPanel.ClipChildren = CanvasItem.ClipChildrenMode.Only;
		var clipSb = new StyleBoxFlat {
			BgColor = Godot.Colors.White,
			CornerRadiusTopLeft = 6,
			CornerRadiusTopRight = 6,
			CornerRadiusBottomLeft = 6,
			CornerRadiusBottomRight = 6,
		};
		clipPanel.AddThemeStyleboxOverride("panel", clipSb);
		AddChild(clipPanel);

		// 结构:
		//   RoundClip (ClipOnly, 圆角 6) — 圆角裁切
		//   ├─ BgLayer — 背景
		//   └─ Root (标题条 + Body)
		BgLayer = new ClassicNineSlice {
			WasPath = "res://client/assets/经典风格/9宫格背景/主背景_暖金九格.was",
			Mode = ClassicNineSlice.TileMode.Tile,
			// Ignore 让点击直达子容器, 背景不拦截.
			MouseFilter = MouseFilterEnum.Ignore,
		};
		BgLayer.SetAnchorsPreset(LayoutPreset.FullRect);
		clipPanel.AddChild(BgLayer);

		var root = new VBoxContainer {
			Name = "Root",
			MouseFilter = MouseFilterEnum.Ignore,
		};
		root.SetAnchorsPreset(LayoutPreset.FullRect);
		// Zero separation puts Body directly under the title bar with no gap.
		root.AddThemeConstantOverride("separation", 0);
		clipPanel.AddChild(root);
		RootVBox = root;

		// TitleBar: 顶格标题条, 固定高 TITLE_BAR_H.
		TitleBar = new Control {
			MouseFilter = MouseFilterEnum.Ignore,
			CustomMinimumSize = new Vector2(0, TITLE_BAR_H),
		};
		TitleBar.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		root.AddChild(TitleBar);

		// TitleBar 底层标题条横向拉伸
		var titleFillSlice = new ClassicNineSlice {
			WasPath = "res://client/assets/经典风格/9宫格背景/后置标题_横拉.was",
			Mode = ClassicNineSlice.TileMode.HStretch,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		titleFillSlice.SetAnchorsPreset(LayoutPreset.FullRect);
		TitleBar.AddChild(titleFillSlice);

		// TitleLabel 居中
		var titleFlex = ClassicPanelTemplate.VBox(-1);
		titleFlex.SetAnchorsPreset(LayoutPreset.FullRect);
		TitleBar.AddChild(titleFlex);

		TitleDecor = new ClassicTitleDecor { MouseFilter = MouseFilterEnum.Ignore };
		TitleDecor.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
		TitleDecor.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
		TitleDecor.BindByText(_title ?? "");
		titleFlex.AddChild(TitleDecor);
		TitleLabel = TitleDecor.Label;

		// 关闭按钮行: 左侧填充把按钮推到右侧
		var titleRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		titleRow.SetAnchorsPreset(LayoutPreset.FullRect);
		titleRow.AddThemeConstantOverride("separation", 0);
		TitleBar.AddChild(titleRow);
		var titlePad = new Control { MouseFilter = MouseFilterEnum.Ignore };
		titlePad.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		titleRow.AddChild(titlePad);
		CloseButton = new ClassicButton {
			WasPath = "res://client/assets/经典风格/按钮/关闭X_4帧.was",
			CustomMinimumSize = new Vector2(CLOSE_BTN_SIZE, CLOSE_BTN_SIZE),
			SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, // 在 titleRow 内垂直居中, 不拉伸
			BgPatchMargin = 0,
		};
		// The event is read at click time, so handlers added after _Ready still fire.
		CloseButton.OnClick += () => OnCloseClicked?.Invoke();
		titleRow.AddChild(CloseButton);
		// 右侧留 8px 边距
		var titleRightPad = new Control { MouseFilter = MouseFilterEnum.Ignore };
		titleRightPad.CustomMinimumSize = new Vector2(8, 0);
		titleRow.AddChild(titleRightPad);

		// Body: 内边距 左右 24 / 上下 18.
		Body = new MarginContainer {
			Name = "Body",
			MouseFilter = MouseFilterEnum.Ignore,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			SizeFlagsVertical = Control.SizeFlags.ExpandFill, // Body 拉伸填满 RootVBox 剩余高度
		};
		Body.AddThemeConstantOverride("margin_left", 24);
		Body.AddThemeConstantOverride("margin_right", 24);
		Body.AddThemeConstantOverride("margin_top", 18);
		Body.AddThemeConstantOverride("margin_bottom", 18);
		root.AddChild(Body);

		// Content: 业务内容 VBox, 子项间距 8
		Content = new VBoxContainer {
			MouseFilter = MouseFilterEnum.Ignore,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			SizeFlagsVertical = Control.SizeFlags.ExpandFill,
		};
		Content.AddThemeConstantOverride("separation", 8);
		Body.AddChild(Content);
		// 换成原经典窗体外观
		ApplyNativeClassicAppearance();
		// _Ready 时内容尺寸可能尚未确定 (面板内容稍后填充/重新布局), 再次 deferred 自适应.
		ScheduleAutoFit();
	}

	/// <summary>单次 deferred 自适应, 防止同一帧多次 FitPanel.</summary>
	private void ScheduleAutoFit() {
		// Also skips shells not created through Build, since FitPanel needs a panel.
		if (_autoFitScheduled || _panel == null) return;
		_autoFitScheduled = true;
		Callable.From(() => {
			_autoFitScheduled = false;
			if (_panel != null && GodotObject.IsInstanceValid(_panel)) AutoFitAndCenter();
		}).CallDeferred();
	}

	/// <summary>
	/// Size must be final before centring, because Position is computed from _panel.Size.
	/// </summary>
	private void AutoFitAndCenter() {
		FitPanel(_panel);
		// FitPanel 改了 panel 尺寸, 这里同步背景.
		_panel.SyncBackgroundNow();
		// 在游戏画面居中.
		_panel.Position = (new Vector2(UIManager.GAME_W, UIManager.GAME_H) - _panel.Size) / 2f;
	}

	public void SetTitle(string title) {
		_title = title;
		// After ApplyNativeClassicAppearance TitleDecor is null, so the else branch updates the
		// label and re-runs the native layout.
		if (TitleDecor != null) TitleDecor.BindByText(title);
		else if (TitleLabel != null) {
			TitleLabel.Text = title;
			ArrangeNativeClassicTitle();
		}
	}

	public static Control MakeSpacer() => new Control { MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(0, 4) };

	public void ApplyNativeClassicAppearance() {
		JsonElement settings = ClassicPanelTemplate.NativeClassicSettings;
		// 隐藏 panel 自带的底/内框
		foreach (var child in _panel.GetChildren()) {
			// Matched by node name, and only among direct children of the panel.
			if (child is Control childCtrl && (childCtrl.Name == "TierBackground" || childCtrl.Name == "TierBorderOverlay"))
				childCtrl.Hide();
		}
		// 取消圆角裁切, 换掉旧背景
		var clipPanel = (Panel)BgLayer.GetParent();
		clipPanel.ClipChildren = CanvasItem.ClipChildrenMode.Disabled;
		ClassicPanelTemplate.ApplyStylebox(clipPanel, new StyleBoxEmpty());
		clipPanel.RemoveChild(BgLayer);
		BgLayer.QueueFree();
		// 原经典整窗背景
		BgLayer = ClassicPanelTemplate.MakeNativeClassicSlice("window");
		BgLayer.Name = "NativeClassicWindowFrame";
		clipPanel.AddChild(BgLayer);
		// Moved to index 0 so the window frame draws beneath Root.
		clipPanel.MoveChild(BgLayer, 0);
		BgLayer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		// 标题与关闭钮直接挂到 TitleBar
		TitleLabel.Reparent(TitleBar, false);
		CloseButton.Reparent(TitleBar, false);
		// 清掉 TitleBar 上其余旧节点
		foreach (var child in TitleBar.GetChildren().Where(x => x != TitleLabel && x != CloseButton))
		{
			TitleBar.RemoveChild(child);
			child.QueueFree();
		}
		TitleDecor = null;
		// 字号取自经典设置
		TitleLabel.AddThemeFontSizeOverride("font_size", settings.GetProperty("font_size").GetInt32());
		TitleLabel.SetAnchorsAndOffsetsPreset(LayoutPreset.TopLeft);
		TitleLabel.VerticalAlignment = VerticalAlignment.Top;
		CloseButton.Load(ClassicPanelTemplate.NativeClassicPath("close"));
		CloseButton.SetMeta("native_classic_role", "close");
		var closeSize = ClassicPanelTemplate.NativeClassicAsset("close");
		int closeW = closeSize.GetProperty("width").GetInt32(), closeH = closeSize.GetProperty("height").GetInt32();
		CloseButton.CustomMinimumSize = new Vector2(closeW, closeH);
		// Size is set as well because the button now sits in a plain Control, where no container
		// applies its minimum size.
		CloseButton.Size = CloseButton.CustomMinimumSize;
		// 标题外框 (header) 在底, 标题底板 (title) 叠其上
		_nativeHeader = ClassicPanelTemplate.MakeNativeClassicSlice("header");
		_nativeTitlePlate = ClassicPanelTemplate.MakeNativeClassicSlice("title");
		TitleBar.AddChild(_nativeHeader);
		// Header at index 0 and plate at index 1 keep both slices under the label and button added
		// earlier.
		TitleBar.MoveChild(_nativeHeader, 0);
		TitleBar.AddChild(_nativeTitlePlate);
		TitleBar.MoveChild(_nativeTitlePlate, 1);
		// The layout depends on the title bar width and the label width, so it is redone whenever
		// either changes.
		TitleBar.Resized += ArrangeNativeClassicTitle;
		TitleLabel.MinimumSizeChanged += ArrangeNativeClassicTitle;
		ArrangeNativeClassicTitle();
		GameLog.I($"[NativeClassicShell] title={_title}; original TCP window/header/title/close applied");
	}

	// 按经典设置摆放标题外框、标题底板、标题文字与关闭钮.
	private ClassicNineSlice _nativeHeader, _nativeTitlePlate;
	private void ArrangeNativeClassicTitle() {
		JsonElement settings = ClassicPanelTemplate.NativeClassicSettings;
		float w = TitleBar.Size.X;
		JsonElement titleAdjust = settings.GetProperty("title_adjust");
		// 底板宽: 取文字宽与 title_width 的较大者, 加调整值, 不超过标题条宽减两侧边距
		float baseLabelW = TitleLabel.GetMinimumSize().X;
		// Plate width takes the larger of the text width and title_width, adds title_adjust[0],
		// raises the result to at least title_adjust[1], and caps it at the bar width minus twice
		// title_adjust[5]. For example, with text 60, title_width 100, adjust 20 and a 400-wide
		// bar with margin 10, the plate is 120 wide.
		float fallbackTitleW = Mathf.Max(baseLabelW, settings.GetProperty("title_width").GetInt32());
		float titleW = Mathf.Max(fallbackTitleW + titleAdjust[0].GetInt32(), titleAdjust[1].GetInt32());
		float plateW = Mathf.Min(titleW, w - titleAdjust[5].GetInt32() * 2);
		// 标题外框
		JsonElement headerPos = settings.GetProperty("header_position");
		_nativeHeader.Position = new Vector2(headerPos[0].GetInt32(), headerPos[1].GetInt32());
		JsonElement headerAsset = ClassicPanelTemplate.NativeClassicAsset("header");
		// Width is kept at least 1 so a bar narrower than the adjustment still yields a valid
		// slice.
		_nativeHeader.Size = new Vector2(Mathf.Max(1, w - titleAdjust[3].GetInt32()), headerAsset.GetProperty("height").GetInt32());
		// 标题底板水平居中
		_nativeTitlePlate.Position = new Vector2((w - plateW) / 2f, settings.GetProperty("plate_y").GetInt32());
		_nativeTitlePlate.Size = new Vector2(Mathf.Max(1, plateW), ClassicPanelTemplate.NativeClassicAsset("title").GetProperty("height").GetInt32());
		// 标题文字: 横向占满标题条, 纵向偏移取自设置
		TitleLabel.Position = new Vector2(0, titleAdjust[4].GetInt32());
		// The label spans the full bar width, so horizontal centring comes from its own alignment.
		TitleLabel.Size = new Vector2(w,
			TitleLabel.GetMinimumSize().Y);
		// 关闭钮相对 TitleBar 右缘定位
		JsonElement close = settings.GetProperty("close");
		// The X position is measured from the right edge of the bar, so a negative close[1] places
		// the button inside it.
		CloseButton.Position = new Vector2(w + close[1].GetInt32(), close[2].GetInt32());
	}

}
