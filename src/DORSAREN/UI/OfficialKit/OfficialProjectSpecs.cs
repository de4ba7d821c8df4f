using Godot;

namespace DORSAREN.UI.OfficialKit;

using System;
using System.Collections.Generic;

/// <summary>
/// Holds the static definitions for the client's panels, plus the display names of the bundled
/// fonts. Everything is built once, when the type is first initialized, and nothing here is rebuilt
/// afterwards. Editing an entry takes effect only after a restart.
/// </summary>
public static class OfficialProjectSpecs
{
    /// <summary>
    /// This field must stay declared above Panels. Static field initializers run in textual order,
    /// so if Panels came first, every panel that passes EmptyTargets would receive null instead of
    /// an empty map.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, OfficialKitTargetSpec> EmptyTargets =
        new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal);

    /// <summary>
    /// This field must also stay above Panels, for the same initialization-order reason as
    /// EmptyTargets. It is the shared empty value for the list slot of any panel without scrollable
    /// lists, such as inventory, character, settings, storage and mall.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, OfficialKitListSpec> EmptyLists =
        new Dictionary<string, OfficialKitListSpec>(StringComparer.Ordinal);

    /// <summary>
    /// Maps a bundled font file name to the family name shown for it. Keys ignore case, so
    /// "Official_Main_FZLS.TTF" finds the same entry as "official_main_fzls.ttf". For that reason,
    /// two keys that differ only in case cannot both be kept.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> FontFamilies =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["official_main_cdmxk.ttf"] = "方正字迹-陈代明行楷简体",
            ["official_main_fzbs.ttf"] = "方正榜书行简体",
            ["official_main_fzls.ttf"] = "方正隶书简体",
            ["official_main_hksnt.ttf"] = "华康少女文字W5",
            ["official_main_hkyt.ttf"] = "华康圆体W7(P)",
            ["official_main_hkyt_w5.ttf"] = "华康圆体W5(P)",
            ["official_main_hyb1gjm.ttf"] = "汉仪中黑简",
            ["official_main_hyf2gjm.ttf"] = "汉仪小隶书简",
            ["official_main_hyh1gjm.ttf"] = "汉仪魏碑简",
            ["official_main_hyj4gjm.ttf"] = "汉仪柏青体简",
            ["official_client0_hkyt.ttf"] = "华康圆体W7(P)",
            ["official_client0_hkyt_w5.ttf"] = "华康圆体W5(P)",
            ["official_client0_hyf2gjm.ttf"] = "汉仪小隶书简",
            ["official_client0_hyh1gjm.ttf"] = "汉仪魏碑简"
        };

    /// <summary>
    /// Maps a panel id to its full definition. Ids are case-sensitive, so "Inventory" does not find
    /// "inventory".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, OfficialKitPanelSpec> Panels =
        new Dictionary<string, OfficialKitPanelSpec>(StringComparer.Ordinal)
        {
            ["inventory"] = new(
                "inventory",
                "res://client/scenes/ui/official_compiled/project-inventory.tscn",
                -1,
                -1,
                new OfficialKitPageGroupSpec[]
                {
                    new(
                        SelectButtonName: "GroupButtonHero",
                        FallbackButtonPaths: System.Array.Empty<string>(),
                        DefaultIndex: 0,
                        Pages: new OfficialKitPageSlotSpec[]
                        {
                            new(
                                "res://client/scenes/ui/official_compiled/subpages/project-sub-ref_80dffba21cc43cc3.tscn",
                                "project-sub-ref_80dffba21cc43cc3", "0,0,550,350", ""),
                            new(
                                "res://client/scenes/ui/official_compiled/subpages/project-sub-ref_4b5d8fec79190189.tscn",
                                "project-sub-ref_4b5d8fec79190189", "0,0,550,350", ""),
                            new(
                                "res://client/scenes/ui/official_compiled/subpages/project-sub-ref_d705e6e0f7dfd4de.tscn",
                                "project-sub-ref_d705e6e0f7dfd4de", "0,0,550,350", ""),
                            new(
                                "res://client/scenes/ui/official_compiled/subpages/project-sub-ref_6e3b2477ef7a1964.tscn",
                                "project-sub-ref_6e3b2477ef7a1964", "0,0,550,350", "")
                        }),
                    new(
                        SelectButtonName: "",
                        FallbackButtonPaths: System.Array.Empty<string>(),
                        DefaultIndex: 0,
                        Pages: new OfficialKitPageSlotSpec[]
                        {
                            new(
                                "res://client/scenes/ui/official_compiled/subpages/project-sub-ref_3702c1df2f8500fc.tscn",
                                "StaticPage_1", "258,59,274,239", "")
                        })
                },
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["银两"] = new(
                        Path: "EditResource0", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["仙玉"] = new(
                        Path: "EditResource1", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["魂玉"] = new(
                        Path: "EditResource2", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["召唤兽气血"] = new(
                        Path: "EditHP", AutomationProgram: 0, AutomationIndex: 1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["召唤兽魔法"] = new(
                        Path: "EditMP", AutomationProgram: 0, AutomationIndex: 1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["骑乘"] = new(
                        Path: "ButtonRide", AutomationProgram: 0, AutomationIndex: 2, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["坐骑属性"] = new(
                        Path: "ButtonAttrb", AutomationProgram: 0, AutomationIndex: 2, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["出售本页"] = new(
                        Path: "ButtonSellPage", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["整理背包"] = new(
                        Path: "ButtonOrganizePage", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["查看装备方案"] = new(
                        Path: "ButtonSuitAll", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                EmptyTargets,
                EmptyTargets,
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["背包页横排"] = new(
                        Path: "GroupButtonPagesBottom", AutomationProgram: 1, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyLists,
                System.Array.Empty<OfficialKitDisabledTabSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitCategorySpec>(),
                new OfficialKitWornPartSpec[]
                {
                    new(1, 1, "头盔"),
                    new(2, 4, "衣服"),
                    new(3, 6, "鞋子"),
                    new(4, 2, "项链"),
                    new(5, 5, "腰带"),
                    new(6, 3, "武器"),
                    new(7, 12, "戒指"),
                    new(8, 10, "耳饰"),
                    new(9, 13, "手镯"),
                    new(10, 11, "佩饰"),
                }),
            ["character"] = new(
                "character",
                "res://client/scenes/ui/official_compiled/project-character.tscn",
                0,
                0,
                new OfficialKitPageGroupSpec[]
                {
                    new(
                        SelectButtonName: "",
                        FallbackButtonPaths: System.Array.Empty<string>(),
                        DefaultIndex: 0,
                        Pages: new OfficialKitPageSlotSpec[]
                        {
                            new(
                                "res://client/scenes/ui/official_compiled/subpages/project-sub-ref_c965965450cee224.tscn",
                                "StaticPage_0", "0,0,300,396", "人物属性")
                        })
                },
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["名称"] = new(
                        Path: "RichLabelsName", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["称谓"] = new(
                        Path: "RichLabelsTitle", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["门派"] = new(
                        Path: "RichLabelnSchool", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["等级"] = new(
                        Path: "RichLabelnLevel", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["人气"] = new(
                        Path: "RichLabelnPride", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["帮贡"] = new(
                        Path: "RichLabelnOrgOffer", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["气血"] = new(
                        Path: "RichLabelnHP", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["魔法"] = new(
                        Path: "RichLabelnMP", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["怒气"] = new(
                        Path: "RichLabelnSP", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["活力"] = new(
                        Path: "RichLabelnLP", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["体力"] = new(
                        Path: "RichLabelnFP", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["命中"] = new(
                        Path: "RichLabelnAttack", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["伤害"] = new(
                        Path: "RichLabelnDamage", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["防御"] = new(
                        Path: "RichLabelnDefine", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["速度"] = new(
                        Path: "RichLabelnDex", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["法伤"] = new(
                        Path: "RichLabelnMagicDmg", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["法防"] = new(
                        Path: "RichLabelnMagicDef", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["体质"] = new(
                        Path: "RichLabelnConstitution", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["魔力"] = new(
                        Path: "RichLabelnMagic", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["力量"] = new(
                        Path: "RichLabelnStrong", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["耐力"] = new(
                        Path: "RichLabelnResistance", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["敏捷"] = new(
                        Path: "RichLabelnSpeed", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["潜力"] = new(
                        Path: "RichLabelnPoint", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["经验"] = new(
                        Path: "RichLabelExp", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["确认加点"] = new(
                        Path: "ButtonconfirmChgBtn", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["升级"] = new(
                        Path: "ButtonupgradeBtn", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["更多属性"] = new(
                        Path: "ButtonmorePropBtn", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["称谓"] = new(
                        Path: "ButtontitleBtn", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["增加体质"] = new(
                        Path: "ButtonincBtn0", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["减少体质"] = new(
                        Path: "ButtondecBtn0", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["增加魔力"] = new(
                        Path: "ButtonincBtn1", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["减少魔力"] = new(
                        Path: "ButtondecBtn1", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["增加力量"] = new(
                        Path: "ButtonincBtn2", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["减少力量"] = new(
                        Path: "ButtondecBtn2", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["增加耐力"] = new(
                        Path: "ButtonincBtn3", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["减少耐力"] = new(
                        Path: "ButtondecBtn3", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["增加敏捷"] = new(
                        Path: "ButtonincBtn4", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["减少敏捷"] = new(
                        Path: "ButtondecBtn4", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["改名"] = new(
                        Path: "ButtonRename", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                EmptyTargets,
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["经验"] = new(
                        Path: "ProgressProgress", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyLists,
                System.Array.Empty<OfficialKitDisabledTabSpec>(),
                new OfficialKitTargetSpec[]
                {
                    new(
                        Path: "ButtonpreviewBtn", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    new(
                        Path: "RichLabelnOrgHideOffer", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                new OfficialKitTargetSpec[]
                {
                    new(
                        Path: "ButtonRecomChgBtn", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                System.Array.Empty<OfficialKitCategorySpec>(),
                System.Array.Empty<OfficialKitWornPartSpec>()),
            ["settings"] = new(
                "settings",
                "res://client/scenes/ui/official_compiled/project-settings.tscn",
                -1,
                -1,
                new OfficialKitPageGroupSpec[]
                {
                    new(
                        SelectButtonName: "GroupButtonSubSetting",
                        FallbackButtonPaths: System.Array.Empty<string>(),
                        DefaultIndex: 1,
                        Pages: new OfficialKitPageSlotSpec[]
                        {
                            new(
                                "res://client/scenes/ui/official_compiled/subpages/project-sub-ref_30208be30b902f7c__clip_108_35.tscn",
                                "project-sub-ref_30208be30b902f7c__clip_108_35", "108,35,335,321", ""),
                            new(
                                "res://client/scenes/ui/official_compiled/subpages/project-sub-ref_4ed50f04357c8f80.tscn",
                                "project-sub-ref_4ed50f04357c8f80", "0,0,460,433", ""),
                            new(
                                "res://client/scenes/ui/official_compiled/subpages/project-sub-ref_d0891230bb538c62.tscn",
                                "project-sub-ref_d0891230bb538c62", "0,0,460,433", ""),
                            new(
                                "res://client/scenes/ui/official_compiled/subpages/project-sub-ref_03708dfb82702e07.tscn",
                                "project-sub-ref_03708dfb82702e07", "0,0,460,433", ""),
                            new(
                                "res://client/scenes/ui/official_compiled/subpages/project-sub-ref_f92ccf51614da482.tscn",
                                "project-sub-ref_f92ccf51614da482", "0,0,460,433", ""),
                            new(
                                "res://client/scenes/ui/official_compiled/subpages/project-sub-ref_2d39ff6092533c0a.tscn",
                                "project-sub-ref_2d39ff6092533c0a", "0,0,460,433", ""),
                            new(
                                "res://client/scenes/ui/official_compiled/subpages/project-sub-ref_0ae757287c11261f.tscn",
                                "project-sub-ref_0ae757287c11261f", "0,0,460,433", ""),
                            new(
                                "res://client/scenes/ui/official_compiled/subpages/project-sub-ref_73dca8a1ec45f62a.tscn",
                                "project-sub-ref_73dca8a1ec45f62a", "0,0,460,433", "")
                        })
                },
                EmptyTargets,
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["上报日志"] = new(
                        Path: "ButtonReportLog", AutomationProgram: 0, AutomationIndex: 6, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["自动方案"] = new(
                        Path: "ButtonAutoPlan", AutomationProgram: 0, AutomationIndex: 4, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["保存设置"] = new(
                        Path: "ButtonSaveConfig", AutomationProgram: -1, AutomationIndex: -1, Submit: true,
                        ReadMin: 0d, ReadMax: 100d)
                },
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["天气动画"] = new(
                        Path: "SelectButtonShowWeather", AutomationProgram: 0, AutomationIndex: 2, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["后台播放"] = new(
                        Path: "SelectButtonBackgroundPlay", AutomationProgram: 0, AutomationIndex: 3, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["自动战斗"] = new(
                        Path: "SelectButtonAutoBattle", AutomationProgram: 0, AutomationIndex: 4, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["魔法条"] = new(
                        Path: "SelectButtonMpBar", AutomationProgram: 0, AutomationIndex: 4, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["怒气条"] = new(
                        Path: "SelectButtonRageBar", AutomationProgram: 0, AutomationIndex: 4, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["行动条"] = new(
                        Path: "SelectButtonSpBar", AutomationProgram: 0, AutomationIndex: 4, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["飞行符"] = new(
                        Path: "SelectButtonFly", AutomationProgram: 0, AutomationIndex: 6, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["城市合成旗"] = new(
                        Path: "SelectButtonCityFlag", AutomationProgram: 0, AutomationIndex: 6, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["超级合成旗"] = new(
                        Path: "SelectButtonSuperFlag", AutomationProgram: 0, AutomationIndex: 6, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                EmptyTargets,
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["分辨率"] = new(
                        Path: "DropDownListCompResolution", AutomationProgram: 0, AutomationIndex: 1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["镜头缩放"] = new(
                        Path: "DropDownListCompCameraZoom", AutomationProgram: 0, AutomationIndex: 1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["界面缩放"] = new(
                        Path: "DropDownListCompUiScale", AutomationProgram: 0, AutomationIndex: 1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["站位缩放"] = new(
                        Path: "DropDownListCompFormationScale", AutomationProgram: 0, AutomationIndex: 1,
                        Submit: false, ReadMin: 0d, ReadMax: 100d),
                    ["字体"] = new(
                        Path: "DropDownListCompFont", AutomationProgram: 0, AutomationIndex: 1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["锦衣显示"] = new(
                        Path: "DropDownListCompGarments", AutomationProgram: 0, AutomationIndex: 1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["祥瑞显示"] = new(
                        Path: "DropDownListCompMounts", AutomationProgram: 0, AutomationIndex: 1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["音乐音量"] = new(
                        Path: "CScrollMusicVolume", AutomationProgram: 0, AutomationIndex: 3, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["音效音量"] = new(
                        Path: "CScrollSoundVolume", AutomationProgram: 0, AutomationIndex: 3, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                EmptyLists,
                System.Array.Empty<OfficialKitDisabledTabSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitCategorySpec>(),
                System.Array.Empty<OfficialKitWornPartSpec>()),
            ["quests"] = new(
                "quests",
                "res://client/scenes/ui/official_compiled/project-quests.tscn",
                0,
                0,
                new OfficialKitPageGroupSpec[]
                {
                    new(
                        SelectButtonName: "GroupButtonType",
                        FallbackButtonPaths: System.Array.Empty<string>(),
                        DefaultIndex: 0,
                        Pages: new OfficialKitPageSlotSpec[]
                        {
                            new(
                                "res://client/scenes/ui/official_compiled/subpages/project-sub-ref_3cd61ee27187f5b4.tscn",
                                "project-sub-ref_3cd61ee27187f5b4", "0,0,433,371", ""),
                            new(
                                "res://client/scenes/ui/official_compiled/subpages/project-sub-ref_38154d02e0196d7b.tscn",
                                "project-sub-ref_38154d02e0196d7b", "0,0,434,375", ""),
                            new(
                                "res://client/scenes/ui/official_compiled/subpages/project-sub-ref_54a9f26414b2229c.tscn",
                                "project-sub-ref_54a9f26414b2229c", "0,0,434,375", ""),
                            new(
                                "res://client/scenes/ui/official_compiled/subpages/project-sub-ref_155f3470e443cb3d.tscn",
                                "project-sub-ref_155f3470e443cb3d", "0,0,433,375", "")
                        })
                },
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["追踪任务"] = new(
                        Path: "SelectButtonTrack", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["追踪面板"] = new(
                        Path: "SelectButtonCheck", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                new Dictionary<string, OfficialKitListSpec>(StringComparer.Ordinal)
                {
                    ["任务列表"] = new(
                        Container: new(
                            "ScrollPanelTaskList", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                            ReadMin: 0d, ReadMax: 100d),
                        ItemTemplate: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("名称", "RichLabelName")
                        },
                        SelectorPath: "ImageSelected",
                        HoverPath: "ImageHover",
                        MarkdownPath: "",
                        UnderlinePath: "",
                        HoverSelectorPaths: System.Array.Empty<string>(),
                        HoverSelectorVisible: 1,
                        HoverThreshold: 0f,
                        SelectOnFocus: true),
                    ["任务详情"] = new(
                        Container: new(
                            "ScrollPanelTaskInfo", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                            ReadMin: 0d, ReadMax: 100d),
                        ItemTemplate: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("名称", "RichLabelName"),
                            new("正文", "RichLabelContent")
                        },
                        SelectorPath: "",
                        HoverPath: "",
                        MarkdownPath: "RichLabelContent",
                        UnderlinePath: "ImageButtomLine",
                        HoverSelectorPaths: System.Array.Empty<string>(),
                        HoverSelectorVisible: 1,
                        HoverThreshold: 0f,
                        SelectOnFocus: true)
                },
                System.Array.Empty<OfficialKitDisabledTabSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitCategorySpec>(),
                System.Array.Empty<OfficialKitWornPartSpec>()),
            ["party"] = new(
                "party",
                "res://client/scenes/ui/official_compiled/project-party.tscn",
                -1,
                -1,
                System.Array.Empty<OfficialKitPageGroupSpec>(),
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["阵法"] = new(
                        Path: "RichLabelLineTxt", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["阵法"] = new(
                        Path: "ButtonLine", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["成员管理"] = new(
                        Path: "ButtonRecruit", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["队友跟随"] = new(
                        Path: "SelectButtonFollowers", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                new Dictionary<string, OfficialKitListSpec>(StringComparer.Ordinal)
                {
                    ["队员"] = new(
                        Container: new(
                            "ScrollPanelMembers", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                            ReadMin: 0d, ReadMax: 100d),
                        ItemTemplate: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("姓名", "RichLabelName0"),
                            new("门派", "RichLabelSchool0"),
                            new("序号", "RichLabelID0")
                        },
                        SelectorPath: "ImageContentBg6",
                        HoverPath: "",
                        MarkdownPath: "",
                        UnderlinePath: "",
                        HoverSelectorPaths: System.Array.Empty<string>(),
                        HoverSelectorVisible: 5,
                        HoverThreshold: 0f,
                        SelectOnFocus: false)
                },
                System.Array.Empty<OfficialKitDisabledTabSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitCategorySpec>(),
                System.Array.Empty<OfficialKitWornPartSpec>()),
            ["pet"] = new(
                "pet",
                "res://client/scenes/ui/official_compiled/project-pet.tscn",
                -1,
                -1,
                System.Array.Empty<OfficialKitPageGroupSpec>(),
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["气血"] = new(
                        Path: "EditHP", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["魔法"] = new(
                        Path: "EditMP", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["伤害"] = new(
                        Path: "EditAttack", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["防御"] = new(
                        Path: "EditDef", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["速度"] = new(
                        Path: "EditSpeed", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["灵力"] = new(
                        Path: "EditMagDmg", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["法防"] = new(
                        Path: "EditMagDef", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["体质"] = new(
                        Path: "EditCor", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["法力"] = new(
                        Path: "EditMag", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["力量"] = new(
                        Path: "EditStr", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["耐力"] = new(
                        Path: "EditRes", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["敏捷"] = new(
                        Path: "EditCelerity", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["潜能"] = new(
                        Path: "EditPoint", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["名称"] = new(
                        Path: "EditName", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["忠诚"] = new(
                        Path: "EditLoyal", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["参战等级"] = new(
                        Path: "RichLabelJoinLv", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["携带数量"] = new(
                        Path: "RichLabelTakeN", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["经验"] = new(
                        Path: "RichLabelProgressText", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["改名"] = new(
                        Path: "ButtonRename", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["参战"] = new(
                        Path: "ButtonJoinWar", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["确认加点"] = new(
                        Path: "ButtonChange", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["驯养"] = new(
                        Path: "ButtonTrain", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["放生"] = new(
                        Path: "ButtonFree", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["查看资质"] = new(
                        Path: "ButtonCheckTalent", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["增加体质"] = new(
                        Path: "ButtonAdd0", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["减少体质"] = new(
                        Path: "ButtonSub0", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["增加法力"] = new(
                        Path: "ButtonAdd1", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["减少法力"] = new(
                        Path: "ButtonSub1", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["增加力量"] = new(
                        Path: "ButtonAdd2", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["减少力量"] = new(
                        Path: "ButtonSub2", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["增加耐力"] = new(
                        Path: "ButtonAdd3", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["减少耐力"] = new(
                        Path: "ButtonSub3", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["增加敏捷"] = new(
                        Path: "ButtonAdd4", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["减少敏捷"] = new(
                        Path: "ButtonSub4", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                EmptyTargets,
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["经验"] = new(
                        Path: "ProgressProgressBar", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                new Dictionary<string, OfficialKitListSpec>(StringComparer.Ordinal)
                {
                    ["召唤兽"] = new(
                        Container: new(
                            "ScrollPanelSummons", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                            ReadMin: 0d, ReadMax: 100d),
                        ItemTemplate: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("名称", "RichLabelName")
                        },
                        SelectorPath: "ImageSelected",
                        HoverPath: "ImageHover",
                        MarkdownPath: "",
                        UnderlinePath: "",
                        HoverSelectorPaths: System.Array.Empty<string>(),
                        HoverSelectorVisible: 1,
                        HoverThreshold: 0f,
                        SelectOnFocus: true)
                },
                System.Array.Empty<OfficialKitDisabledTabSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitCategorySpec>(),
                System.Array.Empty<OfficialKitWornPartSpec>()),
            ["storage"] = new(
                "storage",
                "res://client/scenes/ui/official_compiled/project-storage.tscn",
                0,
                0,
                new OfficialKitPageGroupSpec[]
                {
                    new(
                        SelectButtonName: "",
                        FallbackButtonPaths: System.Array.Empty<string>(),
                        DefaultIndex: 0,
                        Pages: new OfficialKitPageSlotSpec[]
                        {
                            new(
                                "res://client/scenes/ui/official_compiled/subpages/project-sub-ref_3d42e49e8050c23e.tscn",
                                "StaticPage_0", "0,0,623,345", "")
                        })
                },
                EmptyTargets,
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["整理本页"] = new(
                        Path: "ButtonOrganizePage", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["整理全部"] = new(
                        Path: "ButtonOrganizeAll", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                EmptyTargets,
                EmptyTargets,
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["仓库页"] = new(
                        Path: "GroupButtonStoragePages", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["背包页"] = new(
                        Path: "GroupButtonBagPages", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyLists,
                System.Array.Empty<OfficialKitDisabledTabSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitCategorySpec>(),
                System.Array.Empty<OfficialKitWornPartSpec>()),
            ["pet_storage"] = new(
                "pet_storage",
                "res://client/scenes/ui/official_compiled/project-pet_storage.tscn",
                0,
                0,
                new OfficialKitPageGroupSpec[]
                {
                    new(
                        SelectButtonName: "",
                        FallbackButtonPaths: System.Array.Empty<string>(),
                        DefaultIndex: 0,
                        Pages: new OfficialKitPageSlotSpec[]
                        {
                            new(
                                "res://client/scenes/ui/official_compiled/subpages/project-sub-ref_e3f592cfcf7f8086.tscn",
                                "StaticPage_0", "0,0,623,345", "")
                        })
                },
                EmptyTargets,
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["存入"] = new(
                        Path: "ButtonLeft", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["取出"] = new(
                        Path: "ButtonRight", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                EmptyTargets,
                EmptyTargets,
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["仓库页"] = new(
                        Path: "GroupButtonStoragePages", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                new Dictionary<string, OfficialKitListSpec>(StringComparer.Ordinal)
                {
                    ["仓库名单"] = new(
                        Container: new(
                            "ScrollPanelStore", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                            ReadMin: 0d, ReadMax: 100d),
                        ItemTemplate: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("名称", "RichLabelName"),
                            new("等级", "RichLabelLevel")
                        },
                        SelectorPath: "ImageSelected",
                        HoverPath: "ImageHover",
                        MarkdownPath: "",
                        UnderlinePath: "",
                        HoverSelectorPaths: System.Array.Empty<string>(),
                        HoverSelectorVisible: 1,
                        HoverThreshold: 0f,
                        SelectOnFocus: true),
                    ["携带名单"] = new(
                        Container: new(
                            "ScrollPanelBag", AutomationProgram: 0, AutomationIndex: 0, Submit: false,
                            ReadMin: 0d, ReadMax: 100d),
                        ItemTemplate: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("名称", "RichLabelName"),
                            new("等级", "RichLabelLevel")
                        },
                        SelectorPath: "ImageSelected",
                        HoverPath: "ImageHover",
                        MarkdownPath: "",
                        UnderlinePath: "",
                        HoverSelectorPaths: System.Array.Empty<string>(),
                        HoverSelectorVisible: 1,
                        HoverThreshold: 0f,
                        SelectOnFocus: true)
                },
                System.Array.Empty<OfficialKitDisabledTabSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitCategorySpec>(),
                System.Array.Empty<OfficialKitWornPartSpec>()),
            ["fusion"] = new(
                "fusion",
                "res://client/scenes/ui/official_compiled/project-fusion.tscn",
                -1,
                -1,
                System.Array.Empty<OfficialKitPageGroupSpec>(),
                EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets,
                EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets,
                EmptyLists,
                System.Array.Empty<OfficialKitDisabledTabSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitCategorySpec>(),
                System.Array.Empty<OfficialKitWornPartSpec>()),
            ["party_management"] = new(
                "party_management",
                "res://client/scenes/ui/official_compiled/project-party_management.tscn",
                -1,
                -1,
                System.Array.Empty<OfficialKitPageGroupSpec>(),
                EmptyTargets,
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["交换成员"] = new(
                        Path: "ButtonSwapMember", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                new Dictionary<string, OfficialKitListSpec>(StringComparer.Ordinal)
                {
                    ["当前队伍"] = new(
                        Container: new(
                            "ScrollPanelActive", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                            ReadMin: 0d, ReadMax: 100d),
                        ItemTemplate: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("姓名", "RichLabelName0"),
                            new("门派", "RichLabelSchool0"),
                            new("序号", "RichLabelID0")
                        },
                        SelectorPath: "ImageContentBg6",
                        HoverPath: "",
                        MarkdownPath: "",
                        UnderlinePath: "",
                        HoverSelectorPaths: System.Array.Empty<string>(),
                        HoverSelectorVisible: 5,
                        HoverThreshold: 0f,
                        SelectOnFocus: false),
                    ["候选成员"] = new(
                        Container: new(
                            "ScrollPanelCandidates", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                            ReadMin: 0d, ReadMax: 100d),
                        ItemTemplate: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("姓名", "RichLabelName0"),
                            new("门派", "RichLabelSchool0"),
                            new("序号", "RichLabelID0")
                        },
                        SelectorPath: "ImageContentBg6",
                        HoverPath: "",
                        MarkdownPath: "",
                        UnderlinePath: "",
                        HoverSelectorPaths: System.Array.Empty<string>(),
                        HoverSelectorVisible: 5,
                        HoverThreshold: 0f,
                        SelectOnFocus: false)
                },
                System.Array.Empty<OfficialKitDisabledTabSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitCategorySpec>(),
                System.Array.Empty<OfficialKitWornPartSpec>()),
            ["equipment_schemes"] = new(
                "equipment_schemes",
                "res://client/scenes/ui/official_compiled/project-equipment_schemes.tscn",
                -1,
                -1,
                System.Array.Empty<OfficialKitPageGroupSpec>(),
                EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets,
                EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets,
                EmptyLists,
                System.Array.Empty<OfficialKitDisabledTabSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitCategorySpec>(),
                System.Array.Empty<OfficialKitWornPartSpec>()),
            ["pet_talent"] = new(
                "pet_talent",
                "res://client/scenes/ui/official_compiled/project-pet_talent.tscn",
                -1,
                -1,
                System.Array.Empty<OfficialKitPageGroupSpec>(),
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["攻击资质"] = new(
                        Path: "EditAmount", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["防御资质"] = new(
                        Path: "EditAmount1", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["体力资质"] = new(
                        Path: "EditAmount2", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["法力资质"] = new(
                        Path: "EditAmount3", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["速度资质"] = new(
                        Path: "EditAmount4", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["躲闪资质"] = new(
                        Path: "EditAmount5", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["寿命"] = new(
                        Path: "EditAmount6", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["成长"] = new(
                        Path: "EditAmount7", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["五行"] = new(
                        Path: "EditAmount8", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets,
                EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets,
                EmptyLists,
                System.Array.Empty<OfficialKitDisabledTabSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitCategorySpec>(),
                System.Array.Empty<OfficialKitWornPartSpec>()),
            ["more_stats"] = new(
                "more_stats",
                "res://client/scenes/ui/official_compiled/project-more_stats.tscn",
                -1,
                -1,
                System.Array.Empty<OfficialKitPageGroupSpec>(),
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["类型"] = new(
                        Path: "DropDownListCompOutType", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                EmptyTargets,
                new Dictionary<string, OfficialKitListSpec>(StringComparer.Ordinal)
                {
                    ["输出"] = new(
                        Container: new(
                            "ScrollPanelOutType", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                            ReadMin: 0d, ReadMax: 100d),
                        ItemTemplate: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("名称", "RichLabelInfo"),
                            new("数值", "RichLabelNum")
                        },
                        SelectorPath: "",
                        HoverPath: "",
                        MarkdownPath: "",
                        UnderlinePath: "",
                        HoverSelectorPaths: System.Array.Empty<string>(),
                        HoverSelectorVisible: 1,
                        HoverThreshold: 0f,
                        SelectOnFocus: true),
                    ["抗性"] = new(
                        Container: new(
                            "ScrollPanelReType", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                            ReadMin: 0d, ReadMax: 100d),
                        ItemTemplate: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("名称", "RichLabelInfo"),
                            new("数值", "RichLabelNum")
                        },
                        SelectorPath: "",
                        HoverPath: "",
                        MarkdownPath: "",
                        UnderlinePath: "",
                        HoverSelectorPaths: System.Array.Empty<string>(),
                        HoverSelectorVisible: 1,
                        HoverThreshold: 0f,
                        SelectOnFocus: true)
                },
                System.Array.Empty<OfficialKitDisabledTabSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                new OfficialKitCategorySpec[]
                {
                    new("封印命中等级", 3, 7),
                    new("抵抗封印等级", 5, 12),
                    new("治疗能力", 3, 8),
                    new("气血回复效果", 5, 13),
                    new("狂暴等级", 1, 4),
                    new("物理暴击等级", 1, 2),
                    new("法术暴击等级", 2, 5),
                    new("穿刺等级", 1, 3),
                    new("抗物理暴击等级", 5, 9),
                    new("抗法术暴击等级", 5, 11),
                    new("格挡值", 5, 10),
                    new("法术伤害结果", 2, 6),
                    new("躲避", 5, 14),
                    new("灵力", 2, 1),
                    new("固定伤害", 4, 15),
                    new("固伤暴击等级", 4, 16),
                    new("抗固伤暴击等级", 5, 17),
                    new("法术伤害", 2, 0),
                    new("法术防御", 5, 0)
                },
                System.Array.Empty<OfficialKitWornPartSpec>()),
            ["formation"] = new(
                "formation",
                "res://client/scenes/ui/official_compiled/project-formation.tscn",
                -1,
                -1,
                System.Array.Empty<OfficialKitPageGroupSpec>(),
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["当前阵法"] = new(
                        Path: "RichLabelDesc", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["号位0"] = new(
                        Path: "RichLabelNum0", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["号位1"] = new(
                        Path: "RichLabelNum1", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["号位2"] = new(
                        Path: "RichLabelNum2", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["号位3"] = new(
                        Path: "RichLabelNum3", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["号位4"] = new(
                        Path: "RichLabelNum4", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["确认"] = new(
                        Path: "ButtonOK", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["位置0"] = new(
                        Path: "ButtonPerson0", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["位置1"] = new(
                        Path: "ButtonPerson1", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["位置2"] = new(
                        Path: "ButtonPerson2", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["位置3"] = new(
                        Path: "ButtonPerson3", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d),
                    ["位置4"] = new(
                        Path: "ButtonPerson4", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                        ReadMin: 0d, ReadMax: 100d)
                },
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                new Dictionary<string, OfficialKitListSpec>(StringComparer.Ordinal)
                {
                    ["阵法"] = new(
                        Container: new(
                            "ScrollPanelFormation", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                            ReadMin: 0d, ReadMax: 100d),
                        ItemTemplate: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("名称", "RichLabelName")
                        },
                        SelectorPath: "ImageSelected",
                        HoverPath: "ImageHover",
                        MarkdownPath: "",
                        UnderlinePath: "",
                        HoverSelectorPaths: System.Array.Empty<string>(),
                        HoverSelectorVisible: 1,
                        HoverThreshold: 0f,
                        SelectOnFocus: true)
                },
                System.Array.Empty<OfficialKitDisabledTabSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitCategorySpec>(),
                System.Array.Empty<OfficialKitWornPartSpec>()),
            ["meridian"] = new(
                "meridian",
                "res://client/scenes/ui/official_compiled/project-meridian.tscn",
                -1,
                -1,
                new OfficialKitPageGroupSpec[]
                {
                    new(
                        SelectButtonName: "",
                        FallbackButtonPaths: System.Array.Empty<string>(),
                        DefaultIndex: 0,
                        Pages: new OfficialKitPageSlotSpec[]
                        {
                            new(
                                "res://client/scenes/ui/official_compiled/subpages/project-sub-ref_9f995f953e1d6e22.tscn",
                                "StaticPage_0", "365,90,180,381", "")
                        })
                },
                EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets,
                EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets,
                new Dictionary<string, OfficialKitListSpec>(StringComparer.Ordinal)
                {
                    ["特色法术4"] = new(
                        Container: new(
                            "ScrollPanelSkillList4", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                            ReadMin: 0d, ReadMax: 100d),
                        ItemTemplate: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("名称", "RichLabelSkillName"),
                            new("说明", "RichLabelSkillDesc")
                        },
                        SelectorPath: "",
                        HoverPath: "ImageHover",
                        MarkdownPath: "",
                        UnderlinePath: "",
                        HoverSelectorPaths: new string[]
                        {
                            "ImageSelected",
                            "ImageFlag"
                        },
                        HoverSelectorVisible: 2,
                        HoverThreshold: 1f,
                        SelectOnFocus: true),
                    ["特色法术6"] = new(
                        Container: new(
                            "ScrollPanelSkillList6", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                            ReadMin: 0d, ReadMax: 100d),
                        ItemTemplate: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("名称", "RichLabelSkillName"),
                            new("说明", "RichLabelSkillDesc")
                        },
                        SelectorPath: "",
                        HoverPath: "ImageHover",
                        MarkdownPath: "",
                        UnderlinePath: "",
                        HoverSelectorPaths: new string[]
                        {
                            "ImageSelected",
                            "ImageFlag"
                        },
                        HoverSelectorVisible: 3,
                        HoverThreshold: 1f,
                        SelectOnFocus: true),
                    ["特色法术9"] = new(
                        Container: new(
                            "ScrollPanelSkillList9", AutomationProgram: -1, AutomationIndex: -1, Submit: false,
                            ReadMin: 0d, ReadMax: 100d),
                        ItemTemplate: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("名称", "RichLabelSkillName"),
                            new("说明", "RichLabelSkillDesc")
                        },
                        SelectorPath: "",
                        HoverPath: "ImageHover",
                        MarkdownPath: "",
                        UnderlinePath: "",
                        HoverSelectorPaths: new string[]
                        {
                            "ImageSelected",
                            "ImageFlag"
                        },
                        HoverSelectorVisible: 3,
                        HoverThreshold: 1f,
                        SelectOnFocus: true)
                },
                System.Array.Empty<OfficialKitDisabledTabSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitCategorySpec>(),
                System.Array.Empty<OfficialKitWornPartSpec>()),
            ["hud"] = new(
                "hud",
                "res://client/scenes/ui/official_compiled/project-hud.tscn",
                -1,
                -1,
                System.Array.Empty<OfficialKitPageGroupSpec>(),
                EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets,
                EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets,
                EmptyLists,
                System.Array.Empty<OfficialKitDisabledTabSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitCategorySpec>(),
                System.Array.Empty<OfficialKitWornPartSpec>()),
            ["battle_hud_hero"] = new(
                "battle_hud_hero",
                "res://client/scenes/ui/official_compiled/project-battle_hud_hero.tscn",
                -1,
                -1,
                System.Array.Empty<OfficialKitPageGroupSpec>(),
                EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets,
                EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets,
                EmptyLists,
                System.Array.Empty<OfficialKitDisabledTabSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitCategorySpec>(),
                System.Array.Empty<OfficialKitWornPartSpec>()),
            ["battle_hud_pet"] = new(
                "battle_hud_pet",
                "res://client/scenes/ui/official_compiled/project-battle_hud_pet.tscn",
                -1,
                -1,
                System.Array.Empty<OfficialKitPageGroupSpec>(),
                EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets,
                EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets,
                EmptyLists,
                System.Array.Empty<OfficialKitDisabledTabSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitCategorySpec>(),
                System.Array.Empty<OfficialKitWornPartSpec>()),
            ["hud_input"] = new(
                "hud_input",
                "res://client/scenes/ui/official_compiled/project-hud_input.tscn",
                -1,
                -1,
                System.Array.Empty<OfficialKitPageGroupSpec>(),
                EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets,
                EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets,
                EmptyLists,
                System.Array.Empty<OfficialKitDisabledTabSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitCategorySpec>(),
                System.Array.Empty<OfficialKitWornPartSpec>()),
            ["hud_shortcuts"] = new(
                "hud_shortcuts",
                "res://client/scenes/ui/official_compiled/project-hud_shortcuts.tscn",
                -1,
                -1,
                System.Array.Empty<OfficialKitPageGroupSpec>(),
                EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets,
                EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets,
                EmptyLists,
                System.Array.Empty<OfficialKitDisabledTabSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitCategorySpec>(),
                System.Array.Empty<OfficialKitWornPartSpec>()),
            ["hud_tracker"] = new(
                "hud_tracker",
                "res://client/scenes/ui/official_compiled/project-hud_tracker.tscn",
                -1,
                -1,
                System.Array.Empty<OfficialKitPageGroupSpec>(),
                EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets,
                EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets,
                EmptyLists,
                System.Array.Empty<OfficialKitDisabledTabSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitCategorySpec>(),
                System.Array.Empty<OfficialKitWornPartSpec>()),
            ["hud_info"] = new(
                "hud_info",
                "res://client/scenes/ui/official_compiled/project-hud_info.tscn",
                -1,
                -1,
                System.Array.Empty<OfficialKitPageGroupSpec>(),
                EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets,
                EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets,
                EmptyLists,
                System.Array.Empty<OfficialKitDisabledTabSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitCategorySpec>(),
                System.Array.Empty<OfficialKitWornPartSpec>()),
            ["achievement"] = new(
                "achievement",
                "res://client/scenes/ui/official_compiled/project-achievement.tscn",
                -1,
                -1,
                System.Array.Empty<OfficialKitPageGroupSpec>(),
                EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets,
                EmptyTargets, EmptyTargets, EmptyTargets, EmptyTargets,
                EmptyLists,
                System.Array.Empty<OfficialKitDisabledTabSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitCategorySpec>(),
                System.Array.Empty<OfficialKitWornPartSpec>()),
            ["mall"] = new(
                "mall",
                "res://client/scenes/ui/official_compiled/project-mall.tscn",
                -1,
                -1,
                new OfficialKitPageGroupSpec[]
                {
                    new(
                        SelectButtonName: "",
                        FallbackButtonPaths: new string[]
                        {
                            "PanelLayout.PanelMain.PanelNavigation.SelectButtonNav0",
                            "PanelLayout.PanelMain.PanelNavigation.SelectButtonNav1",
                            "PanelLayout.PanelMain.PanelNavigation.SelectButtonNav2",
                            "PanelLayout.PanelMain.PanelNavigation.SelectButtonNav3"
                        },
                        DefaultIndex: 0,
                        Pages: new OfficialKitPageSlotSpec[]
                        {
                            new(
                                "res://client/scenes/ui/official_compiled/subpages/project-sub-ref_239a719b968140cd.tscn",
                                "PanelLayout/PanelMain/PanelPages/FlowPage_0_0", "0,0,0,0", ""),
                            new(
                                "res://client/scenes/ui/official_compiled/subpages/project-sub-ref_a1c7033a0a1eb74a.tscn",
                                "PanelLayout/PanelMain/PanelPages/FlowPage_0_1", "0,0,0,0", ""),
                            new(
                                "res://client/scenes/ui/official_compiled/subpages/project-sub-ref_32608a96882009a2.tscn",
                                "PanelLayout/PanelMain/PanelPages/FlowPage_0_2", "0,0,0,0", ""),
                            new(
                                "res://client/scenes/ui/official_compiled/subpages/project-sub-ref_90314c433ed8ab2e.tscn",
                                "PanelLayout/PanelMain/PanelPages/FlowPage_0_3", "0,0,0,0", "")
                        })
                },
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["search"] = new(
                        Path: "PanelLayout.PanelHeader.EditSearch", AutomationProgram: -1, AutomationIndex: -1,
                        Submit: true, ReadMin: 0d, ReadMax: 100d),
                    ["page0"] = new(
                        Path: "PanelBody.PanelCatalogue.PanelPager.EditPage", AutomationProgram: 0,
                        AutomationIndex: 0, Submit: false, ReadMin: 0d, ReadMax: 100d),
                    ["page1"] = new(
                        Path: "PanelBody.PanelCatalogue.PanelPager.EditPage", AutomationProgram: 0,
                        AutomationIndex: 1, Submit: false, ReadMin: 0d, ReadMax: 100d),
                    ["page2"] = new(
                        Path: "PanelBody.PanelCatalogue.PanelPager.EditPage", AutomationProgram: 0,
                        AutomationIndex: 2, Submit: false, ReadMin: 0d, ReadMax: 100d),
                    ["page3"] = new(
                        Path: "PanelBody.PanelCatalogue.PanelPager.EditPage", AutomationProgram: 0,
                        AutomationIndex: 3, Submit: false, ReadMin: 0d, ReadMax: 100d)
                },
                EmptyTargets,
                EmptyTargets,
                EmptyLists,
                System.Array.Empty<OfficialKitDisabledTabSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitTargetSpec>(),
                System.Array.Empty<OfficialKitCategorySpec>(),
                System.Array.Empty<OfficialKitWornPartSpec>())
        };
}
