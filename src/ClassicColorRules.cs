using Godot;
using DORSAREN.UI.OfficialKit;

/// <summary>经典 / 官服 配色单一来源 · color-rules.md 的 C# 实现
/// 全客户端渲染代码必须用此类取色 · 禁止 hardcoded Color(...)
/// 工规则改这里 · 调用方自然收敛
/// </summary>
public static class ClassicColorRules
{
    // ★工：UI 反馈动画 hover 时长（毫秒）
    public const int ANIM_HOVER_MS = 100;


    // ---------- 辅助函数 ----------
    public static Color With(Color baseColor, float alpha) => new Color(baseColor, alpha);

    /// <summary>富文本 #c{color}{text}#D · 标记包裹</summary>
    public static string Rich(Color color, string text)
        => "#c" + color.ToHtml(false) + text + "#D";

    /// <summary>
    /// The text goes inside the #Colorful…#D markers as it is; markup characters in it are not
    /// escaped.
    /// </summary>
    public static string ColorfulRich(string text) => "#Colorful" + text + "#D";

    /// <summary>
    /// RainbowRich uses the same wrapping as ColorfulRich, with the #Rainbow marker.
    /// </summary>
    public static string RainbowRich(string text) => "#Rainbow" + text + "#D";

    /// <summary>钱币分级色 · 沿 stru.MONEY_COLOR · 工 GameMenu:903-910 等处 6 处 inline 收口</summary>
    public static Color MoneyColor(long value) => MoneyColor(value, false);

    /// <summary>★二元官服沿同源（官服皮钱币字＝白底深靛蓝／浅底深靛蓝）。</summary>
    public static Color MoneyColor(long value, bool onLightBg) => OfficialKitAssets.Rgb(OfficialSkinPresets.ResolveMoneyColorRgb(value, onLightBg));

    /// <summary>千分位格式 · 沿 stru.MONEY_FORMAT_THOUSANDS</summary>
    public static string MoneyText(long value) => value.ToString("N0");

    /// <summary>工 rich-text 钱币文（色+格式合一）</summary>
    public static string MoneyRich(long value) => Rich(MoneyColor(value), MoneyText(value));

    // ---------- 基础色 ----------
    public static readonly Color BLACK  = new Color("000000");
    public static readonly Color WHITE  = new Color("FFFFFF");
    public static readonly Color BLUE   = new Color("0000FF");
    public static readonly Color GREEN  = new Color("00FF00");
    public static readonly Color RED    = new Color("FF0000");
    public static readonly Color YELLOW = new Color("FFFF00");
    public static readonly Color PURPLE = new Color("9900FF");
    /// <summary>
    /// This is fully transparent white rather than transparent black, so blending toward it does
    /// not darken edges.
    /// </summary>
    public static readonly Color TRANSPARENT = new Color(1,1,1,0);

    // ---------- 钱币分级（7 档 · 沿 _T1 改 白）----------
    public static readonly Color MONEY_T1 = new Color("FFFFFF");
    public static readonly Color MONEY_T2 = new Color("72A3FF");
    public static readonly Color MONEY_T3 = new Color("6DF33A");
    public static readonly Color MONEY_T4 = new Color("F81D1D");
    public static readonly Color MONEY_T5 = new Color("AE5DFF");
    public static readonly Color MONEY_T6 = new Color("FF52ED");
    public static readonly Color MONEY_T7 = new Color("FFFF01");

    // ---------- 属性 ----------
    public static readonly Color ATTR_DEFAULT = BLACK;
    public static readonly Color ATTR_DELTA_PLUS = RED;
    public static readonly Color ATTR_BONUS = YELLOW;

    // ---------- 轮廓色 ----------
    public static readonly Color OUTLINE_DEFAULT = new Color(0.94f,0.94f,0.94f,1f);
    /// <summary>
    /// 0.6666667 is an alpha of about 170/255, a two-thirds-opaque black shadow.
    /// </summary>
    public static readonly Color OUTLINE_SHADOW  = new Color(0,0,0,0.6666667f);

    // ---------- 文本色 ----------
    public static readonly Color TIME     = new Color("EEE8AA");
    public static readonly Color HINT     = GREEN;
    public static readonly Color VALUE_BLACK = BLACK;
    public static readonly Color CHAR_NAME   = BLACK;
    public static readonly Color BTN_TEXT    = WHITE;
    public static readonly Color PANEL_SUBTITLE = WHITE;

    // ---------- 伤害数字浮空（0.10.8 战力 · 总封底 §1.1）----------
    /// <summary>伤害数字浮空色 · CheatEngine.lua CRIT=16777215 = 白（暴击/连击/reaction 共用）</summary>
    public static readonly Color CRIT = OUTLINE_DEFAULT;

    // ---------- 语义色 (按钮 / Toast / 状态 / UI 浆料) ----------
    public static readonly Color ACCENT_BD      = new Color("8FB0CC");  // ★ 主题 mod 2026-05-31：accent line 折钛蓝（Navy 沿 缸）
    public static readonly Color TITLE_GOLD     = new Color("FFF000");  // 工「界商关系缘分」标题（SocialShopUI）
    public static readonly Color SKILL_TIP_RED  = new Color("FF0000");  // 技能悬浮「师门技能 冲锋」（SkillHoverTip）

    public static readonly Color TEXT_DIM    = new Color("FFFFF0");  // 辅助 / Hint / 说明条（ 0.14.12）
    public static readonly Color TITLE       = new Color("FFFFF0");  // 标题
    public static readonly Color LABEL       = new Color("FFFFF0");  // UI 标签（卡名/状态名）
    public static readonly Color LABEL_DIM   = new Color("5A646E");  // 禁用态标签（来自 ACTION_BTN 配色 · 与按钮统一）

    public static readonly Color TEXT_BLACK  = new Color("000000");  // 提示框文字 / 小提示框 7012/1
    /// <summary>
    /// Semantic colors alias the base colors, so editing GREEN or RED also changes SUCCESS, DANGER,
    /// HINT, the Talk colors and others.
    /// </summary>
    public static readonly Color SUCCESS     = GREEN;                // 升级 / 成功
    public static readonly Color DANGER      = RED;                  // 伤害 / 红警
    public static readonly Color WARNING     = new Color("FF4FB8");  // ★主题 mod 2026-05-31：警示色军色化（压黄/金友邦·去紫）
    public static readonly Color INFO        = new Color("FFFF00");  // 黄（77770761：11136）
    public static readonly Color INFO_ASSIS  = new Color("04BEF2");  // 青（77770761：11136001）

    public static readonly Color RAGE        = new Color("FF9932");  // 怒气
    public static readonly Color SPECIAL     = new Color("FF9FE0");  // 召唤兽 / 特殊

    // ---------- 体力/气血合并组件（_机设计 / 总封底 P2-01 · 77770475）----------
    // H 档拆：红库(#8A1C1C) / 红柱(#B22323)紫体 / 亮紫字(#77730582 位 16754631=#FF56C7) / 石灰字(#EBEE92)
    public static readonly Color VITAL_HP       = new Color("E74C3C");  // 共用 HP 条 设置1 红柱（_机 P2-01）
    public static readonly Color VITAL_MP       = new Color("5DADE2");  // 共用 MP 条 设置1 紫体（_机 P2-01）
    public static readonly Color VITAL_RAGE     = new Color("FF9932");  // 怒气色（单一来源 · 战力核 COMBAT_RULES·面板资源 RAGE 同源）
    public static readonly Color VITAL_EXP      = new Color("58D68D");  // 经验条 绿（_机 P2-02）
    public static readonly Color BADGE_OUTLINE  = new Color("5DADE2");  // 徽章 桃花瓣蓝框 77730582 位 3839977（蓝·战后内存档案 2026-05-27 判死·未落地沿此）

    // ---------- 战人/走/存 状态（位 u≠4294967295 起始化）----------
    public static readonly Color STATUS_INBATTLE   = WARNING;  // 战
    public static readonly Color STATUS_CARRY      = INFO;     // 走（_mod 2026-05-26 #E0C836 饱和黄绿→与l赤已定型无缝接 #FFFF00 工标）
    public static readonly Color STATUS_STORAGE    = LABEL_DIM;// 存

    // ---------- 通用文本色（B 档 P0）----------
    public static readonly Color TEXT_PRIMARY   = new Color("FFFFF0"); // 默认正文（与 TEXT_DIM 同源 · 语义分离）
    public static readonly Color TEXT_ON_ACCENT = new Color("ECF2F8"); // 高亮底上的文字（快捷键可读浅银调·主题 mod 2026-05-31）
    public static readonly Color PATH_YELLOW    = new Color("FFE800"); // 寻路黄
    // 深拉 tab 蓝（r u i init ·A/H/I/D 状态配色）─
    // 通用语义库：主菜单按钮态 / 标签页态 / 列表选中态共用此 A/H/I/D 4 档蓝色调
    public static readonly Color TAB_BLUE_A_BG  = new Color("3A4F66");
    /// <summary>
    /// This is the same hex as ACCENT_BD; the two are separate fields, so changing one does not
    /// change the other.
    /// </summary>
    public static readonly Color TAB_BLUE_A_BD  = new Color("8FB0CC");  // ★主题 mod 2026-05-31：选中态边 Navy 钛银（r 膜·Navy 沿缸）
    public static readonly Color TAB_BLUE_A_TX  = new Color("ECF2F8");
    public static readonly Color TAB_BLUE_H_BG  = new Color("2F4255");
    public static readonly Color TAB_BLUE_H_BD  = new Color("6B8CA8");
    public static readonly Color TAB_BLUE_H_TX  = new Color("D4E0EB");
    public static readonly Color TAB_BLUE_I_BG  = new Color("222C37");
    public static readonly Color TAB_BLUE_I_BD  = new Color("44566A");  // ★主题 mod 2026-05-31：未选框灰调蓝（r 膜·Navy 沿缸）
    public static readonly Color TAB_BLUE_I_TX  = new Color("94A4B4");
    public static readonly Color TAB_BLUE_D_BG  = new Color("1A222B");
    public static readonly Color TAB_BLUE_D_BD  = new Color("2C3A48");
    public static readonly Color TAB_BLUE_D_TX  = new Color("5A646E");
    public static readonly Color OVERLAY_WARN   = DANGER;               // 离线警报（红）
    public static readonly Color OVERLAY_TIMER  = YELLOW;               // 黄（倒计时）
    public static readonly Color OVERLAY_HINT   = TEXT_PRIMARY;         // 操作说明（白）

    // ---------- System/Admin 调试 ----------
    public static readonly Color ADMIN_DEBUG    = new Color("00FF00");  // GM 命令控制台绿字

    // ---------- 分级色（装绛/任务/副任务/详情通用 · 沿用 T1-T8 含完整兰次）----------
    public static readonly Color QUAL_T1 = new Color("9A9A9A");
    public static readonly Color QUAL_T2 = WHITE;
    public static readonly Color QUAL_T3 = new Color("7FE07F");
    public static readonly Color QUAL_T4 = new Color("88C0E0");
    public static readonly Color QUAL_T5 = new Color("FF9F40");
    public static readonly Color QUAL_T6 = new Color("9900FF");
    public static readonly Color QUAL_T7 = RED;
    public static readonly Color QUAL_T8 = new Color("FFD700");

    /// <summary>
    /// These rarity names map onto tiers out of order: LEGEND uses T5 (orange) and EPIC uses T6
    /// (purple). Change the tier fields rather than these names.
    /// </summary>
    public static readonly Color QUAL_NORMAL = QUAL_T2;
    public static readonly Color QUAL_RARE   = QUAL_T4;
    public static readonly Color QUAL_EPIC   = QUAL_T6;
    public static readonly Color QUAL_LEGEND = QUAL_T5;
    public static readonly Color QUAL_MYTHIC = QUAL_T7;

    public static readonly Color PRICE_GOLD = new Color("FFD700");
    public static readonly Color PRICE_YB   = new Color("FF9FE0");

    // ---------- A 档 ListButton 配色 ----------
    // _mod 2026-5-26 #42395390：#7DA0C0 饱和 LINE 古典天青撞灰+Navy+铜·改 #628CB0 柔和钛天青(RGB=98,140,176·灰蜡铜远邻·靠灰轻·静柔克刚)
    public static readonly Color PANEL_BORDER_INNER = new Color(0.388f, 0.510f, 0.710f, 1f);
    public static readonly Color OUTLINE            = PANEL_BORDER_INNER;  // ★主题 mod 2026-05-31：行/卡 hover 边 沿 面板高光边（不另起蓝）
    /// <summary>
    /// OUTLINE_DIM, BTN_S_BDR and the LIST_SEL colors alias TAB_BLUE fields, so editing a tab color
    /// also restyles buttons and list rows.
    /// </summary>
    public static readonly Color OUTLINE_DIM        = TAB_BLUE_I_BD;       // ★主题 mod 2026-05-31：未选边同 汳
    // ★主题 mod 2026-05-31：选中底深靛蓝 + 边钛天青（面板高光 family·Navy 沿缸·去古典蓝青）
    public static readonly Color LIST_SEL_BG = TAB_BLUE_A_BG;
    public static readonly Color LIST_SEL_BD = TAB_BLUE_A_BD;
    public static readonly Color PROGRESS_FILL      = new Color(0.29803923f, 0.78431374f, 0.29803923f, 1f);

    // ---------- B 档 BtnMain 红主按钮 ----------
    public static readonly Color BTN_M_BG  = new Color("9E2B22");
    public static readonly Color BTN_M_TXT = new Color("FFFFF0");
    public static readonly Color BTN_M_BDR = new Color("C85A4E");
    public static readonly Color BTN_M_HOV = new Color("B8392E");
    public static readonly Color BTN_M_DIS = new Color("5A2620");

    // ---------- B 档 BtnSub 黑次按钮 ----------
    public static readonly Color BTN_S_BG     = new Color(0.118f, 0.118f, 0.118f, 0.5f);
    public static readonly Color BTN_S_BG_HOV = new Color(0.118f, 0.118f, 0.118f, 0.6f);
    public static readonly Color BTN_S_BG_PR  = new Color(0.118f, 0.118f, 0.118f, 0.7f);
    public static readonly Color BTN_S_TXT    = new Color("FFFFF0");
    // ★主题 mod 2026-05-31：次按钮边 transplant tab 蓝(r)·hover 高亮蓝
    public static readonly Color BTN_S_BDR    = TAB_BLUE_I_BD;
    public static readonly Color BTN_S_BDR_H  = TAB_BLUE_A_BD;

    // ---------- C 档 关闭 X ----------
    public static readonly Color CLOSE     = new Color("FFFFF0");
    public static readonly Color CLOSE_HOV = new Color("E74C3C");

    // ---------- C 档 禁用态 ----------
    // 黑橙底 + 橙边 #4F4538（A 档 C 查折中 · 用户 2026-05-26 实物确认）
    public static readonly Color DISABLED_BG = new Color(0.08f, 0.07f, 0.05f, 0.3f);  // 黑橙底（alpha=0.3）
    /// <summary>
    /// 0.31/0.27/0.22 is about RGB 79,69,56, or #4F4538, drawn at 40% alpha.
    /// </summary>
    public static readonly Color DISABLED_BD = new Color(0.31f, 0.27f, 0.22f, 0.40f);  // 橙边 #4F4538·黑-亮折中

    // ---------- D 档 复用色 ----------
    public static readonly Color CHECK_ON  = SUCCESS;
    // 未选中：调用点必须显式传 LIST_SEL_BG/BD 相同色
    public static readonly Color CHECK_OFF = LABEL;
    public static readonly Color LIST_HOVER_BG  = TAB_BLUE_H_BG;

    // 遮罩背景
    public static readonly Color OVERLAY = new Color(0f, 0f, 0f, 0.6f);
    public static readonly Color SCRIM   = new Color(0f, 0f, 0f, 0.85f);  // 伤害推送/战力对比半透明底(.47352361)

    // ---------- Talk 色（TalkContentView 角色说话气泡）----------
    // A 档 hex 6 份患工架·但用户 2026-05-26 截图 VFX 肉眼对齐·工色子对话气泡未见到判功能死·撤回· 原 hex 恢复(工四)
    public static readonly Color TC_W = WHITE;       // #FFFFFF
    public static readonly Color TC_Y = YELLOW;      // #FFFF00
    public static readonly Color TC_R = RED;         // #FF0000
    public static readonly Color TC_G = GREEN;       // #00FF00
    public static readonly Color TC_P = new Color("FF1493");  // 亮锦虹紫（_准）
    public static readonly Color TC_S = new Color("04BEF2");  // 青（__机）
    public static readonly Color TC_Z = new Color("00FFFF");  // 青绿（社交消息）
    public static readonly Color TC_X = new Color("FAB4DC");  // 淡粉（系统消息）
    public static readonly Color TC_H = BLACK;       // 客史
    public static readonly Color TC_L = BLUE;        // 蓝（关键词）
    public static readonly Color TC_N = BLACK;       // 默认正文
    public static readonly Color TC_C = new Color("7D7D7D");  // 灰（对方宠聊）

    public static readonly Color HP_CAP_DIM = new Color(0.5f, 0.2f, 0.2f, 1f);
    // 墙格金（r 全亮 + g 86%）
    public static readonly Color POLY_GOLD  = new Color(1.0f, 0.86f, 0.1f, 1f);
    public static readonly Color CELL_BG           = new Color(0.13333334f, 0.17254902f, 0.21568628f, 0.85f);  // row D 选中墙格底
    public static readonly Color CELL_BG_HOVER     = new Color(0.18431373f, 0.25882354f, 0.33333334f, 0.95f);  // row D_H 选中态 hover 墙格底
    public static readonly Color FIELD_BG          = new Color(0.07058824f, 0.09411765f, 0.1254902f, 0.6f);    // 可编辑字段底
    public static readonly Color MASK_DISABLED     = new Color(0.25f, 0f, 0f, 0.68f);                          // 不可用蒙版（深红）
    public static readonly Color MASK_UNUSABLE     = new Color(0f, 0.08f, 0.35f, 0.55f);                       // 不可扰士官蒙版
    public static readonly Color HP_SEG_RECOVER    = new Color(0.3019608f, 0.3019608f, 0.3019608f, 1f);        // HP 条"将恢复"深灰
    public static readonly Color HP_SEG_LOST       = new Color(0.627451f, 0.627451f, 0.627451f, 1f);           // HP 条"已损失"灰
    public static readonly Color MAP_PATH          = new Color(1f, 0.85f, 0.3f, 0.85f);                        // 寻路路径点色
    public static readonly Color MAP_TARGET        = new Color(1f, 0.85f, 0.2f, 1f);                           // 目标选择框色
    public static readonly Color GLOW_ALLY         = new Color(1f, 0.84313726f, 0f, 0.85f);                    // 边框外发光 · 己方金
    public static readonly Color GLOW_ENEMY        = new Color(1f, 0.3137255f, 0.23529412f, 0.85f);            // 边框外发光 · 敌方红
    public static readonly Color UNIT_HOVER        = new Color(1f, 1f, 0.5f, 0.8f);                            // 单位 hover 色
    public static readonly Color TIMEBAR_DAY       = new Color(0.14117648f, 0.11764706f, 0.08627451f, 0.88f);  // 时间条昼段
    public static readonly Color TIMEBAR_NIGHT     = new Color(0.039215688f, 0.039215688f, 0.08627451f, 0.92f);// 时间条夜段

    // ---------- 商业白皮肤 · 玩家头像称谓品类色（核 72103350）----------
    // 五对象类 menpai 名字色逐像素实证（DBG-h 枚举 0x0101C0/0x000100/0x359C00/0x13CADD/0x13CAE5）+ menpai_name.png getpixel 回压查 · 316/01M 占基准 #80C0FF「友战权区」HSM 判素
    // 沿 ClassicColorRules 老框架 同 70 子色 · 较原 NamePlateConstants 7 AWtash 扩广
    public static readonly Color OFFICIAL_LABEL_HERO          = new Color(0.4627451f, 1f, 0.5529412f, 1f);       // #76FF8D · 英雄玩家名/HSM 绿（0101C0 alt RGB=118,255,141）
    public static readonly Color OFFICIAL_LABEL_HERO_HUASHENG = new Color(1f, 0.21176471f, 1f, 1f);             // #FF36FF · 英雄-化圣名/第三 HSM（002C00 alt RGB=255,54,255）
    public static readonly Color OFFICIAL_LABEL_TITLE         = new Color("80C0FF");                             // #80C0FF · 称谓/头衔 蓝（218E00·003C00 alt 同值 RGB=128,192,255）
    public static readonly Color OFFICIAL_LABEL_NPC           = new Color("EBD834");                             // #EBD834 npc名
    public static readonly Color OFFICIAL_LABEL_SUMMON        = new Color("FFAF75");                             // #FFAF75 召唤兽名/第三 HSM（RGB=255,175,117）
    public static readonly Color OFFICIAL_LABEL_PET           = new Color("95D9DB");                             // #95D9DB 宠物名
    public static readonly Color OFFICIAL_LABEL_RIDER         = new Color("03EFFC");                             // #03EFFC 骑士名/第三 HSM（13CADD/13CAE5 同值 RGB=3,239,252）
    /// <summary>
    /// 86, 223 and 109 are divided by 255 so the channels land exactly on #56DF6D.
    /// </summary>
    public static readonly Color OFFICIAL_LABEL_WARRIOR       = new Color(86f / 255f, 223f / 255f, 109f / 255f);    // #56DF6D 战将名亮绿（WHM1_13CAE5=86,223,109·skin3 003100 73,171,46 是 skin1+ 淡绿变体·同血条绿 VITAL_EXP 亲族 75,220,100）
    public static readonly Color OFFICIAL_LABEL_OTHER         = new Color("D6D37B");                             // #D6D37B 其他品类名/悬浮空石灰褐
    public static readonly Color OFFICIAL_LABEL_FOCUS         = new Color(1f, 0f, 0f, 1f);                  // #FF0000 选中焦点红光（OQM rw_focus.wau alt 五套白/金同值 RGB=255,0,0）
    /// <summary>
    /// At 0.92 alpha the shadow is nearly opaque black behind name text.
    /// </summary>
    public static readonly Color OFFICIAL_LABEL_SHADOW        = new Color(0f, 0f, 0f, 0.92f);               // 名字色底薄黑（032C00 alt RGB=0,0,0·PPT 实心 0.82-0.88）
}
