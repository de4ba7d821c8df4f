using System.Collections.Generic;

public class EncyclopediaItem
{
    public string Id;
    public string Name;
    public string SourceName;
    public string DevelopmentStatus;
    // 服务端 source_type
    public string SourceType;  // "auto_swap" / "story" / "npc" / "unobtainable"
    public string CastType;
    public string IconEmoji;
    public string IconKey;
    public int Level;
    public string LevelLabel;
    public string Tooltip;

    // 扩展字段（其他 Tab 为空或 0）
    public string SkillKind;   // "combat" | "skill" | "recipe"
    public string Parent;
    public string IconKind;    // "image" | "emoji" | "word"
    public string SubGroup;
    public string Part;        // 6 槽位枚举字符串（头/身/手/脚/饰/宠）
    public string UnlockTier;

    // 法术百科 metadata
    public bool HasLiupai;               // 流派字段
    public string TooltipBody;           // 法术详细描述
    public bool IconVerified;            // 图标是否已校验
}

public class EncyclopediaCategory
{
    public string Id;
    public string Name;
    public List<EncyclopediaItem> Items = new();
}
