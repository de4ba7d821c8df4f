// 经典 Tooltip 边框：基础面板样式 + 按装备品质叠加的 9 宫格底图。

using Godot;

/// <summary>
/// Builds tooltip backgrounds from a shared base style plus an optional quality-colored nine-patch
/// overlay.
/// </summary>
public static class ClassicTooltipFrame
{
	// 品质底图 9 宫格四边边距（px）
	public const int NINE_PATCH = 12;

	/// <summary>装备品质 → tooltip 9 宫格底图 WAS。普通=null；优秀绿/稀有蓝/传说橙/神话红。</summary>
	private static string RarityWas(string quality)
		=> quality switch
		{
			"优秀" => "res://client/assets/经典风格/9宫格背景/装备品质_绿底.was",
			"稀有" => "res://client/assets/经典风格/9宫格背景/装备品质_蓝底.was",
			"传说" => "res://client/assets/经典风格/9宫格背景/装备品质_橙底.was",
			"神话" => "res://client/assets/经典风格/9宫格背景/装备品质_红底.was",
			_ => null
		};

	/// <summary>
	/// Padding is passed straight through to the shared "tooltip" style.
	/// </summary>
	public static Godot.StyleBoxTexture MakeStyleBox(int padH = 8, int padV = 6)
		=> ClassicPanelTemplate.NativeClassicStyle("tooltip", padH, padV);

	/// <summary>品质 9 宫格底图 Overlay。普通品质或加载失败返回 null；否则返回占满父节点的 NinePatchRect。</summary>
	public static NinePatchRect MakeRarityOverlay(string quality)
	{
		string path = RarityWas(quality);
		// Any quality other than the four listed, including null, gets no overlay.
		if (path == null) return null;
		var res = ClassicAssetLoader.LoadWas(path);
		// A load failure logs a warning and returns null, the same as a plain quality.
		if (!res.Valid) { GameLog.W("[ClassicTooltipFrame] 品质底图加载失败 · " + path); return null; }
		var overlay = new NinePatchRect
		{
			Texture = res.Frames[0, 0],
			PatchMarginLeft = NINE_PATCH, PatchMarginRight = NINE_PATCH,
			PatchMarginTop = NINE_PATCH, PatchMarginBottom = NINE_PATCH,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		// The overlay fills its parent only after the caller adds it as a child.
		overlay.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		return overlay;
	}
}
