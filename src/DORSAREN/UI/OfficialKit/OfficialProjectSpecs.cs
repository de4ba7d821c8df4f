/*
 * Holds static, read-only tables built once when the type initializes: one maps bundled font file
 * names to font family names, and the other describes each UI panel that is built from a compiled
 * Godot scene. Each panel spec gives its scene path, two integers, page groups with their subpage
 * scenes, nine dictionaries of named control targets, a dictionary of list specs, and arrays for
 * disabled tabs, two more target lists, categories and worn parts. The shared empty tables fill
 * every slot a panel leaves unused. C# runs static field initializers in textual order, so the
 * empty tables exist before Panels refers to them.
 */
using Godot;

namespace DORSAREN.UI.OfficialKit;

using System;
using System.Collections.Generic;

/// <summary>
/// Static class, so it has no instances and every caller reads the same field values. All fields
/// are set by the type initializer on first access. If any initializer threw, every later access to
/// any member of this class would throw TypeInitializationException, which would hide the real
/// cause. The tables are exposed only through IReadOnlyDictionary, so callers get no Add or indexer
/// setter without casting to the concrete type.
/// </summary>
public static class OfficialProjectSpecs
{
    /// <summary>
    /// Shared empty target table. It fills each of the nine target-dictionary slots that a panel
    /// leaves empty, such as the nine in a row for fusion, hud or achievement. Every such slot
    /// holds this same instance, so reference equality can't tell one panel's empty slot from
    /// another's. It must stay above Panels: static initializers run in source order, and if it
    /// came after Panels it would still be null when the panel specs are built, and those specs
    /// would store null.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, OfficialKitTargetSpec> EmptyTargets =
        new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal);

    /// <summary>
    /// Shared empty list table. It takes the list-spec slot for panels with no scrolling lists,
    /// such as inventory, character, settings, storage and the HUD panels. Like EmptyTargets, it is
    /// one instance reused by reference. It must also be declared before Panels so that it is not
    /// null when the panel initializers read it. It uses the ordinal comparer, the same as the
    /// non-empty list dictionaries built inline below.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, OfficialKitListSpec> EmptyLists =
        new Dictionary<string, OfficialKitListSpec>(StringComparer.Ordinal);

    /// <summary>
    /// Maps a .ttf file name to the font family name that file holds. Keys use OrdinalIgnoreCase,
    /// so "OFFICIAL_MAIN_FZLS.TTF" finds the same entry as the lowercase key. Values are not
    /// unique. For example, official_main_hkyt.ttf and official_client0_hkyt.ttf both map to the
    /// same family, as do the _hkyt_w5, _hyf2gjm and _hyh1gjm pairs. A reverse lookup from family
    /// to file therefore finds more than one file. Index initializers call the indexer setter, so a
    /// repeated key would silently replace the earlier value rather than throw.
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
    /// Panel specs keyed by a case-sensitive ordinal name, and each spec's first argument repeats
    /// its key. The constructor is positional, and all nine target slots share one type, so
    /// swapping two of them still compiles. Non-negative GroupIndex and PageIndex values fall
    /// inside the panel's groups and their Pages arrays. For example, inventory's EditHP has
    /// GroupIndex 0 and PageIndex 1, which is the second subpage of the first group. Panels with no
    /// page groups use -1 for both. Mall names its page nodes with '/' paths but its controls with
    /// '.' paths. Its page0 to page3 targets share one control name and differ only by PageIndex.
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
                        SelectorControl: "GroupButtonHero",
                        ButtonControls: System.Array.Empty<string>(),
                        InitialIndex: 0,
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
                        SelectorControl: "",
                        ButtonControls: System.Array.Empty<string>(),
                        InitialIndex: 0,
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
                        ControlName: "EditResource0", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["仙玉"] = new(
                        ControlName: "EditResource1", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["魂玉"] = new(
                        ControlName: "EditResource2", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["召唤兽气血"] = new(
                        ControlName: "EditHP", GroupIndex: 0, PageIndex: 1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["召唤兽魔法"] = new(
                        ControlName: "EditMP", GroupIndex: 0, PageIndex: 1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
                },
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["骑乘"] = new(
                        ControlName: "ButtonRide", GroupIndex: 0, PageIndex: 2, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["坐骑属性"] = new(
                        ControlName: "ButtonAttrb", GroupIndex: 0, PageIndex: 2, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["出售本页"] = new(
                        ControlName: "ButtonSellPage", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["整理背包"] = new(
                        ControlName: "ButtonOrganizePage", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["查看装备方案"] = new(
                        ControlName: "ButtonSuitAll", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
                },
                EmptyTargets,
                EmptyTargets,
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["背包页横排"] = new(
                        ControlName: "GroupButtonPagesBottom", GroupIndex: 1, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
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
                        SelectorControl: "",
                        ButtonControls: System.Array.Empty<string>(),
                        InitialIndex: 0,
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
                        ControlName: "RichLabelsName", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["称谓"] = new(
                        ControlName: "RichLabelsTitle", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["门派"] = new(
                        ControlName: "RichLabelnSchool", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["等级"] = new(
                        ControlName: "RichLabelnLevel", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["人气"] = new(
                        ControlName: "RichLabelnPride", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["帮贡"] = new(
                        ControlName: "RichLabelnOrgOffer", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["气血"] = new(
                        ControlName: "RichLabelnHP", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["魔法"] = new(
                        ControlName: "RichLabelnMP", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["怒气"] = new(
                        ControlName: "RichLabelnSP", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["活力"] = new(
                        ControlName: "RichLabelnLP", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["体力"] = new(
                        ControlName: "RichLabelnFP", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["命中"] = new(
                        ControlName: "RichLabelnAttack", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["伤害"] = new(
                        ControlName: "RichLabelnDamage", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["防御"] = new(
                        ControlName: "RichLabelnDefine", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["速度"] = new(
                        ControlName: "RichLabelnDex", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["法伤"] = new(
                        ControlName: "RichLabelnMagicDmg", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["法防"] = new(
                        ControlName: "RichLabelnMagicDef", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["体质"] = new(
                        ControlName: "RichLabelnConstitution", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["魔力"] = new(
                        ControlName: "RichLabelnMagic", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["力量"] = new(
                        ControlName: "RichLabelnStrong", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["耐力"] = new(
                        ControlName: "RichLabelnResistance", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["敏捷"] = new(
                        ControlName: "RichLabelnSpeed", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["潜力"] = new(
                        ControlName: "RichLabelnPoint", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["经验"] = new(
                        ControlName: "RichLabelExp", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
                },
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["确认加点"] = new(
                        ControlName: "ButtonconfirmChgBtn", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["升级"] = new(
                        ControlName: "ButtonupgradeBtn", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["更多属性"] = new(
                        ControlName: "ButtonmorePropBtn", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["称谓"] = new(
                        ControlName: "ButtontitleBtn", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["增加体质"] = new(
                        ControlName: "ButtonincBtn0", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["减少体质"] = new(
                        ControlName: "ButtondecBtn0", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["增加魔力"] = new(
                        ControlName: "ButtonincBtn1", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["减少魔力"] = new(
                        ControlName: "ButtondecBtn1", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["增加力量"] = new(
                        ControlName: "ButtonincBtn2", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["减少力量"] = new(
                        ControlName: "ButtondecBtn2", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["增加耐力"] = new(
                        ControlName: "ButtonincBtn3", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["减少耐力"] = new(
                        ControlName: "ButtondecBtn3", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["增加敏捷"] = new(
                        ControlName: "ButtonincBtn4", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["减少敏捷"] = new(
                        ControlName: "ButtondecBtn4", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["改名"] = new(
                        ControlName: "ButtonRename", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
                },
                EmptyTargets,
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["经验"] = new(
                        ControlName: "ProgressProgress", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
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
                        ControlName: "ButtonpreviewBtn", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    new(
                        ControlName: "RichLabelnOrgHideOffer", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
                },
                new OfficialKitTargetSpec[]
                {
                    new(
                        ControlName: "ButtonRecomChgBtn", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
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
                        SelectorControl: "GroupButtonSubSetting",
                        ButtonControls: System.Array.Empty<string>(),
                        InitialIndex: 1,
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
                        ControlName: "ButtonReportLog", GroupIndex: 0, PageIndex: 6, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["自动方案"] = new(
                        ControlName: "ButtonAutoPlan", GroupIndex: 0, PageIndex: 4, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["保存设置"] = new(
                        ControlName: "ButtonSaveConfig", GroupIndex: -1, PageIndex: -1, ForceRoot: true,
                        MinVal: 0d, MaxVal: 100d)
                },
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["天气动画"] = new(
                        ControlName: "SelectButtonShowWeather", GroupIndex: 0, PageIndex: 2, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["后台播放"] = new(
                        ControlName: "SelectButtonBackgroundPlay", GroupIndex: 0, PageIndex: 3, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["自动战斗"] = new(
                        ControlName: "SelectButtonAutoBattle", GroupIndex: 0, PageIndex: 4, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["魔法条"] = new(
                        ControlName: "SelectButtonMpBar", GroupIndex: 0, PageIndex: 4, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["怒气条"] = new(
                        ControlName: "SelectButtonRageBar", GroupIndex: 0, PageIndex: 4, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["行动条"] = new(
                        ControlName: "SelectButtonSpBar", GroupIndex: 0, PageIndex: 4, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["飞行符"] = new(
                        ControlName: "SelectButtonFly", GroupIndex: 0, PageIndex: 6, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["城市合成旗"] = new(
                        ControlName: "SelectButtonCityFlag", GroupIndex: 0, PageIndex: 6, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["超级合成旗"] = new(
                        ControlName: "SelectButtonSuperFlag", GroupIndex: 0, PageIndex: 6, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
                },
                EmptyTargets,
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["分辨率"] = new(
                        ControlName: "DropDownListCompResolution", GroupIndex: 0, PageIndex: 1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["镜头缩放"] = new(
                        ControlName: "DropDownListCompCameraZoom", GroupIndex: 0, PageIndex: 1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["界面缩放"] = new(
                        ControlName: "DropDownListCompUiScale", GroupIndex: 0, PageIndex: 1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["站位缩放"] = new(
                        ControlName: "DropDownListCompFormationScale", GroupIndex: 0, PageIndex: 1,
                        ForceRoot: false, MinVal: 0d, MaxVal: 100d),
                    ["字体"] = new(
                        ControlName: "DropDownListCompFont", GroupIndex: 0, PageIndex: 1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["锦衣显示"] = new(
                        ControlName: "DropDownListCompGarments", GroupIndex: 0, PageIndex: 1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["祥瑞显示"] = new(
                        ControlName: "DropDownListCompMounts", GroupIndex: 0, PageIndex: 1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
                },
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["音乐音量"] = new(
                        ControlName: "CScrollMusicVolume", GroupIndex: 0, PageIndex: 3, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["音效音量"] = new(
                        ControlName: "CScrollSoundVolume", GroupIndex: 0, PageIndex: 3, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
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
                        SelectorControl: "GroupButtonType",
                        ButtonControls: System.Array.Empty<string>(),
                        InitialIndex: 0,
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
                        ControlName: "SelectButtonTrack", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["追踪面板"] = new(
                        ControlName: "SelectButtonCheck", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
                },
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                new Dictionary<string, OfficialKitListSpec>(StringComparer.Ordinal)
                {
                    ["任务列表"] = new(
                        Target: new(
                            "ScrollPanelTaskList", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                            MinVal: 0d, MaxVal: 100d),
                        TemplateName: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("名称", "RichLabelName")
                        },
                        SelectedPart: "ImageSelected",
                        HoverPart: "ImageHover",
                        AutoHeightPart: "",
                        BottomPart: "",
                        HiddenParts: System.Array.Empty<string>(),
                        Columns: 1,
                        GapY: 0f,
                        StretchHighlight: true),
                    ["任务详情"] = new(
                        Target: new(
                            "ScrollPanelTaskInfo", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                            MinVal: 0d, MaxVal: 100d),
                        TemplateName: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("名称", "RichLabelName"),
                            new("正文", "RichLabelContent")
                        },
                        SelectedPart: "",
                        HoverPart: "",
                        AutoHeightPart: "RichLabelContent",
                        BottomPart: "ImageButtomLine",
                        HiddenParts: System.Array.Empty<string>(),
                        Columns: 1,
                        GapY: 0f,
                        StretchHighlight: true)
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
                        ControlName: "RichLabelLineTxt", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
                },
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["阵法"] = new(
                        ControlName: "ButtonLine", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["成员管理"] = new(
                        ControlName: "ButtonRecruit", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
                },
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["队友跟随"] = new(
                        ControlName: "SelectButtonFollowers", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
                },
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                new Dictionary<string, OfficialKitListSpec>(StringComparer.Ordinal)
                {
                    ["队员"] = new(
                        Target: new(
                            "ScrollPanelMembers", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                            MinVal: 0d, MaxVal: 100d),
                        TemplateName: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("姓名", "RichLabelName0"),
                            new("门派", "RichLabelSchool0"),
                            new("序号", "RichLabelID0")
                        },
                        SelectedPart: "ImageContentBg6",
                        HoverPart: "",
                        AutoHeightPart: "",
                        BottomPart: "",
                        HiddenParts: System.Array.Empty<string>(),
                        Columns: 5,
                        GapY: 0f,
                        StretchHighlight: false)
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
                        ControlName: "EditHP", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["魔法"] = new(
                        ControlName: "EditMP", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["伤害"] = new(
                        ControlName: "EditAttack", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["防御"] = new(
                        ControlName: "EditDef", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["速度"] = new(
                        ControlName: "EditSpeed", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["灵力"] = new(
                        ControlName: "EditMagDmg", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["法防"] = new(
                        ControlName: "EditMagDef", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["体质"] = new(
                        ControlName: "EditCor", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["法力"] = new(
                        ControlName: "EditMag", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["力量"] = new(
                        ControlName: "EditStr", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["耐力"] = new(
                        ControlName: "EditRes", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["敏捷"] = new(
                        ControlName: "EditCelerity", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["潜能"] = new(
                        ControlName: "EditPoint", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["名称"] = new(
                        ControlName: "EditName", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["忠诚"] = new(
                        ControlName: "EditLoyal", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["参战等级"] = new(
                        ControlName: "RichLabelJoinLv", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["携带数量"] = new(
                        ControlName: "RichLabelTakeN", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["经验"] = new(
                        ControlName: "RichLabelProgressText", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
                },
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["改名"] = new(
                        ControlName: "ButtonRename", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["参战"] = new(
                        ControlName: "ButtonJoinWar", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["确认加点"] = new(
                        ControlName: "ButtonChange", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["驯养"] = new(
                        ControlName: "ButtonTrain", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["放生"] = new(
                        ControlName: "ButtonFree", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["查看资质"] = new(
                        ControlName: "ButtonCheckTalent", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["增加体质"] = new(
                        ControlName: "ButtonAdd0", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["减少体质"] = new(
                        ControlName: "ButtonSub0", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["增加法力"] = new(
                        ControlName: "ButtonAdd1", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["减少法力"] = new(
                        ControlName: "ButtonSub1", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["增加力量"] = new(
                        ControlName: "ButtonAdd2", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["减少力量"] = new(
                        ControlName: "ButtonSub2", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["增加耐力"] = new(
                        ControlName: "ButtonAdd3", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["减少耐力"] = new(
                        ControlName: "ButtonSub3", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["增加敏捷"] = new(
                        ControlName: "ButtonAdd4", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["减少敏捷"] = new(
                        ControlName: "ButtonSub4", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
                },
                EmptyTargets,
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["经验"] = new(
                        ControlName: "ProgressProgressBar", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
                },
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                new Dictionary<string, OfficialKitListSpec>(StringComparer.Ordinal)
                {
                    ["召唤兽"] = new(
                        Target: new(
                            "ScrollPanelSummons", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                            MinVal: 0d, MaxVal: 100d),
                        TemplateName: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("名称", "RichLabelName")
                        },
                        SelectedPart: "ImageSelected",
                        HoverPart: "ImageHover",
                        AutoHeightPart: "",
                        BottomPart: "",
                        HiddenParts: System.Array.Empty<string>(),
                        Columns: 1,
                        GapY: 0f,
                        StretchHighlight: true)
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
                        SelectorControl: "",
                        ButtonControls: System.Array.Empty<string>(),
                        InitialIndex: 0,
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
                        ControlName: "ButtonOrganizePage", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["整理全部"] = new(
                        ControlName: "ButtonOrganizeAll", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
                },
                EmptyTargets,
                EmptyTargets,
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["仓库页"] = new(
                        ControlName: "GroupButtonStoragePages", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["背包页"] = new(
                        ControlName: "GroupButtonBagPages", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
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
                        SelectorControl: "",
                        ButtonControls: System.Array.Empty<string>(),
                        InitialIndex: 0,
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
                        ControlName: "ButtonLeft", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["取出"] = new(
                        ControlName: "ButtonRight", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
                },
                EmptyTargets,
                EmptyTargets,
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["仓库页"] = new(
                        ControlName: "GroupButtonStoragePages", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
                },
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                EmptyTargets,
                new Dictionary<string, OfficialKitListSpec>(StringComparer.Ordinal)
                {
                    ["仓库名单"] = new(
                        Target: new(
                            "ScrollPanelStore", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                            MinVal: 0d, MaxVal: 100d),
                        TemplateName: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("名称", "RichLabelName"),
                            new("等级", "RichLabelLevel")
                        },
                        SelectedPart: "ImageSelected",
                        HoverPart: "ImageHover",
                        AutoHeightPart: "",
                        BottomPart: "",
                        HiddenParts: System.Array.Empty<string>(),
                        Columns: 1,
                        GapY: 0f,
                        StretchHighlight: true),
                    ["携带名单"] = new(
                        Target: new(
                            "ScrollPanelBag", GroupIndex: 0, PageIndex: 0, ForceRoot: false,
                            MinVal: 0d, MaxVal: 100d),
                        TemplateName: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("名称", "RichLabelName"),
                            new("等级", "RichLabelLevel")
                        },
                        SelectedPart: "ImageSelected",
                        HoverPart: "ImageHover",
                        AutoHeightPart: "",
                        BottomPart: "",
                        HiddenParts: System.Array.Empty<string>(),
                        Columns: 1,
                        GapY: 0f,
                        StretchHighlight: true)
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
                        ControlName: "ButtonSwapMember", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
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
                        Target: new(
                            "ScrollPanelActive", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                            MinVal: 0d, MaxVal: 100d),
                        TemplateName: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("姓名", "RichLabelName0"),
                            new("门派", "RichLabelSchool0"),
                            new("序号", "RichLabelID0")
                        },
                        SelectedPart: "ImageContentBg6",
                        HoverPart: "",
                        AutoHeightPart: "",
                        BottomPart: "",
                        HiddenParts: System.Array.Empty<string>(),
                        Columns: 5,
                        GapY: 0f,
                        StretchHighlight: false),
                    ["候选成员"] = new(
                        Target: new(
                            "ScrollPanelCandidates", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                            MinVal: 0d, MaxVal: 100d),
                        TemplateName: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("姓名", "RichLabelName0"),
                            new("门派", "RichLabelSchool0"),
                            new("序号", "RichLabelID0")
                        },
                        SelectedPart: "ImageContentBg6",
                        HoverPart: "",
                        AutoHeightPart: "",
                        BottomPart: "",
                        HiddenParts: System.Array.Empty<string>(),
                        Columns: 5,
                        GapY: 0f,
                        StretchHighlight: false)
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
                        ControlName: "EditAmount", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["防御资质"] = new(
                        ControlName: "EditAmount1", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["体力资质"] = new(
                        ControlName: "EditAmount2", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["法力资质"] = new(
                        ControlName: "EditAmount3", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["速度资质"] = new(
                        ControlName: "EditAmount4", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["躲闪资质"] = new(
                        ControlName: "EditAmount5", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["寿命"] = new(
                        ControlName: "EditAmount6", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["成长"] = new(
                        ControlName: "EditAmount7", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["五行"] = new(
                        ControlName: "EditAmount8", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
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
                        ControlName: "DropDownListCompOutType", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
                },
                EmptyTargets,
                new Dictionary<string, OfficialKitListSpec>(StringComparer.Ordinal)
                {
                    ["输出"] = new(
                        Target: new(
                            "ScrollPanelOutType", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                            MinVal: 0d, MaxVal: 100d),
                        TemplateName: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("名称", "RichLabelInfo"),
                            new("数值", "RichLabelNum")
                        },
                        SelectedPart: "",
                        HoverPart: "",
                        AutoHeightPart: "",
                        BottomPart: "",
                        HiddenParts: System.Array.Empty<string>(),
                        Columns: 1,
                        GapY: 0f,
                        StretchHighlight: true),
                    ["抗性"] = new(
                        Target: new(
                            "ScrollPanelReType", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                            MinVal: 0d, MaxVal: 100d),
                        TemplateName: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("名称", "RichLabelInfo"),
                            new("数值", "RichLabelNum")
                        },
                        SelectedPart: "",
                        HoverPart: "",
                        AutoHeightPart: "",
                        BottomPart: "",
                        HiddenParts: System.Array.Empty<string>(),
                        Columns: 1,
                        GapY: 0f,
                        StretchHighlight: true)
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
                        ControlName: "RichLabelDesc", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["号位0"] = new(
                        ControlName: "RichLabelNum0", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["号位1"] = new(
                        ControlName: "RichLabelNum1", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["号位2"] = new(
                        ControlName: "RichLabelNum2", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["号位3"] = new(
                        ControlName: "RichLabelNum3", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["号位4"] = new(
                        ControlName: "RichLabelNum4", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
                },
                new Dictionary<string, OfficialKitTargetSpec>(StringComparer.Ordinal)
                {
                    ["确认"] = new(
                        ControlName: "ButtonOK", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["位置0"] = new(
                        ControlName: "ButtonPerson0", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["位置1"] = new(
                        ControlName: "ButtonPerson1", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["位置2"] = new(
                        ControlName: "ButtonPerson2", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["位置3"] = new(
                        ControlName: "ButtonPerson3", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d),
                    ["位置4"] = new(
                        ControlName: "ButtonPerson4", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                        MinVal: 0d, MaxVal: 100d)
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
                        Target: new(
                            "ScrollPanelFormation", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                            MinVal: 0d, MaxVal: 100d),
                        TemplateName: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("名称", "RichLabelName")
                        },
                        SelectedPart: "ImageSelected",
                        HoverPart: "ImageHover",
                        AutoHeightPart: "",
                        BottomPart: "",
                        HiddenParts: System.Array.Empty<string>(),
                        Columns: 1,
                        GapY: 0f,
                        StretchHighlight: true)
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
                        SelectorControl: "",
                        ButtonControls: System.Array.Empty<string>(),
                        InitialIndex: 0,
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
                        Target: new(
                            "ScrollPanelSkillList4", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                            MinVal: 0d, MaxVal: 100d),
                        TemplateName: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("名称", "RichLabelSkillName"),
                            new("说明", "RichLabelSkillDesc")
                        },
                        SelectedPart: "",
                        HoverPart: "ImageHover",
                        AutoHeightPart: "",
                        BottomPart: "",
                        HiddenParts: new string[]
                        {
                            "ImageSelected",
                            "ImageFlag"
                        },
                        Columns: 2,
                        GapY: 1f,
                        StretchHighlight: true),
                    ["特色法术6"] = new(
                        Target: new(
                            "ScrollPanelSkillList6", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                            MinVal: 0d, MaxVal: 100d),
                        TemplateName: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("名称", "RichLabelSkillName"),
                            new("说明", "RichLabelSkillDesc")
                        },
                        SelectedPart: "",
                        HoverPart: "ImageHover",
                        AutoHeightPart: "",
                        BottomPart: "",
                        HiddenParts: new string[]
                        {
                            "ImageSelected",
                            "ImageFlag"
                        },
                        Columns: 3,
                        GapY: 1f,
                        StretchHighlight: true),
                    ["特色法术9"] = new(
                        Target: new(
                            "ScrollPanelSkillList9", GroupIndex: -1, PageIndex: -1, ForceRoot: false,
                            MinVal: 0d, MaxVal: 100d),
                        TemplateName: "PanelITEM",
                        Fields: new OfficialKitFieldPairSpec[]
                        {
                            new("名称", "RichLabelSkillName"),
                            new("说明", "RichLabelSkillDesc")
                        },
                        SelectedPart: "",
                        HoverPart: "ImageHover",
                        AutoHeightPart: "",
                        BottomPart: "",
                        HiddenParts: new string[]
                        {
                            "ImageSelected",
                            "ImageFlag"
                        },
                        Columns: 3,
                        GapY: 1f,
                        StretchHighlight: true)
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
                        SelectorControl: "",
                        ButtonControls: new string[]
                        {
                            "PanelLayout.PanelMain.PanelNavigation.SelectButtonNav0",
                            "PanelLayout.PanelMain.PanelNavigation.SelectButtonNav1",
                            "PanelLayout.PanelMain.PanelNavigation.SelectButtonNav2",
                            "PanelLayout.PanelMain.PanelNavigation.SelectButtonNav3"
                        },
                        InitialIndex: 0,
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
                        ControlName: "PanelLayout.PanelHeader.EditSearch", GroupIndex: -1, PageIndex: -1,
                        ForceRoot: true, MinVal: 0d, MaxVal: 100d),
                    ["page0"] = new(
                        ControlName: "PanelBody.PanelCatalogue.PanelPager.EditPage", GroupIndex: 0,
                        PageIndex: 0, ForceRoot: false, MinVal: 0d, MaxVal: 100d),
                    ["page1"] = new(
                        ControlName: "PanelBody.PanelCatalogue.PanelPager.EditPage", GroupIndex: 0,
                        PageIndex: 1, ForceRoot: false, MinVal: 0d, MaxVal: 100d),
                    ["page2"] = new(
                        ControlName: "PanelBody.PanelCatalogue.PanelPager.EditPage", GroupIndex: 0,
                        PageIndex: 2, ForceRoot: false, MinVal: 0d, MaxVal: 100d),
                    ["page3"] = new(
                        ControlName: "PanelBody.PanelCatalogue.PanelPager.EditPage", GroupIndex: 0,
                        PageIndex: 3, ForceRoot: false, MinVal: 0d, MaxVal: 100d)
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
