/*
 * Holds the per-instance state of the dialogue bar node and the static lookup data it shares. The
 * instance fields cover the backlog and the set of seen line keys, the current flow, line and
 * voice keys, the current speaker and body text, and display settings kept as plain strings.
 * Further fields hold the lists for choice options and the values for choice countdowns, emotion
 * style and annotations. The static fields hold the nine-slice patch margins, two case-insensitive
 * dictionaries that map speaker names and npc keys to portrait aliases and display names, and a
 * compiled regex for inline position tags. No methods are declared here, so each field keeps the
 * initializer shown until other members of the class change it.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.ContentProcess;

namespace Lordemex.Client.ContentPlay;

/// <summary>
/// 剧情对话条。
/// </summary>
public partial class ContentDialogueBar : Node
{
    #region Backlog & 控制按钮（RPGMAKER::CM_Design 参考）

    private readonly DialogueBacklogBuffer _backlog = new(200);
    /// <summary>
    /// Ordinal comparison matches keys by exact UTF-16 code units, so keys that differ only in case
    /// or Unicode normalization count as different entries. Adding a key that is already present
    /// leaves the set unchanged.
    /// </summary>
    private readonly HashSet<string> _seenLineKeys = new(StringComparer.Ordinal);
    private readonly List<string> _optionDisplayLabels = new();
    /// <summary>
    /// Readonly fixes only the list reference, not its contents, so this list must be filled and
    /// cleared in place rather than replaced with a new one.
    /// </summary>
    private readonly List<Control> _backlogRowNodes = new();

    // 当前流 / 行上下文（用于 backlog 录入与 VO）
    private string _currentFlowId = string.Empty;


    /// <summary>
    /// Starts as an empty string rather than null, so string calls on it need no null check before
    /// any line has been set.
    /// </summary>
    private string _currentLineKey = string.Empty;





    private string _currentVoKey = string.Empty;
    private string _speakerText = "";

    /// <summary>
    /// Empty until set, like the other text fields here, so comparisons and concatenation against
    /// it work on the very first use.
    /// </summary>
    private string _runId = "";
    private string _bodyText = "";
    private string _style = "window";
    private string _position = "bottom";
    private double _portraitFrames = 15;
    private string _cancelPolicy = "reject";

    /// <summary>
    /// These option collections are all readonly references created empty. Code that changes one
    /// changes it in place, and any code that reads them by a shared index needs them to keep the
    /// same count.
    /// </summary>
    private readonly List<string> _optionIds = new();
    private readonly List<OfficialButton> _optionRows = new();
    private readonly List<OfficialNineSlice> _optionSelectBgs = new();
    private readonly List<RichTextDisplay> _optionTexts = new();
    private readonly List<bool> _optionHighlights = new();
    private readonly List<bool> _optionUnlocked = new();
    private readonly List<int> _optionBaseColorRgbs = new();

    /// <summary>
    /// The value -1 is below the first valid list index of 0, so as a start value it cannot address
    /// any element of the option lists.
    /// </summary>
    private int _hovered = -1;
    private string _plainRevealText = "";
    private float _choiceEmojiSec = 0.1f;

    // ── 情绪与批注
    private string _emotionStyle = "normal";
    private string _activeRedAnnotation = "";
    private string _activeAnnotationSeal = "none";

    // ── 选择倒计时
    /// <summary>
    /// The threshold is in seconds and shares units with _choiceTimeoutRemain.
    /// </summary>
    private float _incenseWarnSec = 2.5f;
    /// <summary>
    /// Stored as a plain string, like the style and position settings above, so a misspelled value
    /// is not caught at compile time and only shows in how other code reacts to it.
    /// </summary>
    private string _choiceTimeoutStyle = "bar";
    private string _choiceTimeoutLabel = "";



    /// <summary>
    /// Static readonly, so every instance shares one copy, which is set once when the type is
    /// initialised. Vector4I is a value type, so each read yields a copy and the stored margins
    /// cannot be altered through the field.
    /// </summary>
    private static readonly Vector4I DialogueWindowPatch = new Vector4I(20, 9, 29, 17);
    /// <summary>
    /// Declared internal, unlike the other patch margins, so other types in the same assembly can
    /// read this one.
    /// </summary>
    internal static readonly Vector4I DialogueNameplatePatch = new Vector4I(24, 4, 24, 4);
    private static readonly Vector4I DialogueOptionSelectPatch = new Vector4I(24, 6, 48, 6);
    private static readonly Vector4I DialogueScrollTrackPatch = new Vector4I(2, 6, 2, 6);
    private static readonly Vector4I DialogueScrollThumbPatch = new Vector4I(2, 8, 2, 8);

    /// <summary>剧情对白人名 → Spine NPC/玩家 造型名（按顺序尝试）。</summary>
    private static readonly Dictionary<string, string[]> PortraitSpeakerAliasMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["李捕头"] = new[] { "官服NPC_造型_3032", "捕头李", "官服NPC_马副将", "衙役", "官服NPC_衙役", "官服NPC_守卫", "官服NPC_李将军" },
        ["王捕头"] = new[] { "衙役", "官服NPC_衙役", "官服NPC_守卫" },
        ["神秘老头"] = new[] { "老头", "官服NPC_老头", "酒店老板", "官服NPC_酒店老板" },
        ["茶肆掌柜"] = new[] { "酒店老板", "官服NPC_酒店老板", "客栈掌柜", "官服NPC_老头" },
        ["掌柜"] = new[] { "酒店老板", "官服NPC_酒店老板", "客栈掌柜" },
        ["禁军队长"] = new[] { "官服NPC_马副将", "官服NPC_天将", "天将", "官服NPC_守卫" },
        ["禁军队长·心魔"] = new[] { "官服NPC_马副将", "官服NPC_天将", "天将", "官服NPC_守卫" },
        ["渔夫"] = new[] { "官服NPC_渔夫", "虾兵", "老头" },
        ["飞贼"] = new[] { "强盗", "山贼" },
        ["雷黑子"] = new[] { "官服NPC_雷黑子", "雷黑子", "护卫" },
        ["鬼谷道士"] = new[] { "官服NPC_梦幻派对传送人", "道士", "官服NPC_道士", "官服NPC_造型_3045", "老头" },
        ["金凤族长"] = new[] { "凤凰", "进阶凤凰", "灵鹤", "官服NPC_玄珠灵仙" },
        ["金翼"] = new[] { "雷鸟人", "进阶雷鸟人", "凤凰", "灵鹤" },
        ["上古鹓鶵"] = new[] { "灵鹤", "进阶灵鹤", "凤凰", "官服NPC_玄珠灵仙" },
        ["玄珠灵仙"] = new[] { "官服NPC_玄珠灵仙", "玄珠灵仙", "灵鹤", "官服NPC_小龙女" },
        ["持国巡守"] = new[] { "官服NPC_持国巡守", "持国巡守", "进阶持国巡守", "官服NPC_天将" },
        ["上官丞相"] = new[] { "西梁国丞相", "官服NPC_西梁国丞相", "官服NPC_太监", "官服NPC_李将军" },
        ["马婆婆"] = new[] { "老太婆", "官服NPC_老太婆", "孙婆婆", "老头" },
        ["西梁女王"] = new[] { "官服NPC_西梁国国王", "西梁国国王", "官服NPC_造型_3099", "官服NPC_小龙女" },
        ["阿米国师·妖使"] = new[] { "阿米国师", "官服NPC_阿米国师", "官服NPC_造型_3076", "官服NPC_道士", "官服NPC_天将" },
        ["阿米国师"] = new[] { "阿米国师", "官服NPC_阿米国师", "官服NPC_造型_3076", "官服NPC_道士", "官服NPC_天将" },
        ["宫门女兵"] = new[] { "西梁国女兵", "官服NPC_西梁国女兵", "官服NPC_造型_3101", "官服NPC_天将", "官服NPC_守卫" },
        ["西梁女兵"] = new[] { "西梁国女兵", "官服NPC_西梁国女兵", "官服NPC_造型_3101", "官服NPC_天将", "官服NPC_守卫" },
        ["宫门西梁女兵"] = new[] { "西梁国女兵", "官服NPC_西梁国女兵", "官服NPC_造型_3101", "官服NPC_天将", "官服NPC_守卫" },
        ["子母河底密探"] = new[] { "官服NPC_守卫", "官服NPC_天将", "老头" },
    };

    /// <summary>剧情 npcKey → 展示名。</summary>
    private static readonly Dictionary<string, string> RoleAndNpcSpeakerMap = new(StringComparer.OrdinalIgnoreCase)
        {
            ["xiaoyaosheng"] = "逍遥生", ["yingnvxia"] = "英女侠", ["feiyannv"] = "飞燕女",
            ["humeiren"] = "狐美人", ["jianxiake"] = "剑侠客", ["wutianji"] = "舞天姬",
            ["gujingling"] = "骨精灵", ["longtaizi"] = "龙太子", ["jumowang"] = "巨魔王",
            ["wumaner"] = "巫蛮儿", ["yulingshen"] = "羽灵神", ["shapolang"] = "杀破狼",
            ["yanwushi"] = "偃无师", ["hutouguai"] = "虎头怪", ["shentianbing"] = "神天兵",
            ["taoyaoyao"] = "桃夭夭", ["xuancaie"] = "玄彩娥", ["guixiaoxiao"] = "鬼潇潇",
            ["sunxiaosheng"] = "孙小圣", ["narrator"] = "旁白", ["system"] = "系统",
            ["companion"] = "同行伙伴", ["demo_actor"] = "夏大叔", ["biaoge"] = "表哥",
            ["cheng_yaojin"] = "程咬金", ["cunzhang"] = "长寿村村长", ["daozei"] = "盗图强盗",
            ["dizang"] = "地藏王菩萨", ["engineer"] = "朱紫工程师", ["feizei"] = "飞贼",
            ["feizei_act"] = "飞贼", ["fengshen"] = "凤神", ["fengyao"] = "远古妖魔",
            ["gaofu_guard"] = "高府护卫", ["gaolaoye"] = "高老爷", ["guanyin"] = "观音大士",
            ["gui_chengxiang"] = "龟丞相", ["guihun"] = "沉船鬼魂", ["houxian"] = "偷桃猴仙",
            ["jiebiao"] = "劫镖贼", ["jingping"] = "净瓶女娲", ["jinjun"] = "禁军队长",
            ["jinshan"] = "金山主持", ["jiudian_laoban"] = "酒店老板", ["jiujiu"] = "舅舅",
            ["jueming"] = "觉明道童", ["jueming_ls"] = "觉明", ["juwa"] = "巨蛙",
            ["laotou"] = "神秘老头", ["leiheizi"] = "雷黑子", ["li_butou"] = "李捕头",
            ["lijing"] = "李靖", ["luren"] = "求助路人", ["maotou"] = "毛头", ["mengpo"] = "孟婆",
            ["mengpo_zg"] = "孟婆", ["nainai"] = "奶奶", ["niumowang"] = "牛魔王",
            ["nvwang"] = "西梁女王", ["panjun"] = "叛军", ["panjun_toutou"] = "叛军头头",
            ["paopao"] = "泡泡", ["puti"] = "菩提祖师", ["qiangdao"] = "抢鱼的强盗",
            ["shenshou"] = "降临神兽", ["shiyixian"] = "十一弦", ["suishu"] = "说书人",
            ["sun_liehu"] = "孙猎户", ["sunwukong"] = "孙悟空", ["taseng"] = "塔僧",
            ["tashen"] = "镇塔之神", ["wangbutou"] = "王捕头", ["xianling"] = "建邺县令",
            ["xiaoer"] = "店小二", ["xiaopeiqi"] = "小佩奇", ["xiaotian"] = "哮天犬",
            ["xingfeng"] = "刑风", ["xingjun"] = "巡游星君", ["yamen"] = "建邺衙门",
            ["yangjian"] = "杨戬", ["yanluo"] = "阎罗王", ["yaoguai"] = "捣乱的妖怪",
            ["yuanhun"] = "冤魂白玉", ["yuelao"] = "月老", ["yufu"] = "渔夫",
            ["zhengbiaotou"] = "郑镖头", ["zhulong"] = "烛龙", ["guard"] = "守卫",
            ["soldier"] = "官兵", ["villager"] = "村民", ["merchant"] = "商贩",
            ["innkeeper"] = "客栈掌柜", ["boss"] = "首领", ["guigu_daoshi"] = "鬼谷道士",
            ["jinfeng_zuzhang"] = "金凤族长", ["jinyi"] = "金翼", ["yuanchu"] = "上古鹓鶵",
            ["xuanzhu_lingxian"] = "玄珠灵仙", ["shangguan_chengxiang"] = "上官丞相",
            ["xiliang_jinjun_captain"] = "禁军队长", ["yaoshi_misi"] = "阿米国师·妖使",
            ["mapopo"] = "马婆婆", ["xiliang_queen"] = "西梁女王", ["xiliang_nvwang"] = "西梁女王",
            ["chiguo_xunshou"] = "持国巡守", ["xiliang_nvbing"] = "宫门女兵", ["zimouhe_mitan"] = "子母河底密探",
        };

    /// <summary>
    /// Matches "{pos:" followed by three digit runs, each pair split by exactly one comma,
    /// whitespace or colon, then "|" and captures the text up to the first "}". For example
    /// "{pos:10,20,30|Hi}" captures "Hi". "{pos:10, 20,30|Hi}" does not match, because ", " is two
    /// separator characters. Compiled once during static initialisation, so the cost is paid a
    /// single time for all instances.
    /// </summary>
    private static readonly Regex DialoguePosTagRegex = new(
        @"\{pos:\d+[,\s:]\d+[,\s:]\d+\|([^}]+)\}",
        RegexOptions.Compiled);

    #endregion
}
