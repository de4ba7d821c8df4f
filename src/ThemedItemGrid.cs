using System;
using Godot;

/// <summary>
/// 物品显示数据
/// </summary>
public record ItemSlotData(
    string IconPath = null,
    string StackText = null,
    string LevelText = null,
    BadgeType Badge = BadgeType.None,
    bool Disabled = false
)
{
    /// <summary>
    /// 空槽位
    /// </summary>
    public static readonly ItemSlotData Empty = new ItemSlotData();
}

/// <summary>
/// 卡片数据
/// </summary>
public class CardData
{
    /// <summary>图标路径</summary>
    public string IconPath;
    /// <summary>标题</summary>
    public string Title;
    /// <summary>标题颜色</summary>
    public Color? TitleColor;
    /// <summary>描述</summary>
    public string Description;
    /// <summary>星级</summary>
    public int? StarLevel;
    /// <summary>奖励物品列表</summary>
    public ItemSlotData[] RewardItems;
    /// <summary>次要信息</summary>
    public string SecondaryInfo;
    /// <summary>按钮文字</summary>
    public string ButtonText;
    /// <summary>按钮点击回调</summary>
    public Action OnButtonClick;
    /// <summary>状态标记</summary>
    public BadgeType StatusBadge;
}
