/*
 * Shows five identical IconButtons in a row, each under a caption, on a translucent dark
 * background panel. _Ready places every caption and button at an absolute position computed from
 * the layout constants. Each button except the first gets a different visual state: a brighter
 * tint, an accent tint, disabled, or flashing. PANEL_W and PANEL_H give the size this layout
 * needs.
 */
using Godot;

/// <summary>
/// 开发者按钮预览面板:
/// 横向 5 组(每组:按钮名称标签 + 按钮),全部使用 IconButton,
/// 用于直观对比「默认 / hover / pressed / disabled / blink」五态的差异。
/// 本类仅负责展示,不接业务交互。
/// </summary>
public partial class IconButtonPreview : Control
{
	const int BTN_SIZE = 40;
	const int BTN_GAP = 8;
	const int PAD = 8;
	const int LABEL_H = 16;
	const int LABEL_GAP = 4;
	const int GROUP_W = BTN_SIZE;
	const int GROUP_H = LABEL_H + LABEL_GAP + BTN_SIZE;
	const int GROUPS = 5;

	/// <summary>
	/// Width is 8·2 + 5·40 + 4·8 = 248. Height is 8·2 + (16 + 4 + 40) = 76.
	/// </summary>
	public const int PANEL_W = PAD * 2 + GROUPS * GROUP_W + (GROUPS - 1) * BTN_GAP; // 248
	public const int PANEL_H = PAD * 2 + GROUP_H;                                    // 76

	static readonly string[] LABELS = { "默认", "悬停", "按下", "禁用", "闪烁" };

	public override void _Ready()
	{
		var bg = new Panel { Name = "PreviewBg" };
		bg.SetAnchorsPreset(LayoutPreset.FullRect);
		bg.MouseFilter = MouseFilterEnum.Ignore;
		ClassicPanelTemplate.ApplyPanelBg(bg, ClassicColorRules.With(ClassicColorRules.BLACK, 0.85f), ClassicColorRules.OUTLINE_DIM, 1, 4, 0, 0, "panel");
		AddChild(bg);

		for (int i = 0; i < GROUPS; i++)
		{
			// Each group is one button wide plus the gap, so group i starts at 8 + i·48. For
			// example, group 2 starts at x = 104.
			float gx = PAD + i * (GROUP_W + BTN_GAP);
			float gy = PAD;

			// The caption is size 14 and exactly as wide as the button below it.
			var cap = ClassicText.Body(LABELS[i], 14, HorizontalAlignment.Center, 0);
			cap.Position = new Vector2(gx, gy);
			cap.Size = new Vector2(GROUP_W, LABEL_H);
			AddChild(cap);

			// Every button uses the same icon text, so only the applied state differs between
			// groups.
			var btn = new IconButton("攻击");
			btn.Name = "PreviewBtn_" + LABELS[i];
			btn.Position = new Vector2(gx, gy + LABEL_H + LABEL_GAP);
			AddChild(btn);

			// 各组展示不同状态:
			// 0 默认 / 1 悬停(:hover 模拟)/ 2 按下(:pressed 模拟)/
			// 3 禁用 / 4 闪烁(SetFlashing)
			switch (i)
			{
				case 1: btn.Modulate = new Color(1.15f, 1.10f, 1.0f); break; // 悬停态:亮度提高模拟 hover
				case 2: btn.Modulate = ClassicColorRules.With(ClassicColorRules.ACCENT_BD, 1f); break; // 按下态:强调色模拟 pressed
				case 3: btn.SetDisabled(true);                            break; // 禁用态
				case 4: btn.SetFlashing(true);                            break; // 闪烁态
			}
		}
	}
}
