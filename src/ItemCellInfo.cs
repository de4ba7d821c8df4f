using Godot;
using System;
using System.Text.Json;

/// <summary>
/// 物品格子信息（供 ItemCellArray 使用）
/// </summary>
public sealed record class ItemCellInfo(
    bool Filled = false,        // 是否有物品
    string Name = "",           // 物品名称
    string FallbackDesc = "",   // 备用描述（系统层补充的静态模板行：数值摘要 / 兼容旧版 SellDesc）
    string StackText = null,    // 堆叠数量文本
    string TypeText = null,     // 缩略类型文本（替代 desc.type 作为角标，如“武器/护腕”）
    string LevelText = null,    // 缩略等级文本（替代 desc.level 作为角标，如“1级”）
    string QualityText = null,  // 缩略品质文本（替代 desc.quality 作为角标，如“普通”，空串则隐藏）
    int Page = 0,               // 页
    int Slot = 0,               // 槽位索引
    bool Disabled = false,      // 是否禁用
    int Selection = 0,          // 选中状态：0=未选中, 1=选中, 2-4=其他状态
    bool Hidden = false,        // 是否隐藏
    ItemInstanceTooltip.Source TooltipSource = ItemInstanceTooltip.Source.None, // 悬浮提示数据源
    string FooterDesc = "",     // 悬浮底部说明（物品原始说明，show_item 回复末段）
    Texture2D IconOverride = null, // 自定义图标（覆盖WDF，用于技能叠层绘制）
    string HoverSkillName = null, // 悬浮该格时 ItemCellArray 发出 SkillHovered 信号携带的技能名
                                 // null = 不维护悬浮技能详情
    int WornPart = 0,           // 该物品装备在哪个装备栏格子，0=无
    JsonElement? TooltipInstance = null,    // 武功/装备实例数据（show_item 回复的 datalist 原始对象），null=走文本回退
    string DisplayName = null,              // 物品显示名，只用于界面显示，不参与任何物品身份/映射匹配
    bool Locked = false,                    // 是否锁定
    string OverlayWdf = null,               // cookicon叠加底：底色贴图WDF（不含Wdf前缀，如"item","fs"）
    uint OverlayHash = 0,                   // cookicon叠加底：底色贴图hash
    bool BlackMask = false,                 // cookicon叠加黑边抹除
    string CoverWdf = null,                 // itexture覆盖层：贴图WDF（不含Wdf前缀，如"item","itemui"）
    uint CoverHash = 0,                     // itexture覆盖层：贴图hash
    long Uid = 0,                           // 稳定格物品uid（<=0=未知/填充格）
    string OverlaySpec = null,              // 宿主自定义叠加图 spec
    string CoverSpec = null,                // 宿主自定义覆盖层 spec
    bool IsQuestItem = false,               // 任务道具视觉掩膜
    int ItemId = 0,                         // 物品id（0=未知）
    bool? IsStackableOverride = null,       // 堆叠判定覆盖：null=走本地判定
    bool IsStockBadge = false,              // 期限角标
    Func<object> CustomTooltipFactory = null, // 悬浮自定义工厂，null=使用默认悬浮
    bool Bound = false,                      // 是否绑定
    bool PreferFallbackDesc = false);        // 悬浮说明是否优先使用备用描述
