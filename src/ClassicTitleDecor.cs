// 经典-窗口标题装饰
// 窗口标题装饰由「装饰 WAS + 叠在上方的文字」构成：各档 WAS 是不同宽度的装饰条。
// TitleText 随窗口标题动态变化，故采用「背景装饰 + Label」组合而非整图文字，
// 文字通过 Label 居中渲染。
//
// 选型（装饰序号 idx ∈ [1, 10]）：
//   idx = clamp( ceil( (width(title, 普通字体 20pt) − 20) / 16 ), 1, 10 )
// 把 idx 当「档位索引」：用宽度反求档位并钳到 [1,10]（短标题 1 档、超长 10 档）。
//
// 调用方式：Bind(idx, title) 外部指定档位；BindByText(title) 按宽度自动选档。
using Godot;

/// <summary>
/// 窗口标题装饰：装饰贴图 + 居中标题文字。
/// </summary>
public partial class ClassicTitleDecor : Control
{
	// 数据属性（导出 · 绑定友好）
	[Export] public int DecorIndex { get; set; } = 4;        // 装饰序号（对应 窗口标题_{idx}.was）
	[Export] public string TitleText { get; set; } = "";     // 窗口标题文字（背景装饰上叠的文字）

	// 子节点
	private TextureRect _decor;
	private Label _label;

	// 档位范围与宽度参数
	private const int VARIANT_MIN = 1;
	private const int VARIANT_MAX = 10;
	/// <summary>
	/// Band widths are 60 + 16·(idx−1): band 1 is 60 px and band 10 is 204 px.
	/// </summary>
	private const int VARIANT_W0 = 60;   // 档 1 宽 = 60 px
	private const int VARIANT_STEP = 16; // 每档递增 16 px

	// 标题文字旁留给装饰盖的宽度
	private const int CAP_MARGIN = 40;

	public Label Label => _label;

	public override void _Ready()
	{
		// Neither the root nor its children take mouse input, so clicks pass through to the window
		// behind.
		MouseFilter = MouseFilterEnum.Ignore;

		// 装饰贴图
		_decor = new TextureRect
		{
			MouseFilter = MouseFilterEnum.Ignore,
			StretchMode = TextureRect.StretchModeEnum.KeepCentered,
		};
		_decor.SetAnchorsPreset(LayoutPreset.FullRect);
		AddChild(_decor);

		// 文字 Label（叠在装饰之上，占满根节点）
		_label = new Label
		{
			Name = "TitleLabel",
			MouseFilter = MouseFilterEnum.Ignore,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
		};
		_label.SetAnchorsPreset(LayoutPreset.FullRect);
		_label.AddThemeColorOverride("font_color", ClassicColorRules.PANEL_SUBTITLE);
		ClassicFontRegistry.ApplyFont(_label, ClassicFontRegistry.普通字体);
		_label.AddThemeFontSizeOverride("font_size", 20); // 普通字体 20pt
		AddChild(_label);

		Refresh();
		GameLog.D($"[ClassicTitleDecor] _Ready · idx={DecorIndex} · text='{TitleText}'");
	}

	/// <summary>按标题宽度自动选档并绑定标题</summary>
	public void BindByText(string title)
	{
		DecorIndex = PickIndex(title);
		TitleText = title ?? "";
		Refresh();
	}

	/// <summary>外部直接指定档位（越界钳到 [1,10]）</summary>
	public void Bind(int decorIndex, string title)
	{
		DecorIndex = Mathf.Clamp(decorIndex, VARIANT_MIN, VARIANT_MAX);
		TitleText = title ?? "";
		Refresh();
	}

	/// <summary>
	/// 选档：idx = clamp(ceil((width(title,普通字体20pt) − 20) / STEP), 1, 10)。
	/// 空标题 → 1，标题越宽档位越高，最高 10。
	/// </summary>
	public static int PickIndex(string title)
	{
		if (string.IsNullOrEmpty(title))
			return VARIANT_MIN;
		// 文字实测宽（普通字体 20pt；无字体时按每字 20 px 估算）
		var font = ClassicFontRegistry.GetFont(ClassicFontRegistry.普通字体);
		float textW = font != null
			? font.GetStringSize(title, HorizontalAlignment.Left, -1, 20).X
			: title.Length * 20;
		// Example: a 100 px title gives ceil((100−20)/16) = 5. A title of 20 px or less gives 0 or
		// below and is clamped up to 1.
		int idx = Mathf.CeilToInt((textW - 20) / VARIANT_STEP);
		return Mathf.Clamp(idx, VARIANT_MIN, VARIANT_MAX);
	}

	private void Refresh()
	{
		// Refresh can run before _Ready has built the children (via Bind or BindByText). In that
		// case it does nothing, and _Ready calls it again.
		if (_decor == null)
			return;

		// 装饰 WAS 加载 + Texture 赋值
		var res = ClassicAssetLoader.LoadWas($"res://client/assets/经典风格/装饰/窗口标题_{DecorIndex}.was");
		if (res.Valid)
		{
			// Only the first frame of the first direction is used; the strip is static.
			_decor.Texture = res.Frames[0, 0];
			// 宽度 = max(WAS 固有宽, 实测字宽 + CAP_MARGIN + 余量 64)
			float textW = MeasureTextWidth(TitleText);
			// The strip never shrinks below the texture's own width. It widens when text plus caps
			// plus 64 px exceeds it, so long titles still fit even at band 10.
			float totalW = Mathf.Max(res.Width, textW + CAP_MARGIN + 64f);
			CustomMinimumSize = new Vector2(totalW, res.Height);
		}
		// The label text is set even when the texture fails to load, so the title still shows
		// without decoration.
		_label.Text = TitleText ?? "";
	}

	// 普通字体 20pt 实测文字宽
	private static float MeasureTextWidth(string title)
	{
		if (string.IsNullOrEmpty(title))
			return 0f;
		var font = ClassicFontRegistry.GetFont(ClassicFontRegistry.普通字体);
		if (font == null)
			return title.Length * 20;
		return font.GetStringSize(title, HorizontalAlignment.Left, -1, 20).X;
	}
}
