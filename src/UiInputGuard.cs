/*
 * Asks the main SceneTree's root viewport which Control is under the pointer, to tell hovers over
 * regular UI apart from world input.
 */
using Godot;

public static class UiInputGuard
{
	/// <summary>
	/// Any control carrying this meta key, whatever its value, counts as world input.
	/// </summary>
	public const string WorldSurfaceMeta = "world_input_surface";

	/// <summary>
	/// 当前是否悬停在常规(可交互)UI 上。
	/// SubViewportContainer 与标记了 world_input_surface 的控件视为世界输入区域,不算悬停 UI。
	/// </summary>
	public static bool IsPointerOverUI()
	{
		// A main loop that is not a SceneTree gives null here, so both checks return false.
		var tree = Engine.GetMainLoop() as SceneTree;
		var hovered = tree?.Root?.GuiGetHoveredControl();
		if (hovered == null)
			return false;
		if (hovered is SubViewportContainer)
			return false;
		if (hovered.HasMeta(WorldSurfaceMeta))
			return false;
		return true;
	}

	/// <summary>
	/// 当前悬停点是否就在 owner 节点或 owner 的后代上。
	/// </summary>
	public static bool IsHoverWithin(Control owner)
	{
		if (owner == null || !owner.IsInsideTree())
			return false;
		var tree = Engine.GetMainLoop() as SceneTree;
		var hovered = tree?.Root?.GuiGetHoveredControl();
		if (hovered == null)
			return false;
		// IsAncestorOf also covers indirect descendants.
		return hovered == owner || owner.IsAncestorOf(hovered);
	}
}
