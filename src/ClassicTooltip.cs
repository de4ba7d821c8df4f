// 经典 Tooltip：悬浮图标时显示的文字气泡，可跟随鼠标并防止越出视口。
//
// 尺寸：宽度取文字自然宽（上限 360 px 减两侧内边距），超宽时按该宽度换行后测高；
// 内边距 水平 8 px / 垂直 6 px，字号 16。

using Godot;

/// <summary>
/// ClassicTooltip —— 悬浮图标的文字气泡窗（背景 Panel + 自动换行 Label）。
/// </summary>
public partial class ClassicTooltip : Control
{
	[Export] public string Text { get; set; } = "";   // 提示文本
	[Export] public bool FollowMouse { get; set; } = true;
	private Panel _bg;
	private Label _label;
	/// <summary>
	/// Show stores the anchor and Hide clears it, but _Process places the bubble from the mouse
	/// position alone, so the anchor has no effect on where it appears.
	/// </summary>
	private Control _anchor;  // 调用方传入的锚点

	public override void _Ready()
	{
		MouseFilter = MouseFilterEnum.Ignore;
		// The bubble starts hidden and only Show makes it visible; ZIndex 997 draws it above
		// sibling canvas items with a lower z.
		ZIndex = 997; Visible = false;
		_bg = new Panel { MouseFilter = MouseFilterEnum.Ignore };
		_bg.SetAnchorsPreset(LayoutPreset.FullRect);
		_bg.AddThemeStyleboxOverride("panel", ClassicTooltipFrame.MakeStyleBox(8, 6));
		AddChild(_bg);
		_label = new Label
		{
			Text = Text,
			MouseFilter = MouseFilterEnum.Ignore,
			AutowrapMode = TextServer.AutowrapMode.WordSmart
		};
		_label.SetAnchorsPreset(LayoutPreset.FullRect);
		// The label is inset by the same 8 px horizontal and 6 px vertical padding that Show adds
		// around the measured text, so the wrapped text fits the computed box.
		_label.OffsetLeft = 8; _label.OffsetTop = 6; _label.OffsetRight = -8; _label.OffsetBottom = -6;
		_label.AddThemeColorOverride("font_color", ClassicColorRules.WHITE);
		_label.AddThemeFontSizeOverride("font_size", 16);
		AddChild(_label);
	}

	public void Show(Control anchor, string text = null)
	{
		_anchor = anchor;
		// Passing null keeps the previous Text.
		if (text != null) Text = text;
		if (_label != null) _label.Text = Text;
		int padH = 8;
		int padV = 6;
		int textSize = 16;
		// 文字区最大宽度（气泡上限 360 px）
		float maxW = 360 - padH * 2;
		var font = _label.GetThemeFont("font");
		// 文本自然宽（单行不换行）
		float naturalW = font != null
			? font.GetStringSize(Text, HorizontalAlignment.Left, -1, textSize).X
			: Text.Length * textSize;
		// Long text is capped at 344 px (360 minus 2×8); for example, a natural width of 500 gives
		// textW 344, and the height below is measured wrapped at 344.
		float textW = Mathf.Min(naturalW, maxW);
		// 按实际宽度换行后的文字高
		float textH = font != null
			? font.GetMultilineStringSize(Text, HorizontalAlignment.Left, textW, textSize).Y
			: textSize + 4;
		// Example: textW 120.3 and textH 22 give a size of (121+16, 22+12) = (137, 34).
		var size = new Vector2(Mathf.Ceil(textW) + padH * 2, Mathf.Ceil(textH) + padV * 2);
		this.CustomMinimumSize = size;
		this.Size = size;
		Visible = true;
		GameLog.D($"[ClassicTooltip] Show · '{Text}' · natural={naturalW:F0} w={textW:F0} h={textH:F0} size={size}");
	}

	public void Hide()
	{
		Visible = false;
		_anchor = null;
	}

	public override void _Process(double delta)
	{
		if (!Visible || !FollowMouse)
			return;

		var mousePos = GetGlobalMousePosition();
		var viewport = GetViewport().GetVisibleRect().Size;
		var pos = mousePos + new Vector2(16, 16);
		// 防越界
		if (pos.X + Size.X > viewport.X)
			pos.X = mousePos.X - Size.X - 4;
		if (pos.Y + Size.Y > viewport.Y)
			pos.Y = mousePos.Y - Size.Y - 4;
		GlobalPosition = pos;
	}
}
