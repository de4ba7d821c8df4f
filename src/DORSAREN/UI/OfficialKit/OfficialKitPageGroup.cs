using Godot;
namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// 一个子页面在子场景 RVC 树中的一条映射记录。
/// </summary>
/// <param name="ScenePath">RVC 子场景路径，例如 "res://official-main-menu-rvc-materials/sub-scenes/daily-page.tscn"。</param>
/// <param name="NodeName">该页面子场景根节点名（与编辑器里 instance 节点名一致）。</param>
/// <param name="RectSpec">点击选中后预期的区域描述，例如 "A25:C53"。</param>
/// <param name="Title">可读标题，仅供日志与编辑器参考。</param>
public sealed record OfficialKitPageSlotSpec(
    string ScenePath,
    string NodeName,
    string RectSpec,
    string Title
);

/// <summary>
/// 页签组的源数据：选择器控件 + 独立按钮控件 + 页面映射。
/// </summary>
public sealed record OfficialKitPageGroupSpec(
    string SelectorControl,
    string[] ButtonControls,
    int InitialIndex,
    OfficialKitPageSlotSpec[] Pages
);
