/*
 * Preset table for the official-style UI kit. It holds kit scene paths, image specs (a resource
 * path, often followed by @pack:0xentry:bytes), nine-slice margins as Vector4I, packed RGB colours
 * and layout sizes, plus helpers that apply them to controls. StylePresetButton,
 * StyleOfficialTabGroup and MakeOfficialTabBar copy colours, patches and frame lists onto kit
 * controls, wrapping one spec through Frames before handing it over. Controls come from
 * InstantiateKit, which caches each PackedScene by path in SceneCache, and EnsureKitChild reuses a
 * named child before creating one. Static UI specs are resolved once per enum value and memoised
 * in StaticUiSpecCache, and the money helpers map an amount to a tier colour and wrap the
 * formatted text in #c colour tags.
 */
namespace DORSAREN.UI.OfficialKit;

using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// 官服原始资源目录 + 经典风格资源的材质预设：资源 spec、九宫 patch、字色，
/// 以及按钮 / 页签 / 弹窗底图的统一装配。
/// </summary>
public static class OfficialSkinPresets
{
    /// <summary>
    /// Kit scene paths loaded through InstantiateKit. EnsureKitChild builds the same path form from
    /// the type name when it gets no path. So a scene whose file stem differs from its C# class
    /// name has to be passed explicitly, or the derived path will not load.
    /// </summary>
    public const string ButtonScenePath = "res://client/scripts/ui/official_kit/OfficialButton.tscn";
    public const string NineSliceScenePath = "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn";
    public const string RichTextScenePath = "res://client/scripts/ui/official_kit/OfficialRichText.tscn";
    public const string ItemSlotScenePath = "res://client/scripts/ui/official_kit/OfficialItemSlot.tscn";
    public const string InputScenePath = "res://client/scripts/ui/official_kit/OfficialInput.tscn";
    public const string DialogScenePath = "res://client/scripts/ui/official_kit/OfficialDialog.tscn";
    public const string SelectButtonScenePath = "res://client/scripts/ui/official_kit/OfficialSelectButton.tscn";
    public const string TabGroupScenePath = "res://client/scripts/ui/official_kit/OfficialTabGroup.tscn";
    public const string DropdownScenePath = "res://client/scripts/ui/official_kit/OfficialDropdown.tscn";
    public const string ProgressBarScenePath = "res://client/scripts/ui/official_kit/OfficialProgressBar.tscn";
    public const string ScrollBarScenePath = "res://client/scripts/ui/official_kit/OfficialScrollBar.tscn";
    public const string ScrollListScenePath = "res://client/scripts/ui/official_kit/OfficialScrollList.tscn";
    public const string ItemGridScenePath = "res://client/scripts/ui/official_kit/OfficialItemGrid.tscn";
    public const string NumberStepperScenePath = "res://client/scripts/ui/official_kit/OfficialNumberStepper.tscn";
    public const string CurrencyBarScenePath = "res://client/scripts/ui/official_kit/OfficialCurrencyBar.tscn";
    public const string CostSlotScenePath = "res://client/scripts/ui/official_kit/OfficialCostSlot.tscn";
    public const string RewardRowScenePath = "res://client/scripts/ui/official_kit/OfficialRewardRow.tscn";
    public const string ModelStageScenePath = "res://client/scripts/ui/official_kit/OfficialModelStage.tscn";
    public const string StarBarScenePath = "res://client/scripts/ui/official_kit/OfficialStarBar.tscn";
    public const string StatDiffListScenePath = "res://client/scripts/ui/official_kit/OfficialStatDiffList.tscn";
    public const string SearchBoxScenePath = "res://client/scripts/ui/official_kit/OfficialSearchBox.tscn";
    public const string SliderScenePath = "res://client/scripts/ui/official_kit/OfficialSlider.tscn";
    public const string TooltipCardScenePath = "res://client/scripts/ui/official_kit/OfficialTooltipCard.tscn";
    public const string ConfirmModalScenePath = "res://client/scripts/ui/official_kit/OfficialConfirmModal.tscn";
    public const string PageTurnerScenePath = "res://client/scripts/ui/official_kit/OfficialPageTurner.tscn";
    public const string SectionHeaderScenePath = "res://client/scripts/ui/official_kit/OfficialSectionHeader.tscn";
    public const string BadgeScenePath = "res://client/scripts/ui/official_kit/OfficialBadge.tscn";
    public const string FramePlayerScenePath = "res://client/scripts/ui/official_kit/OfficialFramePlayer.tscn";
    public const string TutorialGuideOverlayScenePath =
        "res://client/scripts/ui/official_kit/OfficialTutorialGuideOverlay.tscn";
    public const string BattleChatBubbleScenePath =
        "res://client/scripts/ui/official_kit/OfficialBattleChatBubble.tscn";
    public const string BattleIntentPinScenePath =
        "res://client/scripts/ui/official_kit/OfficialBattleIntentPin.tscn";
    public const string BattleFootIndicatorScenePath = "res://client/scripts/ui/official_kit/OfficialBattleFootIndicator.tscn";
    public const string BossHpBarScenePath = "res://client/scripts/ui/official_kit/OfficialBossHpBar.tscn";
    public const string BattleBuffBadgeScenePath = "res://client/scripts/ui/official_kit/OfficialBattleBuffBadge.tscn";
    public const string JiuLiComboCounterScenePath =
        "res://client/scripts/ui/official_kit/OfficialJiuLiComboCounter.tscn";
    public const string BattleSkillTipScenePath =
        "res://client/scripts/ui/official_kit/OfficialBattleSkillTip.tscn";
    public const string BattleGraphicFontTipScenePath =
        "res://client/scripts/ui/official_kit/OfficialBattleGraphicFontTip.tscn";

    // ----------------------------------------------------------
    //  来自 官服原始 .db 的精确 (pack, entry, size) 引用
    // ----------------------------------------------------------

    public const string DialogShellBg =
        "res://client/assets/官服原始/659c653f72b0d32d8ecc29a8b1dbbbce7b57b9e787dd911a19a8e647b50db5fa.tp@官服原始_20261027_65:0x00000E47:2008";

    public const string DialogTitleBar =
        "res://client/assets/官服原始/55a1af19e423ac2a67e5b37d8d55e655589d542607e98f67b573e2addd3a5178.tp@官服原始_20261027_55:0x00000F0A:3504";

    public const string DialogTitlePlate =
        "res://client/assets/官服原始/dddb8fb5d1e5a33af3a4d359f98be09485649968b96afc2b13b3e1123feda877.tp@官服原始_20261027_dd:0x000014FD:3552";

    public const string DialogContentBg =
        "res://client/assets/官服原始/489b58ebee7ba28960bf80f539dbf48d2703e478f8661d82569d2f076e758e42.tp@官服原始_20261027_48:0x00000ED6:1596";

    public const string ConfirmContentLightBg =
        "res://client/assets/官服原始/3e5d5283f1a111f9ac460a35c675071325865a3a92daa7e08072a45faedc0c91.sp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x00000036:7060";

    public const string ConfirmContentPatternOverlay =
        "res://client/assets/官服原始/e03e9c215d6c49b15644ae7cd1e7c884d4eba67ecae346421a1f8d1df4ecb3ac.sp@官服原始_20261027_e0:0x0000059E:10435";

    /// <summary>
    /// Packed 24-bit RGB ints in 0xRRGGBB order. ColorTag masks to the low 24 bits and prints six
    /// hex digits, and CreateOfficialTooltipStyleBox passes such an int with a separate alpha byte
    /// to OfficialKitAssets.Rgb.
    /// </summary>
    public const int TextConfirmNavyRgb = 0x202336;
    public const int TextConfirmAmberRgb = 0xA65200;
    public const int TextConfirmGreenRgb = 0x187930;

    public const string SectionHeaderBanner =
        "res://client/assets/官服原始/4529a6421dbc23c38b2f980b03247e2567c0c4fe2073a9ccfbbd06672d18a137.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000110:4140";

    public const string SectionWingLeft =
        "res://client/assets/官服原始/862906c611b6f85ddb7dd680221df681516c8004e516e141a76a394a71b8be2b.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000020B:1260";

    public const string SectionWingRight =
        "res://client/assets/官服原始/a68f019178fcc599e450cb498fcae74bf4b93e55237f371ab1c7b95809c5d03c.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000028F:1264";

    public const string DividerLine =
        "res://client/assets/官服原始/d211d46f9eb218333ad494752cb6d8a825ee148c2cc65f4f20ed5e5dae6f7791.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000001B:1076";
    public const string DividerLineGold =
        "res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204";

    /// <summary>
    /// Nine-slice margins in left, top, right, bottom order: CreateOfficialTooltipStyleBox copies
    /// X, Y, Z, W to TextureMarginLeft, Top, Right and Bottom. A uniform patch like (8,8,8,8) keeps
    /// an 8px frame on every edge and stretches only the middle.
    /// </summary>
    public static readonly Vector4I DialogShellPatch = new(8, 8, 8, 8);
    /// <summary>
    /// Only the 158px left and right caps are protected. With zero top and bottom margins the whole
    /// height scales, so this bar is meant to widen rather than grow tall without distortion.
    /// </summary>
    public static readonly Vector4I DialogTitleBarPatch = new(158, 0, 158, 0);
    public static readonly Vector4I DialogTitlePlatePatch = new(55, 0, 55, 0);
    public static readonly Vector4I DialogContentPatch = new(10, 10, 10, 10);

    public static readonly Vector4I ConfirmContentLightPatch = new(10, 10, 10, 10);
    /// <summary>
    /// Asymmetric margins: the left cap is 61px and the right cap 55px, so the pattern's outer
    /// ornaments are kept intact on both sides while the centre band stretches.
    /// </summary>
    public static readonly Vector4I ConfirmContentPatternPatch = new(61, 25, 55, 26);

    /// <summary>
    /// The same margins are reused for BattleBlueHeaderBar through BattleBlueHeaderBarPatch,
    /// because that spec is the identical banner string.
    /// </summary>
    public static readonly Vector4I SectionHeaderBannerPatch = new(36, 4, 36, 4);

    public static readonly Vector4I DividerLinePatch = new(2, 0, 2, 0);
    /// <summary>
    /// Uneven caps (77 left, 82 right) with zero vertical margins. The gold divider stretches only
    /// between its end pieces, and any height scales the whole image.
    /// </summary>
    public static readonly Vector4I DividerLineGoldPatch = new(77, 0, 82, 0);

    // ----- 按钮 -----
    public const string RedButton =
        "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084";

    public const string RedSquareButton =
        "res://client/assets/官服原始/3470c30e5abbb27ac104e7a877d65bfa8747ef1449aa85abd82e59db85474ea5.tp@官服原始_20261027_34:0x00000AA1:2996";

    public const string RedClaimButton =
        "res://client/assets/官服原始/46a964c0369a834ffc2780b3963ef7eb8da10bc9433d49697220795b192d24e9.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000115:6032";

    /// <summary>
    /// GoldButton and GoldWideButton hold identical text. UsesLightCheckedFrame's ordinal check
    /// against GoldButton therefore also matches GoldWideButton, and it skips pixel sampling for
    /// both.
    /// </summary>
    public const string GoldButton =
        "res://client/assets/官服原始/989a1f15d30906342ef3f98b8260d5d18d90b44350a70f0908a5a73a0ab96a1e.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000258:3228";
    public const string GoldWideButton =
        "res://client/assets/官服原始/989a1f15d30906342ef3f98b8260d5d18d90b44350a70f0908a5a73a0ab96a1e.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000258:3228";

    public const string BlueSecondaryButton =
        "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040";

    public const string BlueSquareButton =
        "res://client/assets/官服原始/7f592e4d706aa61ed78fae67b3ad7914be400439564f3be378cf531ea78e8a3e.tp@官服原始_20261027_7f:0x00000832:2916";

    /// <summary>
    /// Button patches pair with the specs above by name. StylePresetButton takes the spec and patch
    /// separately, so passing a mismatched pair gives a visibly wrong slice without any error.
    /// </summary>
    public static readonly Vector4I RedButtonPatch = new(12, 8, 12, 9);
    public static readonly Vector4I RedSquareButtonPatch = new(7, 9, 8, 9);
    public static readonly Vector4I RedClaimButtonPatch = new(22, 6, 20, 15);
    public static readonly Vector4I GoldButtonPatch = new(8, 6, 8, 6);
    /// <summary>
    /// Static readonly initialisers run in source order. This alias copies GoldButtonPatch only
    /// because that field is declared above. Moving an alias like this one above its source would
    /// copy the default (0,0,0,0). The same holds for every patch alias further down.
    /// </summary>
    public static readonly Vector4I GoldWideButtonPatch = GoldButtonPatch;
    public static readonly Vector4I BlueSecondaryButtonPatch = new(24, 9, 23, 10);
    public static readonly Vector4I BlueSquareButtonPatch = new(8, 7, 7, 9);

    public const string CloseButton =
        "res://client/assets/官服原始/63ddf9904d43b07877ca85bdfcb7ff6692ca4b4410dd5cb3594b5e1ea35a1e3f.tp@官服原始_20261027_63:0x00001513:2068";

    public const string ScrollCloseButton =
        "res://client/assets/官服原始/cfb4f6b7f912cdb6caea0588534c3de75bd5d454e08634c9c54761d1d29e045b.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000339:19112";

    public const string HelpQuestionButton =
        "res://client/assets/官服原始/7eaff4c21de12dfa3f787f9d8bb5493ad18ddb781f9221c8b3de64a7cb85903b.tp@官服原始_20261027_7e:0x000010AE:1940";

    public const string ArrowLeftButton =
        "res://client/assets/官服原始/4c43e4cc723a1398ce6784ce9415cb2398bb4078aeacbeb71fe54580ed9dfbe4.tp@官服原始_20261027_4c:0x00000625:2928";

    public const string ArrowRightButton =
        "res://client/assets/官服原始/b8d06e451fa0aa3bcee954e82c8f9b79558ab031a6c748e0f559ddd2dcdc8f2e.tp@官服原始_20261027_b8:0x00001373:2932";

    public const string MinusButton =
        "res://client/assets/官服原始/1f65b4ca10d901c9ca45232b1a7028def5fdf922fe623d466e726913d633d12e.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x0000004B:2704";

    public const string PlusButton =
        "res://client/assets/官服原始/b08a29aaca4931bd848209e9214ef1b2095bf9a1ec0c64c34f4d3cce92f7b3d8.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x000001CA:3048";
    public const string PlusMiniButton =
        "res://client/assets/官服原始/8f0b94676e2175d1eeee11ecdbde65abd8b420518700255dc54af054425bd07e.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x0000006F:1412";
    /// <summary>
    /// ClassicSubButton and ClassicAddButton are the same spec text as MinusButton and PlusButton,
    /// so string comparisons cannot tell them apart.
    /// </summary>
    public const string ClassicSubButton =
        "res://client/assets/官服原始/1f65b4ca10d901c9ca45232b1a7028def5fdf922fe623d466e726913d633d12e.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x0000004B:2704";
    public const string ClassicAddButton =
        "res://client/assets/官服原始/b08a29aaca4931bd848209e9214ef1b2095bf9a1ec0c64c34f4d3cce92f7b3d8.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x000001CA:3048";
    public const string TurnLeftButton =
        "res://client/assets/官服原始/3693e6c728236165a28406a28f7e413d7ab7fd6178f74be020b17ef8c6568a58.sp@官服原始_20261027_36:0x00000DC6:2812";
    public const string TurnRightButton =
        "res://client/assets/官服原始/3191eca80b7de772eb14081e35ae1f118b84ac817790e9f6597ec026e8d08acf.sp@官服原始_20261027_31:0x00000E03:2832";
    public const string MagnifierButton =
        "res://client/assets/官服原始/ca363c87aa4a4b02320f06318c4af5721e6180970e829a2a7e8d8f8c7e8db4a4.tp@官服原始_20261027_ca:0x00000505:2492";

    /// <summary>
    /// Its nine-slice margins are SearchInputBgPatch, declared much further down near the battle
    /// colours.
    /// </summary>
    public const string SearchInputBg =
        "res://client/assets/官服原始/cba11c4ec34e19237ed8b383e509c8c519db4f3b5419631b30df0c106b3f7ebb.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000329:1472";

    public const string SearchMagnifierIcon =
        "res://client/assets/官服原始/cef68ebca8e7441bd07ec04473043ffcb71239e5a0f22131cfbba6293f082725.sp@官服原始_20261027_ce:0x000016D6:860";

    public const string SearchActionButton =
        "res://client/assets/官服原始/fe65a985c299e0681b7b7fccc1d471efd9b621c97bc925eee69e2a69c565ec04.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003E1:5512";

    public const string SearchClearButton =
        "res://client/assets/官服原始/f33a90d5d153868ddc96e2177016030fa9d7225bb7b0739ff2740056cfe43b73.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003B0:1708";

    // ----- 滑块 -----
    public const string SliderTrackBg =
        "res://client/assets/官服原始/25954e4c804f89cefc00d05aae90fc1309c13a78711ee873fb786096c20c1e5a.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000086:1288";
    public const string SliderFillBar =
        "res://client/assets/官服原始/54792bcfbb91e59bc252acc9a71421ecb9e9c443d67e7f70eb24177500db904e.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000014D:3788";
    public const string SliderThumb =
        "res://client/assets/官服原始/d2902546b05464c03eafa723743dad5450315bbb12f149bf51f626a40707defc.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000343:1320";

    /// <summary>
    /// Track and fill patches fix only horizontal end caps. With zero top and bottom the bar's full
    /// height stretches, and a fill narrower than its 20px of caps cannot keep both ends intact.
    /// </summary>
    public static readonly Vector4I SliderTrackPatch = new(20, 0, 20, 0);
    public static readonly Vector4I SliderFillPatch = new(10, 0, 10, 0);

    // ----- 面板 / 容器 -----
    public const string LightSilverSlotBar =
        "res://client/assets/官服原始/f8c2a7656a94db7f7ec48a9929780fa665161ec8756f45461c5561146387abd2.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x000000D0:1328";

    /// <summary>
    /// DarkInsetBar is the same spec as LightSilverSlotBar, and DarkInsetBarPatch copies
    /// LightSilverSlotBarPatch, so the two names render identically.
    /// </summary>
    public const string DarkInsetBar =
        "res://client/assets/官服原始/f8c2a7656a94db7f7ec48a9929780fa665161ec8756f45461c5561146387abd2.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x000000D0:1328";

    public const string DarkInsetPanel =
        "res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248";

    public const string SolidDarkDialogBg =
        "res://client/assets/经典风格/官服新版经典/dialog_hd19/img_对话框_bg2.tcp";

    public const string TooltipCardBg =
        "res://client/assets/官服原始/94a7312589c13152908392cdfca26a27425882de59ffeb1fb73581c5274a592c.sp@官服原始_20261027_94:0x00000FDE:2408";
    /// <summary>官服弹窗白框面板。</summary>
    public const string OfficialTooltipBg =
        "res://client/assets/官服原始/0b224fa4cf0a41aed58931e3f8c681f2a9f581a8007c4420f25ea897e63246f3.tp@官服原始_20261027_0b:0x0000032D:2944";
    /// <summary>
    /// Equals the default alphaByte of CreateOfficialTooltipStyleBox, which clamps any value it
    /// receives into 0..255.
    /// </summary>
    public const int OfficialTooltipAlphaByte = 0xFF;

    /// <summary>
    /// TooltipCardPatch belongs to TooltipCardBg. OfficialTooltipPatch is the one
    /// CreateOfficialTooltipStyleBox applies to OfficialTooltipBg.
    /// </summary>
    public static readonly Vector4I TooltipCardPatch = new(12, 8, 12, 8);
    public static readonly Vector4I OfficialTooltipPatch = new(8, 8, 8, 8);

    public const string ScrollTrackVertical =
        "res://client/assets/官服原始/8edc6cb3fac62cab01c81b1d098edf0578feee323629f4ba9725de26480f2888.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000175:1312";
    public const string ScrollThumbVertical =
        "res://client/assets/官服原始/9412187afdd3ef6fb74c7638d3922c86d43295a901966aab903be7cee13a1117.tp@官服原始_20261027_94:0x000001AE:1796";
    public const string ScrollArrowUp =
        "res://client/assets/官服原始/8b61985d467d7be4684045993656188d727798b7237b0fc85ee29c6d4f5d7d53.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000013:1128";
    public const string ScrollArrowDown =
        "res://client/assets/官服原始/23dd3881b96495fcce28ca1edbee23ac547cde1841f83e47c102a8150dfc00d9.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000008:1128";

    /// <summary>
    /// Vertical-only caps. The track keeps 10px at its top and bottom ends, and its width stretches
    /// freely, the vertical counterpart of the slider patches.
    /// </summary>
    public static readonly Vector4I ScrollTrackVerticalPatch = new(0, 10, 0, 10);
    public static readonly Vector4I ScrollThumbVerticalPatch = new(3, 5, 3, 5);

    public const string DropdownHeaderBg =
        "res://client/assets/官服原始/d4d9570970f9eb3cf82a67d6e354b6f7899f9983719de40732863f5e7ff83ba1.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000001D:1284";
    public const string DropdownArrowButton =
        "res://client/assets/官服原始/4dda7030aad008052598519154ab70d39798882bb384b9e58abbbdd8be2005f6.tp@官服原始_20261027_4d:0x000014F5:2788";
    public const string DropdownPopupBg =
        "res://client/assets/官服原始/dfccc649cabf87197f9aee96257726bc72b7f0c987d525339babeb936095b772.tp@官服原始_20261027_df:0x0000135D:1588";
    public const string DropdownOptionRow =
        "res://client/assets/官服原始/ca28b344053276b690e8ceb96db64d2f5603768492d84730149c21e6ff1030e9.tp@官服原始_20261027_ca:0x000003B9:1724";

    /// <summary>
    /// DarkInputBgPatch pairs with DarkInputBg, declared further down with the progress bar specs.
    /// </summary>
    public static readonly Vector4I DropdownPopupPatch = new(8, 8, 8, 8);
    public static readonly Vector4I DarkInputBgPatch = new(6, 6, 6, 6);

    // ----- 造型描线章节 -----
    public const string SectionLineLeft =
        "res://client/assets/官服原始/4a443210d0c253469d2a794fdbf21132111f4b103b30b1b7257b51bbed5364a6.sp@官服原始_20261027_4a:0x00000644:620";
    public const string SectionLineRight =
        "res://client/assets/官服原始/ac3145728a5ad0df0180177dbe9539e6eaa62e9508add100b34dbdf795596395.sp@官服原始_20261027_ac:0x00000486:612";

    public const string RadioIndicator =
        "res://client/assets/官服原始/356242e14d0f5c4a31cc98b3692714047b4554462d36b14d6ce658ba05ba1189.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000B:5372";

    /// <summary>
    /// Some entry fields here use lowercase hex digits, whereas ResolveStaticUiSpec prints
    /// uppercase. Because spec matching is ordinal, a hand-written constant and a resolved spec for
    /// the same entry need not compare equal.
    /// </summary>
    public const string ProgressTrackBg =
        "res://client/assets/官服原始/60873b5f9876ef7ce184593964ad0ff7ddb32ac60589528b9df24df013535de2.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000017d:1372";
    public const string ProgressFillBar =
        "res://client/assets/官服原始/8ddfed3cf00ff0e831b3e3cc0edb63324dbe93959e7cf9c19d6f4f7847827c9f.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000229:2340";

    public const string DarkInputBg =
        "res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332";

    public const string LightPanel =
        "res://client/assets/官服原始/f0ae16992ddcb6405dcd18e2fe585373e314a18b570629f554deb39202176505.tp@官服原始_20261027_f0:0x00001025:2084";
    public const string LightRowCard =
        "res://client/assets/官服原始/8e668647f4158f5856b485f1207282566bff5dc9f5daa838f6ca9676a7549401.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000022C:2604";
    public const string LightTextBar =
        "res://client/assets/官服原始/c5d3a7b6bca317020f69349649bea37d4344b2e01a20b3fa57f988bd97c13b32.tp@官服原始_20261027_c5:0x0000135F:1328";

    public static readonly Vector4I ProgressTrackPatch = new(10, 4, 10, 4);
    public static readonly Vector4I ProgressFillPatch = new(8, 3, 8, 3);

    public static readonly Vector4I LightPanelPatch = new(8, 8, 8, 8);
    /// <summary>
    /// Large, uneven margins (38, 30, 28, 31). The row card's decorated corners are preserved, so
    /// the card must be at least 66px wide and 61px tall before the middle has anything to stretch.
    /// </summary>
    public static readonly Vector4I LightRowCardPatch = new(38, 30, 28, 31);
    public static readonly Vector4I LightTextBarPatch = new(26, 0, 23, 0);

    // ----- 物品栏 -----
    public const string RewardTitleTagBg =
        "res://client/assets/官服原始/d00ce1406cce77a54c5964b9a7f5a05eb32f8e4e776d240d18ce0270a49f5ed3.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000033C:1548";
    public const string ItemSlotNormal =
        "res://client/assets/官服原始/71c47c9aa72873b3b841bc08d7aef0a88aa31c8c9019d8297945528f34d66d27.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000002:1860";
    public const string ItemSlotHover =
        "res://client/assets/官服原始/554237a691891210c05fd706c1f77f8920b54d54e8f349331b3bdb7844091fde.tp@官服原始_20261027_55:0x00000623:2320";
    public const string ItemSlotSelected =
        "res://client/assets/官服原始/75736b5a8ea838d3749ea1bf3fc7d27901e94e70ff02d5810c6992c167243aeb.tp@官服原始_20261027_75:0x00000B11:2432";
    public const string SkillSlotNormal =
        "res://client/assets/官服原始/dd74562ffbb98e92064c3e7598d224eab0bcc4f0805503c3e201ec522c4e38df.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000248:2836";
    public const string SkillSlotHover =
        "res://client/assets/官服原始/0f786025b958b12198c4aabf17f68063e14db00e1fd03e9a4127c9bd44bcea94.tp@官服原始_20261027_0f:0x00000B40:2012";
    public const string SkillSlotSelected =
        "res://client/assets/官服原始/1aee98015a40756939bc80f0f59ec1becc08260546d82ca61bcba566e9b3c64a.tp@官服原始_20261027_1a:0x00001650:2012";
    /// <summary>
    /// These slot constants repeat the ItemSlotNormal, ItemSlotHover and ItemSlotSelected strings
    /// exactly. The size in each name does not select a different image, and each of them slices
    /// with ItemSlotNormalPatch-sized margins when used with that patch.
    /// </summary>
    public const string AvatarSlotNormal = "res://client/assets/官服原始/71c47c9aa72873b3b841bc08d7aef0a88aa31c8c9019d8297945528f34d66d27.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000002:1860";
    public const string ChangwanItemSlotNormal = "res://client/assets/官服原始/71c47c9aa72873b3b841bc08d7aef0a88aa31c8c9019d8297945528f34d66d27.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000002:1860";
    public const string ChangwanItemSlotHover = "res://client/assets/官服原始/554237a691891210c05fd706c1f77f8920b54d54e8f349331b3bdb7844091fde.tp@官服原始_20261027_55:0x00000623:2320";
    public const string ChangwanItemSlotSelected = "res://client/assets/官服原始/75736b5a8ea838d3749ea1bf3fc7d27901e94e70ff02d5810c6992c167243aeb.tp@官服原始_20261027_75:0x00000B11:2432";
    public const string ItemSlot51Bk = "res://client/assets/官服原始/71c47c9aa72873b3b841bc08d7aef0a88aa31c8c9019d8297945528f34d66d27.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000002:1860";
    public const string ItemSlot56Bk = "res://client/assets/官服原始/71c47c9aa72873b3b841bc08d7aef0a88aa31c8c9019d8297945528f34d66d27.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000002:1860";
    public const string ItemSlot60Bk = "res://client/assets/官服原始/71c47c9aa72873b3b841bc08d7aef0a88aa31c8c9019d8297945528f34d66d27.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000002:1860";
    public const string ItemSlot64Bk = "res://client/assets/官服原始/71c47c9aa72873b3b841bc08d7aef0a88aa31c8c9019d8297945528f34d66d27.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000002:1860";
    public const string ItemSlot51Hover = "res://client/assets/官服原始/554237a691891210c05fd706c1f77f8920b54d54e8f349331b3bdb7844091fde.tp@官服原始_20261027_55:0x00000623:2320";
    public const string ItemSlot51Selected = "res://client/assets/官服原始/75736b5a8ea838d3749ea1bf3fc7d27901e94e70ff02d5810c6992c167243aeb.tp@官服原始_20261027_75:0x00000B11:2432";
    public const string ItemSlot64Hover = "res://client/assets/官服原始/554237a691891210c05fd706c1f77f8920b54d54e8f349331b3bdb7844091fde.tp@官服原始_20261027_55:0x00000623:2320";
    public const string ItemSlot64Selected = "res://client/assets/官服原始/75736b5a8ea838d3749ea1bf3fc7d27901e94e70ff02d5810c6992c167243aeb.tp@官服原始_20261027_75:0x00000B11:2432";
    /// <summary>
    /// Its margins are ItemSlotLockMaskPatch (10, 11, 11, 14), declared with the other slot patches
    /// below.
    /// </summary>
    public const string ItemSlotLockMask =
        "res://client/assets/官服原始/6d82005762034b5846fc98f2fb3a5b8e66f75b60c16f46d62a40849ea92e231b.tp@官服原始_20261027_6d:0x00000C2D:1296";
    public const string ItemSlotLockIcon =
        "res://client/assets/官服原始/8402c5950a04da5166e821047cea6213d16796d5ac7e71f9f629dbeef525b2c0.sp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000003:1271";
    public const string ItemSlotBigLockIcon =
        "res://client/assets/官服原始/3788d2dad8aa19c6b62a855c992e1bf2a0daa4eb26da3a141a2e4a4ef281ccc1.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x0000008F:1896";
    /// <summary>
    /// A plain .was path under the classic-style folder rather than a pack spec, like the
    /// tutorial_2022 and 九黎连击 assets further down.
    /// </summary>
    public const string ItemPermanentLockIcon =
        "res://client/assets/经典风格/永久绑定锁.was";

    // ----- 货币 / 徽章 -----
    public const string IconSilver =
        "res://client/assets/官服原始/17a2beb96322854c031d53b5aadc2f1572ed9348985577a8b9a959daacb9485c.tp@官服原始_20261027_17:0x00000F74:1636";
    public const string IconSilverIngot =
        "res://client/assets/官服原始/3ddf016020a3773510befa54790ec75c38c37291290374fc1d202e039fe1cf63.sp@官服原始_20261027_3d:0x0000157B:1495";
    public const string IconReserve =
        "res://client/assets/官服原始/cd368459bd2ce65b9cbd2245cd23d02164428d7c753f75b4a705f0ae36efe85e.sp@官服原始_20261027_cd:0x00000545:1404";
    public const string IconCoinGold =
        "res://client/assets/官服原始/ee41f84b132b5d0029e1cde90d0915e67dc914b04b13807f177f2f74b5a29aff.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x0000027A:1528";
    public const string IconJade =
        "res://client/assets/官服原始/d9abf8daedfc17ef6c3e9a1d892ba55f7cbc80ceb75bf6255f0ceda5c307c115.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x000000B2:1500";
    public const string IconShenDouDou =
        "res://client/assets/官服原始/cf3b5da926b459410be334d8459fb9ae9a6798d5de1882ae64aa149b1a03535c.tp@官服原始_20261027_cf:0x00000556:3016";
    public const string IconLingDouDou =
        "res://client/assets/官服原始/0e0dfdd134294ebfd7ddc1abc6f4f9fa4e4c626f5af3451f5cac9e0a3a822fc7.tp@官服原始_20261027_0e:0x00000161:3260";
    public const string RedDotBadge =
        "res://client/assets/官服原始/a0be81930dcc2e365297fe4a4cafbc4cdaec58f69272c91efed93a7cce3f72d8.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x00000083:1256";
    public const string ClaimedStamp =
        "res://client/assets/官服原始/35f79c740bf72a68049615fa6dd2359942864bf88a76541c01067c97fe937ba6.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x0000008A:2816";
    public const string StarLit =
        "res://client/assets/官服原始/ce23d3f63952f3c69c5429bbee83bb2911b092a07e46ffa6b6c0a5ba7e0769aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000331:1444";
    public const string StarDim =
        "res://client/assets/官服原始/b0b618d1a9be4fe6f2872de350ad946e3c5eb9ceefadbc09fc3230e7bfe13a36.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000002B9:1416";
    public const string StagePedestal =
        "res://client/assets/官服原始/9e2309dafdffc63a4163d4323a1b92ab32af38ed4c3e5bddd100cd914a228537.tp@官服原始_20261027_9e:0x00000346:4388";
    public const string SpeechBubbleNineSlice =
        "res://client/assets/官服原始/4d7c4d7c30fb76f75041389a0da8bfb825f798dde2dba5df90fb85e2959ccbda.rp@官服原始_20261027_4d:0x00000C07:1010";

    /// <summary>
    /// A 16px frame on every edge. A slot smaller than 32px on either axis leaves no middle area to
    /// stretch.
    /// </summary>
    public static readonly Vector4I ItemSlotNormalPatch = new(16, 16, 16, 16);

    // 50px 主有效槽位底图直接使用官方 exact 46px 格图，本地坐标必须从 (-4,-4) 起
    // 长宽扩到底图右下外沿；50px 槽向右下各 4px，对应图鉴/战场物品按钮 bk 向外出血。
    public static readonly Vector2 ItemSlotOverlayOffset50 = new(-4, -4);
    public static readonly Vector2 ItemSlotOverlaySize50 = new(58, 58);

    public static readonly Vector2 ItemSlotOverlayOffset56 = new(-4, -4);
    public static readonly Vector2 ItemSlotOverlaySize56 = new(64, 64);

    /// <summary>
    /// Computes the box an overlay needs to bleed outward around a slot of any size. It scales the
    /// 4px-per-56px outset instead of using the two fixed presets, and returns an offset relative
    /// to the slot plus the enlarged size.
    /// </summary>
    public static (Vector2 Offset, Vector2 Size) ResolveItemOverlayBox(Vector2 slotSize)
    {
        // A zero or negative size on either axis, as with a control that has not been laid out
        // yet, falls back to the 50px preset rather than producing a collapsed or negative box.
        if (slotSize.X <= 0 || slotSize.Y <= 0)
        {
            return (ItemSlotOverlayOffset50, ItemSlotOverlaySize50);
        }

        // Each side's outset is slotSize × 4/56, rounded. A 56px slot gives 4, so offset (-4,-4)
        // and size 64×64, matching the 56 preset. A 50px slot gives 3.57, rounding to 4, so size
        // 58×58, matching the 50 preset. A 64px slot gives 4.57, rounding to 5, so offset (-5,-5)
        // and size 74×74.
        float outX = Mathf.Round(slotSize.X * (4f / 56f));
        float outY = Mathf.Round(slotSize.Y * (4f / 56f));
        return (new Vector2(-outX, -outY), new Vector2(slotSize.X + outX * 2f, slotSize.Y + outY * 2f));
    }

    /// <summary>
    /// Slot, avatar, dialogue and tab margins. The aliases ChangwanItemSlotNormalPatch,
    /// ItemSlot56Patch and DarkInsetBarPatch copy earlier fields and depend on source order, as
    /// noted for GoldWideButtonPatch.
    /// </summary>
    public static readonly Vector4I SkillSlotNormalPatch = new(6, 6, 6, 6);
    public static readonly Vector4I AvatarSlotPatch = new(20, 20, 20, 20);
    public static readonly Vector4I ChangwanItemSlotNormalPatch = ItemSlotNormalPatch;
    public static readonly Vector4I ItemSlot56Patch = ItemSlotNormalPatch;
    public static readonly Vector4I ItemSlotLockMaskPatch = new(10, 11, 11, 14);
    public static readonly Vector4I LightSilverSlotBarPatch = new(10, 10, 10, 10);
    public static readonly Vector4I DarkInsetBarPatch = LightSilverSlotBarPatch;
    public static readonly Vector4I DarkInsetPanelPatch = new(26, 19, 26, 23);
    public static readonly Vector4I SolidDarkDialogPatch = new(24, 24, 24, 24);
    /// <summary>对白框底图 img_对话框_bg2 的九宫边距。</summary>
    public static readonly Vector4I DialogueBgPatch = new(20, 9, 29, 17);
    public static readonly Vector4I SpeechBubblePatch = new(20, 20, 20, 20);
    /// <summary>
    /// Tab patches: the vertical system tab keeps four uneven margins (29, 5, 35, 18). The
    /// horizontal sub-tab fixes only its 28px and 34px side caps and stretches its full height.
    /// </summary>
    public static readonly Vector4I SysVerticalTabPatch = new(29, 5, 35, 18);
    public static readonly Vector4I SubHorizTabPatch = new(28, 0, 34, 0);
    /// <summary>与 BagPageTabButton 九宫接缝一致。</summary>
    public static readonly Vector4I BagPageTabPatch = SubHorizTabPatch;

    public const string Tutorial2022FocusRing =
        "res://client/assets/经典风格/tutorial_2022/focus_ring.was";
    public const string Tutorial2022FocusSmall =
        "res://client/assets/经典风格/tutorial_2022/focus_small.was";
    public const string Tutorial2022FocusSmallMask =
        "res://client/assets/经典风格/tutorial_2022/focus_small_mask.was";
    public const string Tutorial2022BtnFxFrame =
        "res://client/assets/经典风格/tutorial_2022/btn_fx_frame.was";
    public const string Tutorial2022TwoCharFrame =
        "res://client/assets/经典风格/tutorial_2022/two_char_frame.was";
    public const string Tutorial2022MouseRightClick =
        "res://client/assets/经典风格/tutorial_2022/mouse_right_click.was";
    public const string Tutorial2022ArrowUp =
        "res://client/assets/经典风格/tutorial_2022/arrow_up.was";
    public const string Tutorial2022ArrowDown =
        "res://client/assets/经典风格/tutorial_2022/arrow_down.was";
    public const string Tutorial2022ArrowLeft =
        "res://client/assets/经典风格/tutorial_2022/arrow_left.was";
    public const string Tutorial2022ArrowRight =
        "res://client/assets/经典风格/tutorial_2022/arrow_right.was";
    public const string Tutorial2022SpiritNormal =
        "res://client/assets/经典风格/tutorial_2022/spirit_normal.was";
    public const string Tutorial2022SpiritHappy =
        "res://client/assets/经典风格/tutorial_2022/spirit_happy.was";
    public const string Tutorial2022SpiritConfused =
        "res://client/assets/经典风格/tutorial_2022/spirit_confused.was";
    public const string Tutorial2022BtnSkip =
        "res://client/assets/经典风格/tutorial_2022/btn_skip.was";

    // ----- 成就 -----
    public const string AchieveToastScrollBg =
        "res://client/assets/官服原始/28cb8e48fe686610d1e5b6d8fabacf76e36ccf0d780837a8ec1bc46670811206.sp@官服原始_20261027_28:0x000012BE:29744";
    public const string AchieveToastScrollVfx =
        "res://client/assets/官服原始/2bdf7c1f3003c8831d09c89bf2ed7cdefff9d01ae4d84be04b92d66e35e17312.sp@官服原始_20261027_2b:0x00001494:153692";
    public const string AchieveToastFireworkVfx =
        "res://client/assets/官服原始/612abcd5e8135c7dd5a7228a62e54178b021b488fefd0d68ca0f75a00de95a1c.sp@官服原始_20261027_61:0x00000443:389340";
    public const string AchieveToastIconFrame =
        "res://client/assets/官服原始/d632b1c4987e5b5076cd4fad62e138906dc198da4db21abfadfe5a5e8277ac37.rp@官服原始_20261027_d6:0x0000049C:459";
    public const string AchieveCardInnerBg =
        "res://client/assets/官服原始/bea44106602e24f7e8eb475f0e1d742bc4d62f37f88d9ea978c950b75159dc03.sp@官服原始_20261027_be:0x00000F72:2748";
    public const string AchieveCardSmallBg =
        "res://client/assets/官服原始/7af2a3563552508d87e3ec999aa69d2d1ddcc1b9758da7ca89050d5cbaf8dd87.rp@官服原始_20261027_7a:0x000016C0:310";
    public const string AchieveCompletedStamp =
        "res://client/assets/官服原始/c91434862dd03a76a9900636038df0a92de4a8c72c65fd368105e25c023cf310.sp@官服原始_20261027_c9:0x000001DB:2580";
    public const string AchievePointPeachSmall =
        "res://client/assets/官服原始/7fbc8c1af4bbace77b8ca544c6fd4a44e978e3e5310583c2d840a93e94781db4.sp@官服原始_20261027_7f:0x0000117D:1128";
    public const string AchievePointPeach1 =
        "res://client/assets/官服原始/b6530de3e5cb88e77333bfc278d01e8c365db82d90cf734261f9a7ed379b07d5.sp@官服原始_20261027_b6:0x000007CB:1200";
    public const string AchievePointPeach2 =
        "res://client/assets/官服原始/f4d5abc61e179ed513eec1cde94e8913022fd148a75033e4ed46c2774cf497ab.sp@官服原始_20261027_f4:0x0000141D:1204";
    public const string AchievePointPeach3 =
        "res://client/assets/官服原始/eb573cefac5df6020026672e6ca637ecba6857a81c1f954a0e733d74186ba270.sp@官服原始_20261027_eb:0x00000829:1200";
    public const string AchievePointPeach4 =
        "res://client/assets/官服原始/10a15368a7f9ee4fad5d641d66c523c4ae101e2b2e5e8925f0401b4a5d9ea21a.sp@官服原始_20261027_10:0x00000F2C:1200";
    public const string AchievePointPeach5 =
        "res://client/assets/官服原始/01aa1bb458ca7b0c2ecf01d8f921f755be6271f9117ba20108f031b3666b8b20.sp@官服原始_20261027_01:0x00001019:1200";
    public const string AchieveShareBtn =
        "res://client/assets/官服原始/1e14e321573ad76ad60f88498f9bd3980181c4dbaccf064d2128e7d71aa0d8cf.sp@官服原始_20261027_1e:0x000001F1:3604";
    public const string AchieveExpandArrowDown =
        "res://client/assets/官服原始/1cf999792a77fae345e23982a453cd3b130e53510ce34d0ee91b2e5c6e10c306.sp@官服原始_20261027_1c:0x000017C4:1828";
    public const string AchieveExpandArrowUp =
        "res://client/assets/官服原始/54c236d9b0391f5cb25f7a15f28944dd46ca678ed804d0e740e032e0112a527a.sp@官服原始_20261027_54:0x00001240:1836";
    public const string AchieveCategoryIcon1001 =
        "res://client/assets/官服原始/bb9fee8942e83ed67f834c1ed6dd1044f10edd2eaa5f6fcfa66599ab506296c7.sp@官服原始_20261027_bb:0x00000F26:2164";
    public const string AchieveCategoryIcon1002 =
        "res://client/assets/官服原始/f9ffe88b5b75561bd6d7c0d589f7b3195db62fbba5e043331ac790441a2fc12f.sp@官服原始_20261027_f9:0x000018DE:2488";
    public const string AchieveCategoryIcon1003 =
        "res://client/assets/官服原始/a9d2400c27e8b592048b9bf2ea94d0c11c1073a4a81100afa8e40274d652f258.sp@官服原始_20261027_a9:0x000013C3:2728";
    public const string AchieveCategoryIcon1004 =
        "res://client/assets/官服原始/7fe23b3fd00c7c5f9a6d4d5bbe8b71a3a573eb9abc4a38f731e420918f226983.sp@官服原始_20261027_7f:0x00001520:2580";
    public const string AchieveCategoryIcon1005 =
        "res://client/assets/官服原始/7e5b3c1c016f833ae63e989fc3eb0d95ac77b4da1f4c7ec93f6e6669226324ca.sp@官服原始_20261027_7e:0x0000087B:3040";
    public const string AchieveCategoryIcon1006 =
        "res://client/assets/官服原始/638c0bceda4fde36edb1ec147c9ac839cf51bc81a979da8dfb7092e81edd7d0a.sp@官服原始_20261027_63:0x00000D5A:1588";
    public const string AchieveCategoryIcon1007 =
        "res://client/assets/官服原始/55463877949e805ce168499bd7918184ebe797b99fb1c0b13a44d00900268b2d.sp@官服原始_20261027_55:0x0000067E:2056";
    public const string AchieveCategoryIcon1008 =
        "res://client/assets/官服原始/6e017ba716d7083727f0bfa8d299845d19e306506b148ddae0980176e246deb3.sp@官服原始_20261027_6e:0x00000022:3296";

    // ==========================================================
    //  官方字色统一走 Rgb(byte) Color；禁止在各 UI 硬编码 255/...
    public const int TextCreamRgb = 0xF5EED8;
    /// <summary>
    /// EdgeDarkBrownRgb holds the same literal value as TextBrownDarkRgb but is an independent
    /// constant. ColoredGoldRgb and LabelEdgeRgb are const aliases that follow TextGoldRgb and
    /// TextOutlineDarkRgb automatically, so editing a source colour carries into the alias but not
    /// into the literal twin.
    /// </summary>
    public const int TextBrownDarkRgb = 0x5C3A1E;
    public const int EdgeDarkBrownRgb = 0x5C3A1E;
    public const int TextInkNavyRgb = 0x121423;
    public const int TextGoldRgb = 0xFFD966;
    public const int TextWhiteRgb = 0xFFFFFF;
    public const int TextOutlineBrownRgb = 0x4A1808;
    public const int TextOutlineDarkRgb = 0x1A120B;
    public const int DisabledDimRgb = 0x8A847C;
    public const int TextDangerRgb = 0xD92B2B;
    public const int TextSuccessRgb = 0x0E7A2B;
    public const int TextBattlingGreenRgb = 0x168A2E;
    public const int TextInfoCyanRgb = 0x4DA6FF;
    public const int TextMutedGrayRgb = 0x9AA4B2;
    public const int TreeGroupTextRgb = 0xB0C1F7;
    public const int TreeLeafNormalRgb = 0xB0BAE0;
    public const int ColoredGoldRgb = TextGoldRgb;
    public const int WarmGoldCodeRgb = 0xD4B87A;
    public const int LabelEdgeRgb = TextOutlineDarkRgb;
    /// <summary>
    /// The same size the styling helpers below assign as a literal 16 for button and tab captions.
    /// </summary>
    public const int WarmCaptionFontSize = 16;
    // 标准双栏窗体版式（导演台同尺寸）：816×544，外边距 16，左侧宽子页签栏 168。
    public const float PanelStandardW = 816f;
    public const float PanelStandardH = 544f;
    public const float WindowOuterPadX = 16f;
    public const float SubTabRailWideW = 168f;
    public const int TreeLeafHoverRgb = 0xECEFFF;
    public const int DialogueOptionNormalRedRgb = 0xFF4040;
    public const int DialogueOptionHoverYellowRgb = 0xFFFF66;

    // ----- 页签 / 勾选 -----
    public const string SysVerticalTabButton =
        "res://client/assets/官服原始/b92c92531a5c77c4a4bef185f4a9b09e57b3b32e947c51706494769fdb7a167b.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000017:3416";
    public const string SubHorizTabButton =
        "res://client/assets/官服原始/d14784e08fa34e6360f691efdbcf70fcb5ec16fba5c095994b26657033ce3248.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000004:3384";
    public const string LegacySquarePageTabSpec =
        "res://client/assets/官服原始/625a88fdf74909906187631daf0ae43d3527281ade108507995d116881ba5bd3.tp@官服原始_20261027_62:0x000008D9:2472";
    public const string BagPageTabButton =
        "res://client/assets/官服原始/d14784e08fa34e6360f691efdbcf70fcb5ec16fba5c095994b26657033ce3248.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000004:3384";
    public const string CheckboxIndicator =
        "res://client/assets/官服原始/0fc846c2cd0c5df02b6459b74ffb335fc075db495ec9e99f52b8dc2bfb472b31.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000003:4048";

    // ----- 浅底 / 深底 文本色 -----
    public const int LightBgContentRgb = 1184803;
    public const int LightBgHintRgb = 4540780;
    public const int LightBgRemindRgb = 33024;
    public const int LightBgEmphasizeRgb = 255;
    public const int LightBgSpecialRgb = 16711680;
    public const int DarkBgContentRgb = 16777215;
    public const int DarkBgGreyRgb = 9342606;
    public const int DarkBgHintRgb = 12828635;
    public const int DarkBgRemindRgb = 7205690;
    public const int DarkBgEmphasizeRgb = 16776961;
    public const int DarkBgSpecialRgb = 16260381;
    public const int EquipRuneGreenRgb = 5306384;
    public const int EquipSetBlueRgb = 5094132;
    public const int EquipRuneSetVioletRgb = 15631086;

    // ----- 金额分档色 -----
    public const int MoneyLightBlackRgb = 0;
    public const int MoneyLightBlueRgb = 255;
    public const int MoneyLightGreenRgb = 40704;
    public const int MoneyLightRedRgb = 16711680;
    public const int MoneyLightPurpleRgb = 8388863;
    public const int MoneyDarkWhiteRgb = 16777215;
    public const int MoneyDarkBlueRgb = 7513087;
    public const int MoneyDarkGreenRgb = 7205690;
    public const int MoneyDarkRedRgb = 16260381;
    public const int MoneyDarkPurpleRgb = 11427327;
    public const int MoneyDarkYiPinkRgb = 16732909;
    public const int MoneyDarkShiYiYellowRgb = 16776961;
    /// <summary>
    /// The SubWan, Wan, ShiWan, BaiWan and QianWan fields repeat, value for value, the Black/White,
    /// Blue, Green, Red and Purple tier fields above, for both light and dark backgrounds.
    /// </summary>
    public const int MoneyLightSubWanRgb = 0;
    public const int MoneyLightWanBlueRgb = 255;
    public const int MoneyLightShiWanGreenRgb = 40704;
    public const int MoneyLightBaiWanRedRgb = 16711680;
    public const int MoneyLightQianWanMagentaRgb = 8388863;
    public const int MoneyDarkSubWanRgb = 16777215;
    public const int MoneyDarkWanBlueRgb = 7513087;
    public const int MoneyDarkShiWanGreenRgb = 7205690;
    public const int MoneyDarkBaiWanRedRgb = 16260381;
    public const int MoneyDarkQianWanMagentaRgb = 11427327;

    public const string VfxMagicCircle =
        "res://client/assets/官服原始/1daef922dbc4420e1de3a9aca33da73fa1682c97bd8762909171f55fbc5d75da.tp@官服原始_20261027_1d:0x0000106F:1414756";
    public const string VfxSlotRingGlow =
        "res://client/assets/官服原始/befcfe18b9ee03dc5fe911bf4f64a9c8b0b30e60ec2be66b73eb5f43a52566cf.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000002F6:182716";
    public const string VfxTokenSparkle =
        "res://client/assets/官服原始/a91a31b100c1c9aa9ac1fecff52517bf07ae708728998d38efdbb50e39431dc8.tp@官服原始_20261027_a9:0x0000026A:84636";
    public const string VfxButtonSweep =
        "res://client/assets/官服原始/a0d285e53d18806a9e2f5a170f79796ad0eb5c00550a6675d86761e3630410ef.sp@官服原始_20261027_a0:0x000013F4:32308";

    // 召唤兽立绘
    public const string BeastPortraitFeiLian =
        "res://client/assets/官服原始/095a58345e6b7f0df65e65f7f1321b8317eab2a8148eaa90bd9855a2fb063371.tp@官服原始_20261027_09:0x00000880:23152";
    public const string BeastPortraitPopo =
        "res://client/assets/官服原始/eb516a6349bb19be49e0b982520c9571c3fd623d43effddb2e6176cfe2a2d951.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000396:6772";
    public const string BeastPortraitShenGou =
        "res://client/assets/官服原始/4eb65fe2abe21cf2917384eae1432c001eb014c15d8c41a0524b8c0023af9c23.tp@官服原始_20261027_4e:0x00001168:7080";
    public const string BeastPortraitXiaoBaiLong =
        "res://client/assets/官服原始/912749c0d250f5b65bab64338ada0ec4a1b2f8e3bc2a68b3f126aca7888c03bd.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000239:16768";

    // 物品图标
    public const string ItemIconJinChuangYao =
        "res://client/assets/官服原始/66f10f6010ed9e5f840b08b7b66d0afb5691ae4cca3c19e20295e1f7ae855620.sp@官服原始_20261027_66:0x0000169B:2688";
    public const string ItemIconHongLuoGeng =
        "res://client/assets/官服原始/a30dc3db063e1efcfa643499e73f7df88a6923f28762fb1e18d1f43cdcf6e43b.sp@官服原始_20261027_a3:0x00000148:2124";
    public const string ItemIconBaiSuiXiang =
        "res://client/assets/官服原始/8b392d64e4f8edaed2b6897dfc946ae277bdb440a0cf97043fd4551bb8311fee.sp@官服原始_20261027_8b:0x0000054D:2292";
    public const string ItemIconShenDouDou50 =
        "res://client/assets/官服原始/69cff0cadb8aa290102668976d7304a7454739caf996a70cf87677bdef6f4b62.sp@官服原始_20261027_69:0x0000139B:3904";
    public const string ItemIconGaoJiShouJue =
        "res://client/assets/官服原始/94e7b57ebaccb71b6207fc19ba5dc3457d362995f06f466e1818192182bf0026.sp@官服原始_20261027_94:0x00001617:2468";
    public const string ItemIconCaiGuo =
        "res://client/assets/官服原始/f02c7c7def9e9680a1ce4438a41c08fdbce6970534dc44d0707695144315c94b.sp@官服原始_20261027_f0:0x00000408:2108";
    public const string SkillIcon0001 =
        "res://client/assets/官服原始/1775ce513cf143abb015cf1955cafb1cdf8764b2e959a78173f914e1bae43f6e.sp@官服原始_client0_UI_4b8bc2445dad832c2ef82314e7fb624bd59ff187d08a0ed522753f8321d078c8:0x00000008:2432";
    public const string SkillIcon0305 =
        "res://client/assets/官服原始/bf5de432940983de9e5726adff63b809249f165c7842829da27f4483e1a5054a.sp@官服原始_20261027_bf:0x000008A8:2444";
    public const string SkillIcon0416 =
        "res://client/assets/官服原始/945ee4211b6a8cbde484ce1cccf43d544b81bc612272f69bec0d2df7b459937c.sp@官服原始_20261027_94:0x000008DC:2440";

    // 其它物品图标
    public const string ItemIconDingHunZhu =
        "res://client/assets/官服原始/8ce4784db2a31ead8804dd75e5680dee88f5bfbc051349ec2509ccebcfa624ee.sp@官服原始_20261027_8c:0x00001598:2520";
    public const string ItemIconJinLiuLu =
        "res://client/assets/官服原始/8ec2406e52beec7ce6fcf04f8271815d9f02c1eab28cbb7aec59fb4f300cbcc2.sp@官服原始_20261027_8e:0x00001283:2568";
    public const string ItemIconJiuZhuan =
        "res://client/assets/官服原始/ee9ce1fd163a944167b83ebc89fb579123e2484804262adfd6bb7abe26eb0456.sp@官服原始_20261027_ee:0x00000e97:2820";
    public const string ItemIconQingFengSword =
        "res://client/assets/官服原始/f27ab44ba9078538fe45c6a0bb9b5df3be64ad8e146b14bf8a731e59c55c8780.sp@官服原始_20261027_f2:0x00000c21:2256";
    public const string ItemIconCangBaoTu =
        "res://client/assets/官服原始/4817d7a115f9fc2369f52f47e901acda852b34f383044c536730e26de35a40bf.sp@官服原始_20261027_48:0x00000235:2876";

    // 召唤兽全身 .was
    public const string WasSuperFeiLian =
        "res://client/assets/官服原始/a12d9a6372dc2fc7575627bb12db45d3784a690368231eda104018e283b4a61e.sp@基础HD_召唤兽:0x00000f59:1370471";
    public const string WasSuperShenGou =
        "res://client/assets/官服原始/3ebbe42b77a199449e2c7e35b6ca4fed5ade5349635ddb97940db259b5e07219.sp@基础HD_召唤兽:0x00000618:497627";
    public const string WasSuperXiaoBaiLong =
        "res://client/assets/官服原始/ba6d9c7e00cb353990e0e42cdac6a218e081a98b44d9d48470475e362affb78c.sp@基础HD_召唤兽:0x000011a5:2317175";

    // 技能图标
    public const string SkillIconXunFeng =
        "res://client/assets/官服原始/5012489eb9c01593c7e2fe62f4c7b04ce3f3c7bbcb5b7490ce89170e2be11c03.sp@官服原始_20261027_50:0x000001c0:2352";
    public const string SkillIconShenYou =
        "res://client/assets/官服原始/fad488ff2306eb9f5dbb7e811d4edf482174ea9e3b3141bf6baf783f12a3bb88.sp@官服原始_20261027_fa:0x000013fd:2432";
    public const string SkillIconTouXi =
        "res://client/assets/官服原始/7366ff88b526e5032117b2c813959220b317935ba4538b619cce62ae46552804.sp@官服原始_20261027_73:0x0000096f:2448";

    public const string PetRainbowDyeIcon =
        "res://client/assets/官服原始/bee78f3ddf32192253bb2f475e20ebe3647a019826343a93e9118e9593aa23ba.sp@经典UI:0xbee78f3d:1968";
    public const string PetStarButton =
        "res://client/assets/官服原始/71a931c705311339e4fc2bbf5df3a92305828b75dca02a63292c635aedffcbbf.tp@对话立绘:0x51cb1e9e:6372";
    public const string PetStarIcon =
        "res://client/assets/官服原始/4396711ed875a67dea42780da4a83c1aa794ab1e2b050ee1e3c2d9724ce813b2.tp@对话立绘:0x4a8f27a9:1252";
    public const string PetModeBg =
        "res://client/assets/官服原始/49aa78385974e2dd6671e146969e74093babc3b06f977d86f04266f5ef96caf6.tp@对话立绘:0x416f0791:1292";
    public const string PetBuildToggleButton =
        "res://client/assets/官服原始/c8c97367354848c3fdbc70ca327a7d59461af834161cf47fcb84b7bd6c266465.tp@对话立绘:0xd8d7af35:2852";
    public const string PetStageButton =
        "res://client/assets/官服原始/d2f91e6941bf8d00697003308a9efe59615ff79de0efa45cebd0807ab16340f6.tp@对话立绘:0x0bb8e16b:3604";
    public const string PetCifuButton =
        "res://client/assets/官服原始/853ad794fefbfadd128bd08bdf16cfb1a6415b2c770882814bbef329fc168054.tp@对话立绘:0x47380b8f:2140";
    public const string PetCifuPopupBg =
        "res://client/assets/官服原始/d3ad7de685ad4bf4442678a3832205c8422260b0fe570e77869a933b6ffa5ca2.tp@对话立绘:0xc9c20ed7:152036";
    public const string PetCifuEvolveIcon =
        "res://client/assets/官服原始/7141cc11d1e6128f6d7f8c09409d4249e140f9d067ff6a146c3589e4def59a36.tp@经典UI:0x7141cc11:2088";
    public const string PetSkillArrowUp =
        "res://client/assets/官服原始/0dbdc017739d1ceaa126eebe05912d349c916b5242e3d75592036eae06c09bf5.tp@官服原始_client0_UI_4b8bc2445dad832c2ef82314e7fb624bd59ff187d08a0ed522753f8321d078c8:0x00000005:1344";
    public const string PetSkillArrowDown =
        "res://client/assets/官服原始/c7889710ac43a7e90161863fe7398b8b6dd956136a128f5bacf1b7416d62cc6f.tp@官服原始_client0_UI_4b8bc2445dad832c2ef82314e7fb624bd59ff187d08a0ed522753f8321d078c8:0x00000031:1332";
    public const string PetListParchmentBg =
        "res://client/assets/官服原始/2a456346ae165c8474f83757e2d4e30f45c9c583c313720fe9a17d836a9cfbd9.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x0000001E:2612";
    public const string PetStatPillBg =
        "res://client/assets/官服原始/9b035e167f002fe140ebaed00b95d967b2d5863a70f7602ffed08391f2e72543.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000196:1384";
    public const string PetExpTrackBg =
        "res://client/assets/官服原始/bf849338cff094e486d098a10d730feaaa60e89b6c81640dc1437a7c59de5798.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x000001F0:1208";
    public const string PetExpFillBar =
        "res://client/assets/官服原始/a2371da6ad3e5c4f1f6ecf61b016b10649006facc8bba5ab9d26b888eddbc61f.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x000001A5:1136";
    public const string PetInspectButton =
        "res://client/assets/官服原始/f06919f09e668ab6dd580cc33e6f36c5b3c56088da28dd6ea5b38a7c0a6ea164.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000281:1612";

    // ----- 背包 / 装备 / 玉魄 / 萌宠 / 珍宝阁 -----
    public const string BagGrid5x4Backdrop =
        "res://client/assets/官服原始/21b279f7f235a4a8eee9cdf56f376d289a1633967f0604c599016500b00b6d23.sp@官服原始_20261027_21:0x000010F6:10563";
    public const string ItemSlotBottomStrip =
        "res://client/assets/官服原始/3c0561a2c5cdb3c93e454a048f3df8505e184d544a64cc8c96b4979c0ba46f64.tp@官服原始_20261027_3c:0x00000078:1552";
    public const string ReincMemoryBorder =
        "res://client/assets/官服原始/0e1f5ea47c50cfd933a3bdfd5f10077efe19883eb9cf1595ae66b5968d766a0c.tp@官服原始_20261027_0e:0x000002FE:1944";
    public const string EquipSilhouettePart1 =
        "res://client/assets/官服原始/2e423dc2aa7b06acf7c5f5353f53d25378c4a60943ecb3fe7a5d1d2b4f6b54fc.tp@官服原始_20261027_2e:0x00000631:800";
    public const string EquipSilhouettePart2 =
        "res://client/assets/官服原始/38e51221f81af02174dbb383f44f41fe3ea041f0f02b060706db4ce452a024e4.sp@官服原始_20261027_38:0x00001553:2311";
    public const string EquipSilhouettePart3 =
        "res://client/assets/官服原始/424d75eb72c959e57fefd8ead3df8cf701835b72608e7053cb1ccede84109046.tp@官服原始_20261027_42:0x0000075C:592";
    public const string EquipSilhouettePart4 =
        "res://client/assets/官服原始/71808a06a92f339950cb8d112b86259d8716601b9f48ecb2f6d8dedc09d21a22.tp@官服原始_20261027_71:0x00000BF8:812";
    public const string EquipSilhouettePart5 =
        "res://client/assets/官服原始/c5de945ae2a261b80618ebac3b8cdfa4dd9f08305de4b81577dc92b4073061f5.tp@官服原始_20261027_c5:0x00001466:640";
    public const string EquipSilhouettePart6 =
        "res://client/assets/官服原始/d1a59e4c7f3362ef0141c5283bccc8fdc9054714dc9d2eb7c75f07155a2c46e6.tp@官服原始_20261027_d1:0x00000F54:704";
    public const string EquipSilhouettePart10 =
        "res://client/assets/官服原始/17a36160192a70e97a27c94c189a94711b0235cd62b5195f2b4a34a695b10150.tp@官服原始_20261027_17:0x00000F85:512";
    public const string EquipSilhouettePart11 =
        "res://client/assets/官服原始/4baee644436b135070a18494188295df9cf39526b7c48f222f89289204dd718c.tp@官服原始_20261027_4b:0x0000103C:624";
    public const string EquipSilhouettePart12 =
        "res://client/assets/官服原始/414600d65d7187165e5ed78f35ca876ccd9149bfe6fe3594fca60277acfdbb9c.tp@官服原始_20261027_41:0x0000064F:928";
    public const string EquipSilhouettePart13 =
        "res://client/assets/官服原始/3cbf6def6988c28bb8888db147b71c823e556683b538d2350b95fdf73d3e1a4a.tp@官服原始_20261027_3c:0x0000121C:976";
    public const string YupoBase =
        "res://client/assets/官服原始/5e02201eafd9b09d5dc5b285b5b940adf8da89eb7e273e2b8e9306b7d05d019a.tp@官服原始_20261027_5e:0x00000032:2824";
    public const string YupoYangEmpty =
        "res://client/assets/官服原始/2b711134f10cc2384bf2cd366292a33e6af056e6e26dcb28526f130ed97ab4a3.tp@官服原始_20261027_2b:0x00000A8E:1664";
    public const string YupoYinEmpty =
        "res://client/assets/官服原始/65235d1bba6259956823d8ce989627b5d5ab4166ded38fe412e08bfe7d79d282.tp@官服原始_20261027_65:0x00000354:1668";
    public const string YupoYangSlot =
        "res://client/assets/官服原始/c6f5004c7e21874eb18a6bbbd8d0ef4cb26203ec39861b0e5bbd20c7e37ff7c3.tp@官服原始_20261027_c6:0x00001763:1616";
    public const string YupoYinSlot =
        "res://client/assets/官服原始/71675e224a61a8976e5b8aa93370aec62c0f8e78103b1b7ddd9184c0362c66f3.tp@官服原始_20261027_71:0x000009AB:1584";
    public const string YupoYangHover =
        "res://client/assets/官服原始/6c02fe3b0bf08dcfa81285245cba7d26bb1e0d32a974f7fd6d2ee933df93e0b4.tp@官服原始_20261027_6c:0x00000048:2484";
    public const string YupoYinHover =
        "res://client/assets/官服原始/0552f9023a5bfc6dc236f0e7ab6c6843127f2ce73ec13237b7d836d6fe4e3db3.tp@官服原始_20261027_05:0x000007E1:2548";
    public const string YupoYangIcon =
        "res://client/assets/官服原始/2fe08ef2cac0dc4ca7e3b73a0ae385cf4c31a9290b1007524b29728d01287f0e.tp@官服原始_20261027_2f:0x000014AF:2724";
    public const string YupoYinIcon =
        "res://client/assets/官服原始/3c0e9eeb86eb1af1a49390e7337699f08b14f310bce6218dbb3cbda7b8b32060.tp@官服原始_20261027_3c:0x00000151:2648";
    public const string YupoYangCenter =
        "res://client/assets/官服原始/feda73173dee6703dd020fed2695a6b823fb584f974ace2255706e695e8e708d.tp@官服原始_20261027_fe:0x00001448:1908";
    public const string YupoYinCenter =
        "res://client/assets/官服原始/9c979e6327cec31925582ba585e20c444192334bb79a49975e4530bdfebd8275.tp@官服原始_20261027_9c:0x00000E3E:1832";
    public const string CutePetStageBg =
        "res://client/assets/官服原始/88f5c800dffe918c07ea3d62411a457e0d8640b973543c8e6a5bb84dbe0162dc.tp@官服原始_20261027_88:0x00001721:1292";
    public const string CutePetRotateBg =
        "res://client/assets/官服原始/43498aa550afaf7dad22cec89e9bd1fd36b6b1b518c406aa2e0b90fc4fe0f9a0.tp@官服原始_20261027_43:0x000006FC:2536";
    public const string CutePetRotateLeftArrow =
        "res://client/assets/官服原始/65d1073043db1a5bb7943d8ab5556e0156a1641bf4b5a4245e3746b39d19bfa1.sp@官服原始_20261027_65:0x00001358:676";
    public const string CutePetRotateRightArrow =
        "res://client/assets/官服原始/c9e361371b11e926c68464e6783b87f9fde2e61a770db51e6a9bbbd0bc0c3dde.sp@官服原始_20261027_c9:0x0000156D:668";
    public const string ZhenbaogeHeadBg =
        "res://client/assets/官服原始/81ffefb201178ee689b691149766cc394090903b51987e1180a19146e42ba05f.tp@官服原始_20261027_81:0x00001836:1944";
    public const string ZhenbaogeCardBg =
        "res://client/assets/官服原始/46ae9b593e5dc3c21991f9c4f73867a77dddcc3556f4a59fb7106f7a263f8ca0.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x000000B5:2464";
    public const string ZhenbaogeTreeParentBg =
        "res://client/assets/官服原始/6e03f0fc519e86e69572414fc14f3bea03222cf8252978c77c8c2abfefec77b5.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x0000011E:1520";
    public const string ZhenbaogeTreeChildBtn =
        "res://client/assets/官服原始/ee021a845816483ec744a2c94b248a582de2715cd33084a5cca11f9521e7e52f.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000277:20808";

    public const int OfficialBattleMaskRgb = 0x04104A;
    public const int OfficialBattleMaskAlpha = 0xB4;
    public const int OfficialBattleMaskLightAlpha = 0x64;
    /// <summary>
    /// Expression-bodied, so each read calls OfficialStaticUiAssets.GetSha again. Nothing here
    /// caches it, unlike ResolveStaticUiSpec, which memoises per enum value.
    /// </summary>
    public static string OfficialBattleSkillTipGlowSha
        => OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleSkillTipGlow);
    public const string OfficialBattleSkillTipFontPath = "res://client/assets/fonts/official_main_fzls.ttf";
    public const int OfficialBattleSkillTipFontSize = 18;
    public const int OfficialBattleSkillTipTextRgb = 0xFFFFFF;
    public const int OfficialBattleSkillTipEdgeRgb = 0x184A;
    public const int OfficialBattleSkillTipEdgeLen = 2;
    /// <summary>
    /// One property per battle state word, each forwarding its own UiTex member to
    /// OfficialStaticUiAssets.GetSha on every read.
    /// </summary>
    public static string OfficialWstateWordEvadeSha
        => OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleWstateEvade);
    public static string OfficialWstateWordImmuneSha
        => OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleWstateImmune);
    public static string OfficialWstateWordDodgeSha
        => OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleWstateDodge);
    public static string OfficialWstateWordParrySha
        => OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleWstateParry);
    public static string OfficialWstateWordForbidHealSha
        => OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleWstateHealBan);
    public static string OfficialWstateWordAntiSealSha
        => OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleWstateSealResist);
    public static string OfficialWstateWordHeavyWoundSha
        => OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleWstateSevereWound);
    public static string OfficialWstateWordReboundSha
        => OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleWstateReflect);
    /// <summary>
    /// Under Godot's z ordering, higher ZIndex draws over lower. SP bounce text (1015) sits above
    /// chat bubbles (1010), which sit above buff badges (1005).
    /// </summary>
    public const int BattleBuffBadgeOverlayZIndex = 1005;
    public const int BattleBubbleOverlayZIndex = 1010;
    public const int BattleSpBounceOverlayZIndex = 1015;
    /// <summary>
    /// Graphic tips come as text, edge and badge colour triples for the Mp, Wound, Alert and
    /// Neutral styles. All of them share BattleGraphicTipFontSize and BattleGraphicTipEdgeLen.
    /// </summary>
    public const int BattleGraphicTipFontSize = 16;
    public const int BattleGraphicTipEdgeLen = 2;
    public const int BattleGraphicTipMpTextRgb = 0x7FD4FF;
    public const int BattleGraphicTipMpEdgeRgb = 0x082654;
    public const int BattleGraphicTipMpBadgeRgb = 0x103B78;
    public const int BattleGraphicTipWoundTextRgb = 0xFFD9A0;
    public const int BattleGraphicTipWoundEdgeRgb = 0x5C1208;
    public const int BattleGraphicTipWoundBadgeRgb = 0x4A1812;
    public const int BattleGraphicTipAlertTextRgb = 0xFFE680;
    public const int BattleGraphicTipAlertEdgeRgb = 0x5C0E0E;
    public const int BattleGraphicTipAlertBadgeRgb = 0x521212;
    public const int BattleGraphicTipNeutralTextRgb = 0xFFFFFF;
    public const int BattleGraphicTipNeutralEdgeRgb = 0x102244;
    public const int BattleGraphicTipNeutralBadgeRgb = 0x142A4E;
    public const int BattleSpBounceTextRgb = 0xFF00FF;
    public const int BattleSpBounceEdgeRgb = 0x2A002A;
    public const int BattleSpBounceFontSize = 16;
    public const int BattleSpBounceEdgeLen = 1;
    /// <summary>
    /// JiuLi combo art lives in its own folder as plain .was paths. Digits are not listed
    /// individually but built by JiuLiComboDigitPath from the prefix below.
    /// </summary>
    public const string ClassicUiJiuLiComboBgPath =
        "res://client/assets/官服九黎连击/底板.was";
    public const string ClassicUiJiuLiComboTextPath =
        "res://client/assets/官服九黎连击/img_连击.was";
    /// <summary>
    /// Prefix only: JiuLiComboDigitPath appends a clamped single digit and ".was", giving for
    /// example ".../img_7.was".
    /// </summary>
    public const string ClassicUiJiuLiComboDigitPathPrefix =
        "res://client/assets/官服九黎连击/img_";
    public const string ClassicUiJiuLiComboSparkBigPath =
        "res://client/assets/官服九黎连击/火花粒子大.was";
    public const string ClassicUiJiuLiComboSparkMidPath =
        "res://client/assets/官服九黎连击/火花粒子中.was";
    public const string ClassicUiJiuLiComboSparkSmallPath =
        "res://client/assets/官服九黎连击/火花粒子小.was";
    /// <summary>
    /// Prefix ending in 号. JiuLiActionCountPath appends a clamped 1..5 and ".png", unlike the .was
    /// extension used for the combo digits.
    /// </summary>
    public const string ClassicUiJiuLiActionCountPathPrefix =
        "res://client/assets/经典风格/出手次数/号";

    /// <summary>
    /// Battle aliases. Const strings are substituted at compile time, and static readonly patch
    /// aliases copy the Vector4I during type initialisation, so any change belongs on the source
    /// field.
    /// </summary>
    public const string BattleSubpanelShellBg = DialogShellBg;
    public static readonly Vector4I BattleSubpanelShellPatch = DialogShellPatch;
    public const string BattleTransparentBg =
        "res://client/assets/官服原始/e81fa6e05cb86b547683a8caaf3450c5553e2b7ff2742abe4120d1a693922560.sp@官服原始_20261027_e8:0x00000303:8492";
    public static readonly Vector4I BattleTransparentPatch = new(20, 20, 20, 20);
    /// <summary>
    /// The same spec text as SectionHeaderBanner, written out again rather than aliased. Its patch
    /// does alias SectionHeaderBannerPatch.
    /// </summary>
    public const string BattleBlueHeaderBar =
        "res://client/assets/官服原始/4529a6421dbc23c38b2f980b03247e2567c0c4fe2073a9ccfbbd06672d18a137.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000110:4140";
    public static readonly Vector4I BattleBlueHeaderBarPatch = SectionHeaderBannerPatch;
    public const string BattleBlueHeaderPlainBar =
        "res://client/assets/官服原始/8105f71d223e4c3d9371cdd811a7ef253e28c836a04ca7c6badc80ebc742b709.sp@官服原始_20261027_81:0x000000A7:2187";
    public static readonly Vector4I BattleBlueHeaderPlainPatch = new(57, 0, 59, 0);
    /// <summary>
    /// Identical text to DarkInsetPanel. BattleInnerDeepSectionBg then aliases this, so all three
    /// resolve to one image with DarkInsetPanelPatch margins.
    /// </summary>
    public const string BattleInnerDarkBg =
        "res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248";
    public static readonly Vector4I BattleInnerDarkPatch = DarkInsetPanelPatch;
    public const string BattleInnerDeepSectionBg = BattleInnerDarkBg;
    public static readonly Vector4I BattleInnerDeepSectionPatch = DarkInsetPanelPatch;
    /// <summary>
    /// The battle skill slot mixes families: its normal background and selected frame come from the
    /// skill slot specs, but its hover frame is ItemSlotHover.
    /// </summary>
    public const string BattleSkillSlotDeepBg = SkillSlotNormal;
    public static readonly Vector4I BattleSkillSlotDeepPatch = SkillSlotNormalPatch;
    public const string BattleSkillSlotHoverFrame = ItemSlotHover;
    public const string BattleSkillSlotSelectedFrame = SkillSlotSelected;
    public const string BattleFiligreeLeft =
        "res://client/assets/官服原始/371925d28f825cf8c894ca61f58ed5bec227aec29b03506597de5c6d4a25a705.sp@官服原始_20261027_37:0x0000025C:1243";
    public const string BattleFiligreeRight =
        "res://client/assets/官服原始/d02d0a9219aac75b6d37569fd8a68fe2f84a3905fe65d6d1cc7bcb9a2bd55669.sp@官服原始_20261027_d0:0x00000457:1275";
    public static readonly Vector4I BattleFiligreeSidePatch = new(0, 8, 0, 9);
    public const string BattleBlueDivider = DividerLine;
    public static readonly Vector4I BattleBlueDividerPatch = DividerLinePatch;
    public const string BattleRedSmallButton = RedButton;
    public static readonly Vector4I BattleRedSmallButtonPatch = RedButtonPatch;
    /// <summary>单位横幅旁的已出手印戳。</summary>
    public const string BattleDeployedTag =
        "res://client/assets/官服原始/d5575d95a2297e96fe89d1662c2256db7590af59c327dd19a66ea5317e9442d9.sp@官服原始_20261027_d5:0x0000082D:1504";
    public const string BattleEmptyPlaceholderBg =
        "res://client/assets/官服原始/693a661bb0e3c421e603fc62a674b62058222a346c8e32b7be761670edf90b3d.tp@官服原始_20261027_69:0x00000560:11032";
    /// <summary>
    /// The battle progress names alias the generic progress spec and patches, so restyling the
    /// generic bar also restyles the battle one.
    /// </summary>
    public const string BattleProgressTrackBg = ProgressTrackBg;
    public const string BattleProgressFillBar = ProgressFillBar;
    public static readonly Vector4I BattleProgressTrackPatch = ProgressTrackPatch;
    public static readonly Vector4I BattleProgressFillPatch = ProgressFillPatch;

    public const string BattleListRowSelectedBg =
        "res://client/assets/官服原始/03653dcc256c64c14a22e6639e93d6fc772b32bbbc185189201643870969a6e1.tp@官服原始_20261027_03:0x0000097F:1292";
    public const string BattleListRowHoverBg =
        "res://client/assets/官服原始/1971747218282ff88809a66cf13c0cc9205fbb8c2319bcca0566869fca756312.tp@官服原始_20261027_19:0x00000AA6:1292";
    /// <summary>
    /// One patch serves both BattleListRowSelectedBg and BattleListRowHoverBg, so the two row
    /// images must share their slice geometry.
    /// </summary>
    public static readonly Vector4I BattleListRowBgPatch = new(17, 5, 20, 6);
    /// <summary>
    /// The same spec text as ItemSlotNormal, so a pet avatar frame uses the ordinary item slot
    /// background.
    /// </summary>
    public const string BattlePetAvatarFrameBg =
        "res://client/assets/官服原始/71c47c9aa72873b3b841bc08d7aef0a88aa31c8c9019d8297945528f34d66d27.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000002:1860";
    public const string BattlePetEquipWristIcon =
        "res://client/assets/官服原始/0b1e6a38535a2bd69b754ac4e688980a82f8d71fdefca8c003090d89a2f90fd1.sp@官服原始_20261027_0b:0x000002D3:2111";
    public const string BattlePetEquipNeckIcon =
        "res://client/assets/官服原始/32fb047c6a2746bbed35359a46c1cb9e0a182883a67140846331a900ef904329.sp@官服原始_20261027_32:0x000017ED:2303";
    public const string BattlePetEquipArmorIcon =
        "res://client/assets/官服原始/d4f578cf01d1b691f6ce3e1f60f32e682f20ac1d40136d64ae2062e386ee3013.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x000000AF:1972";
    public const string BattleAdvanceWarOpenIcon =
        "res://client/assets/官服原始/7675a9b3fac692103f7d384adb6a76741c701da79979161b6d9a3532bdd1fd73.sp@官服原始_20261027_76:0x00000B42:2416";
    public const string BattleAdvanceWarCloseIcon =
        "res://client/assets/官服原始/4217080519d39b377f7aef3e1d9afbff6111e884f853f52d624e923e671623c7.sp@官服原始_20261027_42:0x0000026E:2336";
    public const string BattleWarningBadgeIcon =
        "res://client/assets/官服原始/c579dc5f1aa88a10521909ed0bcb55afdb2e9f453af52c2352cff96ddc21b631.tp@官服原始_20261027_c5:0x00000B30:1348";
    public const string ItemSlotForbidIcon =
        "res://client/assets/官服原始/c92af97068655afd752cdf7e731e2989110002d4e94a2a2c2d76193f54bd10f6.sp@官服原始_20261027_c9:0x0000040C:1828";
    public const string FormationPersonButton =
        "res://client/assets/官服原始/bb6a3ed50ea49bc57acca7ffd6260873629d3fd85bcaa319b3705f205ae52285.sp@官服原始_20261027_bb:0x00000A1B:1968";

    /// <summary>
    /// Decimal packed RGB like the blocks above. The HP, MP, rage, SP and magic colours here also
    /// feed ResolveBossHpBarRgb's five-step cycle.
    /// </summary>
    public const int TextSilverRgb = 12109536;
    /// <summary>战斗状态列血量条。</summary>
    public const int BattleHpRedRgb = 15158332;
    /// <summary>
    /// Two greys for the wound part of an HP bar, kept separate from BattleHpRedRgb so the lost and
    /// capped segments can be drawn in distinct shades.
    /// </summary>
    public const int BattleHpWoundCapGrayRgb = 5066061;
    public const int BattleHpWoundLostGrayRgb = 10526880;
    public const int BattleMpBlueRgb = 6139362;
    public const int BattleRageOrangeRgb = 16750898;
    public const int BattleSpIvoryRgb = 16777200;
    public const int BattleDefaultMagicGreenRgb = 5306384;

    public static readonly Vector4I SearchInputBgPatch = new(14, 6, 14, 6);

    // 金额按 MoneyColor 分档着色。
    public static int ResolveMoneyColorRgb(long amount, bool onLightBg = false)
    {
        // Switch arms are tested top-down, so thresholds must stay in descending order; otherwise
        // a lower tier such as >= 10000 would capture larger amounts. On a light background 50,000
        // yields the 0x0000FF literal, 9,999 falls through to 0x000000, and negative amounts share
        // the red used for ≥1,000,000.
        if (onLightBg)
        {
            return amount switch
            {
                < 0 => 0xFF0000,
                >= 10000000 => 0x8000FF, >= 1000000 => 0xFF0000,
                >= 100000 => 0x009F00, >= 10000 => 0x0000FF,
                _ => 0x000000,
            };
        }

        // The dark branch adds ≥100,000,000 and ≥1,000,000,000 tiers. For example, 1,500,000
        // passes the three higher tests and lands on MoneyDarkRedRgb, the same colour returned for
        // negative amounts, while exactly 10,000 already counts as the blue tier because the tests
        // use >=.
        return amount switch
        {
            < 0 => MoneyDarkRedRgb,
            >= 1000000000 => MoneyDarkShiYiYellowRgb, >= 100000000 => MoneyDarkYiPinkRgb,
            >= 10000000 => MoneyDarkPurpleRgb, >= 1000000 => MoneyDarkRedRgb,
            >= 100000 => MoneyDarkGreenRgb, >= 10000 => MoneyDarkBlueRgb,
            _ => MoneyDarkWhiteRgb,
        };
    }
    /// <summary>
    /// Intent pin colours are const aliases of the general text colours, so the warning, support
    /// and focus pins follow TextDangerRgb, TextInfoCyanRgb and TextGoldRgb.
    /// </summary>
    public const int BattleIntentWarningRgb =
        TextDangerRgb;
    public const int BattleIntentSupportRgb =
        TextInfoCyanRgb;
    public const int BattleIntentFocusRgb =
        TextGoldRgb;

    /// <summary>
    /// Applies the shared button look: nine-slice settings, caption size and colours chosen by
    /// background and frame family. The frame list is assigned last from the single spec. A null
    /// button is ignored so callers can style optional nodes without checks.
    /// </summary>
    public static void StylePresetButton(OfficialButton btn, string frameSpec, Vector4I patch, bool goldLightBg = false)
    {
        if (btn == null)
        {
            return;
        }

        // StretchFlag 3 with TileCenter off is the same pairing StyleOfficialTabGroup writes when
        // it gets a skin, so buttons and tab groups slice their frames the same way.
        btn.StretchFlag = 3;
        btn.PatchMargins = patch;
        btn.TileCenter = false;
        btn.FontSize = 16;
        btn.ColorDisableRgb = DisabledDimRgb;
        // The gold light-background branch leaves ColorCheckRgb and EdgeLenCheck untouched. A
        // button that was styled before keeps whatever check values it had.
        if (goldLightBg)
        {
            btn.ColorRgb = TextInkNavyRgb;
            btn.ColorEnterRgb = TextWhiteRgb;
            btn.EdgeColorRgb = TextOutlineBrownRgb;
            btn.EdgeLen = 0;
        }
        else
        {
            btn.ColorRgb = TextCreamRgb;
            btn.ColorEnterRgb = TextGoldRgb;
            // Frames are matched by ordinal string. Only the blue secondary and blue square specs
            // get the dark outline; any other spec, including a null one, gets the brown outline.
            btn.EdgeColorRgb = string.Equals(frameSpec, BlueSecondaryButton, StringComparison.Ordinal)
                               || string.Equals(frameSpec, BlueSquareButton, StringComparison.Ordinal)
                ? TextOutlineDarkRgb
                : TextOutlineBrownRgb;
            btn.EdgeLen = 1;
            // Tab frames get a navy checked caption without outline. BagPageTabButton has exactly
            // the same text as SubHorizTabButton, so it takes this branch as well.
            if (string.Equals(frameSpec, SubHorizTabButton, StringComparison.Ordinal)
                || string.Equals(frameSpec, SysVerticalTabButton, StringComparison.Ordinal))
            {
                btn.ColorCheckRgb = TextInkNavyRgb;
                btn.EdgeLenCheck = 0;
            }
            else
            {
                // Non-tab buttons reset the checked colour to 0 and EdgeLenCheck to -1, so a
                // button first styled as a tab and then restyled does not keep the tab's checked
                // look.
                btn.ColorCheckRgb = 0;
                btn.EdgeLenCheck = -1;
            }
        }

        // Frames returns an empty array for a null or blank spec, so the button is then given no
        // frames rather than a list holding an empty entry.
        btn.SetFrames(Frames(frameSpec));
    }

    /// <summary>
    /// Colours are written unconditionally. Frames, stretch and margins change only when a skin
    /// spec is supplied, so passing none restyles the captions but keeps the group's current skin.
    /// </summary>
    public static void StyleOfficialTabGroup(OfficialTabGroup group, string skinSpec = null, Vector4I? patch = null)
    {
        if (group == null)
        {
            return;
        }

        group.ColorRgb = TextCreamRgb;
        group.ColorEnterRgb = TextGoldRgb;
        group.ColorCheckRgb = TextInkNavyRgb;
        group.ColorDisableRgb = DisabledDimRgb;
        group.EdgeColorRgb = TextOutlineDarkRgb;
        group.EdgeLen = 1;
        group.EdgeLenCheck = 0;
        // Only a non-empty skin replaces FramePaths. An omitted patch falls back to
        // SubHorizTabPatch, the horizontal tab slicing, even for a vertical skin unless the caller
        // passes its patch.
        if (!string.IsNullOrEmpty(skinSpec))
        {
            group.FramePaths = Frames(skinSpec);
            group.StretchFlag = 3;
            group.PatchMargins = patch ?? SubHorizTabPatch;
            group.TileCenter = false;
        }

        // RebuildButtons runs after every property above has been assigned, so it sees the final
        // colours and frames rather than a half-updated set.
        group.RebuildButtons();
    }

    /// <summary>
    /// Lays the group out as one horizontal row that spans targetSpanW exactly, then applies the
    /// bag tab skin. Captions must already be set, because the button count is read from them.
    /// </summary>
    public static void StyleBagPageTabGroup(OfficialTabGroup group, float targetSpanW = 254f, int gap = 2, float btnH = 22f)
    {
        if (group == null)
        {
            return;
        }

        // Null Captions count as 10 buttons, and an empty array as 1. Math.Max keeps the width
        // division below from dividing by zero.
        int count = Math.Max(1, group.Captions?.Length ?? 10);
        // With the defaults and 10 buttons the width is (254 − 2×9) / 10 = 23.6px. With 5 captions
        // it is (254 − 2×4) / 5 = 49.2px. Gaps are subtracted first so the row's total equals the
        // span.
        float btnW = (targetSpanW - gap * (count - 1)) / count;
        group.Direction = 0;
        group.InterGap = gap;
        group.ButtonSize = Vec(btnW, btnH);
        group.FontSize = 16;
        group.CaptionAlign = 0;
        group.CustomMinimumSize = Vec(targetSpanW, btnH);
        group.Size = Vec(targetSpanW, btnH);
        // BagPageTabButton and BagPageTabPatch equal the sub-tab spec and patch, so bag tabs share
        // the sub-tab skin and slicing.
        StyleOfficialTabGroup(group, BagPageTabButton, BagPageTabPatch);
    }

    /// <summary>
    /// Builds a styled tab group and returns it with a select delegate. Width is auto-sized from
    /// label length unless btnW is positive, and the group's size covers all buttons plus gaps.
    /// onChange is hooked to TabSelected, and the delegate clamps any index into range.
    /// </summary>
    public static (OfficialTabGroup, Action<int>) MakeOfficialTabBar(string[] labels, bool vertical = false,
        Action<int> onChange = null, int initialIndex = 0, float btnW = 0f, float btnH = 28f, int gap = 4)
    {
        // Null labels become an empty array, which still produces a group with one button's width
        // or height as its size.
        string[] captions = labels ?? Array.Empty<string>();
        int count = captions.Length;
        // Auto width. maxLen starts at 2 and counts UTF-16 chars, skipping null labels. Vertical
        // bars use a fixed 116px. Horizontal ones use max(82, maxLen×16+34): two-char labels give
        // 66, which is raised to 82, and a five-char label gives 114.
        if (btnW <= 0f)
        {
            int maxLen = 2;
            for (int i = 0; i < count; i++)
            {
                if (captions[i] != null && captions[i].Length > maxLen)
                {
                    maxLen = captions[i].Length;
                }
            }

            btnW = vertical ? 116f : Math.Max(82f, maxLen * 16f + 34f);
        }

        // Instantiated from the cached tab group scene and named OfficialTabBar before any
        // property is set.
        OfficialTabGroup tg = InstantiateKit<OfficialTabGroup>(TabGroupScenePath, "OfficialTabBar");
        tg.Direction = vertical ? 1 : 0;
        tg.InterGap = gap;
        tg.ButtonSize = Vec(btnW, btnH);
        tg.FontSize = 16;
        tg.CaptionAlign = 0;
        tg.Captions = captions;
        // The initial index is clamped into 0..count−1, so a value of 7 with three labels selects
        // the last tab. With no labels it is 0.
        tg.SelectedIndex = count > 0 ? Math.Clamp(initialIndex, 0, count - 1) : 0;
        StyleOfficialTabGroup(tg, vertical ? SysVerticalTabButton : SubHorizTabButton,
            vertical ? SysVerticalTabPatch : SubHorizTabPatch);
        // With three horizontal 82px buttons and gap 4 the size is 3×82 + 2×4 = 254 by 28.
        // Vertically the same labels give 116 by 3×28 + 2×4 = 92. The size is set as both minimum
        // and current size so containers cannot shrink the bar.
        Vector2 size = vertical
            ? Vec(btnW, count > 0 ? count * btnH + (count - 1) * gap : btnH)
            : Vec(count > 0 ? count * btnW + (count - 1) * gap : btnW, btnH);
        tg.CustomMinimumSize = size;
        tg.Size = size;
        if (onChange != null)
        {
            // The lambda forwards the index unchanged. Setting SelectedIndex through the returned
            // delegate may raise TabSelected depending on the group's own logic, so onChange
            // should tolerate repeated indices.
            tg.TabSelected += idx => onChange(idx);
        }

        // The delegate captures count at creation. Replacing Captions later does not change its
        // clamping range, and with no labels it does nothing.
        Action<int> select = idx =>
        {
            if (count <= 0)
            {
                return;
            }

            tg.SelectedIndex = Math.Clamp(idx, 0, count - 1);
        };
        return (tg, select);
    }

    /// <summary>
    /// Builds a StyleBoxTexture from the first frame of OfficialTooltipBg, with
    /// OfficialTooltipPatch margins, 8px horizontal and 6px vertical content padding, and a white
    /// modulate whose alpha comes from alphaByte.
    /// </summary>
    public static StyleBoxTexture CreateOfficialTooltipStyleBox(int alphaByte = 255)
    {
        StyleBoxTexture box = new();
        ImageTexture[] frames = OfficialKitAssets.GetFrames(Frames(OfficialTooltipBg));
        // If the spec yields no frames, the box keeps no texture but still receives margins and
        // padding, so callers get a box that draws nothing rather than null.
        ImageTexture tex = frames.Length != 0 ? frames[0] : null;
        if (tex != null)
        {
            box.Texture = tex;
        }

        box.TextureMarginLeft = OfficialTooltipPatch.X;
        box.TextureMarginTop = OfficialTooltipPatch.Y;
        box.TextureMarginRight = OfficialTooltipPatch.Z;
        box.TextureMarginBottom = OfficialTooltipPatch.W;
        box.ContentMarginLeft = 8f;
        box.ContentMarginTop = 6f;
        box.ContentMarginRight = 8f;
        box.ContentMarginBottom = 6f;
        // Textures detected as horizontal scanline strips are tiled on both axes so their line
        // pattern is repeated instead of smeared. All other textures, and a missing texture,
        // stretch.
        StyleBoxTexture.AxisStretchMode stretch = tex != null && OfficialKitAssets.IsHorizontalScanlineTexture(tex)
            ? StyleBoxTexture.AxisStretchMode.Tile
            : StyleBoxTexture.AxisStretchMode.Stretch;
        box.AxisStretchHorizontal = stretch;
        box.AxisStretchVertical = stretch;
        // alphaByte is clamped to 0..255 before use, so 300 behaves as 255 and −5 as 0. The colour
        // stays white so only transparency changes.
        box.ModulateColor = OfficialKitAssets.Rgb(TextWhiteRgb, Math.Clamp(alphaByte, 0, 255));
        return box;
    }

    /// <summary>
    /// Builds a #c tag with six uppercase hex digits from the low 24 bits. TextGoldRgb gives
    /// "#cFFD966", and any higher bits are dropped, so −1 gives "#cFFFFFF".
    /// </summary>
    public static string ColorTag(int rgb) => "#c" + (rgb & 0xFFFFFF).ToString("X6", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Wraps text between a colour tag and a reset tag. WrapColor(TextGoldRgb, "x") returns
    /// "#cFFD966x#D", and FormatXyqCurrency passes "#n" instead on dark backgrounds.
    /// </summary>
    public static string WrapColor(int rgb, string text, string resetTag = "#D") => ColorTag(rgb) + text + resetTag;
    /// <summary>
    /// Digits are clamped to 0..9 with invariant formatting, so 12 maps to ".../img_9.was" and −3
    /// to ".../img_0.was". Callers must split multi-digit combos themselves.
    /// </summary>
    public static string JiuLiComboDigitPath(int digit)
        => ClassicUiJiuLiComboDigitPathPrefix + Math.Clamp(digit, 0, 9).ToString(System.Globalization.CultureInfo.InvariantCulture) + ".was";

    /// <summary>
    /// Counts are clamped to 1..5, so 0 yields the "号1.png" path and 8 the "号5.png" path.
    /// </summary>
    public static string JiuLiActionCountPath(int count)
        => ClassicUiJiuLiActionCountPathPrefix + Math.Clamp(count, 1, 5).ToString(System.Globalization.CultureInfo.InvariantCulture) + ".png";
    /// <summary>
    /// Bars 1 and below are red. Later bars cycle every five on (barIndex−1) % 5: bar 2 orange, 3
    /// focus gold, 4 green, 5 purple, 6 red again, 7 orange.
    /// </summary>
    public static int ResolveBossHpBarRgb(int barIndex)
        => barIndex <= 1 ? BattleHpRedRgb : ((barIndex - 1) % 5) switch
        {
            0 => BattleHpRedRgb,
            1 => BattleRageOrangeRgb,
            2 => BattleIntentFocusRgb,
            3 => BattleDefaultMagicGreenRgb,
            _ => MoneyDarkPurpleRgb,
        };

    public static string ResolveStaticUiSpec(OfficialStaticUiAssets.UiTex tex)
    {
        if (StaticUiSpecCache.TryGetValue(tex, out string cached))
        {
            return cached;
        }

        string spec = string.Empty;
        // Any exception from Describe or the formatting is swallowed and becomes the empty string.
        // EntryId prints as eight uppercase hex digits, so entry 0x110 becomes "0x00000110", and
        // Bytes prints in decimal.
        try
        {
            OfficialAssetLibrary.Asset asset = OfficialStaticUiAssets.Describe(tex);
            spec = $"res://{asset.AssetPath}@{asset.PackName}:0x{asset.EntryId:X8}:{asset.Bytes}";
        }
        catch
        {
            spec = string.Empty;
        }

        // Both successful and failed results are stored, so later calls for the same texture
        // return at the cache lookup above without touching the asset description again.
        StaticUiSpecCache[tex] = spec;
        return spec;
    }

    /// <summary>
    /// An empty spec, meaning a failed or cached-failed lookup, becomes an empty frame list,
    /// matching what Frames returns for a blank spec.
    /// </summary>
    public static string[] ResolveStaticUiFrames(OfficialStaticUiAssets.UiTex tex)
    {
        string spec = ResolveStaticUiSpec(tex);
        return string.IsNullOrEmpty(spec) ? Array.Empty<string>() : new[] { spec };
    }

    /// <summary>
    /// Keyed by the UiTex enum and filled only by ResolveStaticUiSpec. Entries are never removed,
    /// so each value's first result stays for the process lifetime.
    /// </summary>
    private static readonly Dictionary<OfficialStaticUiAssets.UiTex, string> StaticUiSpecCache = new();

    /// <summary>官服勾选框按选中态：白底暗徽章 vs 金框深卡；用中心采样近白判定。</summary>
    public static bool UsesLightCheckedFrame(string[] framePaths)
    {
        // Null or empty input, or a blank first entry, counts as a dark checked frame.
        if (framePaths == null || framePaths.Length == 0 || string.IsNullOrEmpty(framePaths[0]))
        {
            return false;
        }

        string head = framePaths[0];
        // The tab specs are known light and the blue secondary and gold specs known dark, so those
        // skip loading and sampling. The ordinal match also catches identical constants such as
        // BagPageTabButton and GoldWideButton.
        if (string.Equals(head, SubHorizTabButton, StringComparison.Ordinal)
            || string.Equals(head, SysVerticalTabButton, StringComparison.Ordinal))
        {
            return true;
        }

        if (string.Equals(head, BlueSecondaryButton, StringComparison.Ordinal)
            || string.Equals(head, GoldButton, StringComparison.Ordinal))
        {
            return false;
        }

        // Other specs are judged from pixels. The frame index comes from
        // OfficialButtonFrames.Select for the Normal state with its flag set, and any out-of-range
        // or null result counts as dark.
        ImageTexture[] frames = OfficialKitAssets.GetFrames(framePaths);
        int? pick = OfficialButtonFrames.Select(frames.Length, OfficialButtonState.Normal, true);
        if (!pick.HasValue || pick.Value < 0 || pick.Value >= frames.Length || frames[pick.Value] == null)
        {
            return false;
        }

        Image img = frames[pick.Value].GetImage();
        if (img == null || img.IsEmpty())
        {
            return false;
        }

        // Only the central half on each axis is sampled, so borders don't sway the result. Max
        // with x0+1 keeps one column or row for tiny images. An 80×30 frame covers x 20..59 and y
        // 7..21, sampled every second pixel: 20 × 8 = 160 points.
        int w = img.GetWidth();
        int h = img.GetHeight();
        int x0 = w / 4;
        int x1 = Math.Max(x0 + 1, w * 3 / 4);
        int y0 = h / 4;
        int y1 = Math.Max(y0 + 1, h * 3 / 4);
        double luma = 0;
        int n = 0;
        for (int y = y0; y < y1; y += 2)
        {
            for (int x = x0; x < x1; x += 2)
            {
                Color c = img.GetPixel(x, y);
                // Pixels at half alpha or less are skipped so transparent corners or cut-outs
                // inside the centre do not count as dark.
                if (c.A <= 0.5f)
                {
                    continue;
                }

                // Luma uses the BT.601 weights on Godot's 0..1 colour channels, so a pure white
                // pixel adds 1.0 and pure black adds 0.
                luma += 0.299 * c.R + 0.587 * c.G + 0.114 * c.B;
                n++;
            }
        }

        // The frame counts as light only when at least one opaque sample was taken and the mean
        // luma reaches 0.65. A centre with only transparent samples counts as dark.
        return n > 0 && luma / n >= 0.65;
    }

    // ==========================================================
    //  工具
    // ==========================================================

    private static readonly Dictionary<string, PackedScene> SceneCache = new(StringComparer.Ordinal);

    /// <summary>
    /// A null, empty or whitespace spec yields an empty array, never a one-element array holding a
    /// blank entry.
    /// </summary>
    public static string[] Frames(string singleSpec)
        => string.IsNullOrWhiteSpace(singleSpec) ? Array.Empty<string>() : new[] { singleSpec };

    /// <summary>
    /// Shorthand for new Vector2(x, y), used by the layout helpers.
    /// </summary>
    public static Vector2 Vec(float x, float y) => new(x, y);

    /// <summary>跨锚 Control 不能直接用 Position/Size；收成 0 锚后再摆位。</summary>
    public static void ApplyBox(Control node, float x, float y, float w, float h)
    {
        if (node == null)
        {
            return;
        }

        // Only spanning anchors are reset. A node whose anchors coincide on both axes, even at a
        // non-zero point such as the centre, keeps them.
        if (node.AnchorLeft != node.AnchorRight || node.AnchorTop != node.AnchorBottom)
        {
            node.AnchorLeft = node.AnchorTop = node.AnchorRight = node.AnchorBottom = 0f;
        }

        Vector2 position = Vec(x, y);
        // Negative width or height is clamped to zero. The box is set as both CustomMinimumSize
        // and Size so a parent container cannot shrink it below the requested size.
        Vector2 size = Vec(Math.Max(0f, w), Math.Max(0f, h));
        node.Position = position;
        node.CustomMinimumSize = size;
        node.Size = size;
    }
    /// <summary>
    /// Loads each scene at most once per path while it keeps succeeding. A failed load is not
    /// cached, so the next call tries GD.Load again, and the method returns null instead of
    /// throwing.
    /// </summary>
    public static T InstantiateKit<T>(string scenePath, string nodeName = null) where T : Node
    {
        if (!SceneCache.TryGetValue(scenePath, out PackedScene scene) || scene == null)
        {
            scene = GD.Load<PackedScene>(scenePath);
            if (scene != null)
            {
                SceneCache[scenePath] = scene;
            }
        }

        // The name is applied only when one is given. Otherwise the node keeps the scene root's
        // name, and several unnamed instances under one parent may then be renamed by Godot on
        // AddChild.
        T node = scene == null ? null : scene.Instantiate<T>();
        if (node != null && !string.IsNullOrEmpty(nodeName))
        {
            node.Name = nodeName;
        }

        return node;
    }
    /// <summary>
    /// The parent must be non-null because it is dereferenced immediately. An existing child with
    /// this name and type is returned as it is. Otherwise a new instance with that name is added,
    /// and nothing is added if the scene fails to load. Without a scene path the kit scene named
    /// after T is used (official_kit/T.tscn).
    /// </summary>
    public static T EnsureKitChild<T>(Node parent, string childName, string scenePath = null) where T : Node
    {
        // For T = OfficialButton the default path is ".../official_kit/OfficialButton.tscn", which
        // equals ButtonScenePath.
        scenePath ??= $"res://client/scripts/ui/official_kit/{typeof(T).Name}.tscn";
        T node = parent.GetNodeOrNull<T>(childName);
        if (node != null)
        {
            return node;
        }

        // InstantiateKit names the new node childName, which is what lets the next call with the
        // same name find it through GetNodeOrNull instead of adding a duplicate.
        node = InstantiateKit<T>(scenePath, childName);
        if (node != null)
        {
            parent.AddChild(node);
        }

        return node;
    }
    // ----------------------------------------------------------
    //  货币
    // ----------------------------------------------------------

    /// <summary>
    /// 金额按分档着色，同时可渲染千分位逗号（"1,000"）。
    /// </summary>
    public static string FormatXyqCurrency(long amount, bool useThousandsSeparator = true, bool tieredColor = true,
        bool lightSlotBackground = false)
    {
        // "N0" with the invariant culture groups by comma and drops decimals: 1234567 becomes
        // "1,234,567" and −1234 becomes "-1,234". Without the separator the plain invariant digits
        // are used.
        string body = useThousandsSeparator
            ? amount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
            : amount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (!tieredColor)
        {
            return body;
        }

        // The tier is chosen from the raw amount, not the formatted text. For example, 1234567 on
        // a dark background gets MoneyDarkRedRgb and returns ColorTag of that colour, then
        // "1,234,567", then "#n". Light backgrounds end with "#D" instead.
        int rgb = ResolveMoneyColorRgb(amount, lightSlotBackground);
        return WrapColor(rgb, body, lightSlotBackground ? "#D" : "#n");
    }
}
