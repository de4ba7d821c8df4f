/*
 * Checks the account- and character-side shared rules. It covers feature permissions read from a
 * JSON snapshot, skill-unlock and formation lookups, and the official selections kept inside the
 * wardrobe JSON (bubble frame, skill skins, cute pet). It also loads bubble-frame,
 * status-encyclopedia and layer-collision data from inline JSON and pins which entries get
 * skipped. The bubble-frame and status catalogs are static, so each Load or Init replaces what
 * earlier calls left, and the asserts after it read that shared state.
 */
using Lordemex.SharedLogic;
using Lordemex.SharedLogic.Encyclopedia;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Wardrobe;
using Xunit;

namespace DORSAREN.Tests;

// Account permissions, skill unlocks, formations, wardrobe selections and the status/bubble catalogs.
public class SharedLogicAccountAndCharacterTests
{
    [Fact]
    public void PermissionsAreAllOnWithoutASnapshotAndKeepOnlyTheSixKnownKeys()
    {
        // A null snapshot means no restriction: each of the six known keys comes back enabled.
        var none = AccountFeaturePermissionKeys.ToEffectiveDictionary((string?)null);
        Assert.Equal(6, none.Count);
        Assert.All(none.Values, Assert.True);

        // Once a snapshot parses, only known keys survive, and a known key the snapshot omits
        // reads as disabled, which is why pet_jinyi is false while skill_skin is true.
        var parsed = AccountFeaturePermissionKeys.ToEffectiveDictionary("{\"skill_skin\":true,\"bogus\":true}");
        Assert.True(AccountFeaturePermissionKeys.IsEnabled(parsed, "skill_skin"));
        Assert.False(parsed.ContainsKey("bogus"));
        Assert.False(AccountFeaturePermissionKeys.IsEnabled(parsed, "pet_jinyi"));
        // A null dictionary passed to IsEnabled also means unrestricted, and text that is not JSON
        // behaves like a null snapshot.
        Assert.True(AccountFeaturePermissionKeys.IsEnabled(null, "skill_skin"));
        Assert.All(AccountFeaturePermissionKeys.ToEffectiveDictionary("not json").Values, Assert.True);
    }

    [Fact]
    public void PermissionLabelsFallBackToTheKey()
    {
        Assert.Equal("冒泡框", AccountFeaturePermissionKeys.GetDisplayName("chat_bubble_skin"));
        // A key with no label is returned unchanged.
        Assert.Equal("unknown_key", AccountFeaturePermissionKeys.GetLabel("unknown_key"));
    }

    [Fact]
    public void SkillUnlocksMatchTrimmedKeysAndTreatNullAsLocked()
    {
        // These counts pin the size of both lists, so adding or removing a life skill or
        // cultivation key must update these numbers.
        Assert.Equal(13, AccountSkillUnlockHelper.AllLifeSkills.Count);
        Assert.Equal(9, AccountSkillUnlockHelper.AllCultivationKeys.Count);
        // Entries in the unlocked list are trimmed before comparing, and a null list unlocks
        // nothing.
        Assert.True(AccountSkillUnlockHelper.IsUnlocked(new[] { " 冥想 " }, "冥想"));
        Assert.False(AccountSkillUnlockHelper.IsUnlocked(null, "冥想"));
        Assert.Equal("猎术修炼", AccountSkillUnlockHelper.GetCultivationDisplayName("hunting"));
        // An unknown cultivation key displays as itself.
        Assert.Equal("x", AccountSkillUnlockHelper.GetCultivationDisplayName("x"));
    }

    [Fact]
    public void FormationLevelsAndScale()
    {
        var learned = new Dictionary<string, int> { ["天覆阵"] = 25, ["乱阵"] = 3 };
        // With no learned map the formation 普通 reads as level 0, not null.
        Assert.Equal(0, AccountFormationHelper.GetLevel(null, "普通"));
        // A stored 25 comes back as 20, so levels are capped at 20; an unlearned formation, or one
        // that is not valid even though it is stored (the level-3 entry), gives null.
        Assert.Equal(20, AccountFormationHelper.GetLevel(learned, "天覆阵"));
        Assert.Null(AccountFormationHelper.GetLevel(learned, "地载阵"));
        Assert.Null(AccountFormationHelper.GetLevel(learned, "乱阵"));
        Assert.False(AccountFormationHelper.IsValidFormation("乱阵"));
        Assert.True(AccountFormationHelper.IsLearned(learned, "天覆阵"));
        Assert.Equal(10, AccountFormationHelper.SpecialFormations.Count);
        // The three points fit 1 + 0.015 per level with anything above 20 counted as 20: level 10
        // gives 1.15 and level 25 gives 1.3.
        Assert.Equal(1.0, AccountFormationHelper.ScaleForLevel(0), 6);
        Assert.Equal(1.15, AccountFormationHelper.ScaleForLevel(10), 6);
        Assert.Equal(1.3, AccountFormationHelper.ScaleForLevel(25), 6);
    }

    [Fact]
    public void BubbleFrameChoiceRoundTripsThroughTheWardrobeJson()
    {
        // Hue 420 is wrapped into one turn, so the parsed choice holds 60; stripping the entry
        // again restores the original JSON with only the head slot.
        string json = OfficialBubbleFrameSelection.WriteIntoWardrobeJson("{\"head\":\"7\"}", 3120, 420, true);
        var choice = OfficialBubbleFrameSelection.ParseFromWardrobeJson(json);
        Assert.Equal(new OfficialBubbleFrameSelection.Choice(3120, 60), choice);
        Assert.Equal("{\"head\":\"7\"}", OfficialBubbleFrameSelection.StripFromWardrobeJson(json));

        // Writing eid 0 and hue 0 reads back as the default choice, and the last flag decides
        // whether an explicit entry stays in the JSON or is removed.
        string reset = OfficialBubbleFrameSelection.WriteIntoWardrobeJson(json, 0, 0, true);
        Assert.True(OfficialBubbleFrameSelection.ParseFromWardrobeJson(reset).IsDefault);
        Assert.True(OfficialBubbleFrameSelection.HasExplicitEntry(reset));
        Assert.False(OfficialBubbleFrameSelection.HasExplicitEntry(OfficialBubbleFrameSelection.WriteIntoWardrobeJson(json, 0, 0, false)));
    }

    [Fact]
    public void BubbleFrameValueNeedsEidAndHue()
    {
        var parsed = OfficialBubbleFrameSelection.Empty;
        // A value without the hue part is rejected and the ref argument keeps its default; a
        // negative hue wraps, so -60 becomes 300.
        Assert.False(OfficialBubbleFrameSelection.TryParseValue("3120", ref parsed));
        Assert.True(parsed.IsDefault);
        Assert.True(OfficialBubbleFrameSelection.TryParseValue("3120:-60", ref parsed));
        Assert.Equal(300, parsed.HueDegrees);
    }

    [Fact]
    public void SkillSkinsAreANestedJsonMapAndStripLeavesOtherSlots()
    {
        // skill_skins holds a second JSON object encoded as a string; the entry with an empty set
        // name is dropped, leaving one.
        const string json = "{\"skill_skins\":\"{\\\"s1\\\":\\\"set_a\\\",\\\"s2\\\":\\\"\\\"}\",\"chat_bubble\":\"5:0\"}";
        var map = OfficialSkillSkinSelection.ParseFromWardrobeJson(json);
        Assert.Equal("set_a", Assert.Single(map).Value);
        var selection = new Dictionary<string, string> { ["skill_skins"] = "{}", ["chat_bubble"] = "5:0", ["head"] = "1" };
        // Each Strip removes only its own slot from the selection dictionary, so after both only
        // head remains.
        OfficialSkillSkinSelection.StripFromDictionary(selection);
        OfficialBubbleFrameSelection.StripFromDictionary(selection);
        Assert.Equal("head", Assert.Single(selection).Key);
    }

    [Fact]
    public void BubbleCatalogLoadSkipsBadAndDuplicateEids()
    {
        // Eid 0 and the repeated eid 9 are skipped, so the first name B wins; frames come back
        // ordered by eid, and blank stage-background hashes are dropped.
        Assert.True(OfficialBubbleFrameCatalog.Load(
            "{\"frames\":[{\"eid\":9,\"name\":\"B\"},{\"eid\":0,\"name\":\"x\"},{\"eid\":2,\"name\":\"A\",\"allow_color\":true},{\"eid\":9,\"name\":\"dup\"}],\"stage_background_shas\":[\"aa\",\" \"]}"));
        Assert.Equal(new[] { 2, 9 }, OfficialBubbleFrameCatalog.All.Select(e => e.Eid));
        Assert.True(OfficialBubbleFrameCatalog.TryGet(9, out var e9) && e9.Name == "B");
        Assert.Equal(new[] { "aa" }, OfficialBubbleFrameAssets.StageBackgroundShas);
        // A failed load returns false and keeps the frames loaded before.
        Assert.False(OfficialBubbleFrameCatalog.Load("oops"));
        Assert.Equal(2, OfficialBubbleFrameCatalog.All.Count);
    }

    [Fact]
    public void StatusCatalogFiltersByStateAndKeywordAndOrdersGroups()
    {
        // Ids are trimmed, and entries with a repeated or missing id are dropped; groups not named
        // in group_order, here the category of s2, are appended after the listed ones.
        StatusEncyclopediaCatalog.Init("{\"group_order\":[\"控制\"],\"entries\":[" +
            "{\"id\":\" s1 \",\"name\":\"混乱\",\"group\":\"控制\",\"development_status\":\"已实现\"}," +
            "{\"id\":\"s2\",\"name\":\"中毒\",\"category\":\"伤害\",\"aliases\":[\"毒\"],\"development_status\":\"待做\"}," +
            "{\"id\":\"s2\",\"name\":\"dup\"},{\"name\":\"no id\"}]}");
        Assert.Equal(new[] { "控制", "伤害" }, StatusEncyclopediaCatalog.GroupOrder);
        Assert.Equal(2, StatusEncyclopediaCatalog.All().Count);
        Assert.Equal("混乱", StatusEncyclopediaCatalog.Get("s1")?.Name);
        // The state filter 全部 matches every entry, a keyword also matches aliases, and a null or
        // empty argument applies no filter on that axis.
        Assert.Equal(2, StatusEncyclopediaCatalog.Filter("全部", null).Count);
        Assert.Equal("s1", Assert.Single(StatusEncyclopediaCatalog.Filter("已实现", "")).Id);
        Assert.Equal("s2", Assert.Single(StatusEncyclopediaCatalog.Filter(null, "毒")).Id);
        // Init with empty text clears the catalog.
        StatusEncyclopediaCatalog.Init("");
        Assert.Empty(StatusEncyclopediaCatalog.All());
    }

    [Fact]
    public void StatusPreviewLayersAnchorByAttachmentAndBias()
    {
        // The attachment name matches regardless of case; with no attachment and a nonzero bias
        // the first two passed offsets are used as given, and the legacy form takes its offsets
        // from the array when one is supplied.
        Assert.Equal((11, 0f, -32f), StatusPreviewLayout.ResolveOfficialLayer("Head", 0));
        Assert.Equal((9, 0f, 0f), StatusPreviewLayout.ResolveOfficialLayer("foot", 0));
        Assert.Equal((13, 4f, -20f), StatusPreviewLayout.ResolveOfficialLayer(null, 3, 4f, -20f, -40f));
        Assert.Equal((11, 5f, -6f), StatusPreviewLayout.ResolveLegacyLayer(true, new[] { 5, -6 }));
        Assert.Equal((9, 0f, -12f), StatusPreviewLayout.ResolveLegacyLayer(false, null));
    }

    [Fact]
    public void CutePetStateClampsLevelAndStamina()
    {
        // The cute_pet slot is another JSON string; level 0 is raised to 1, stamina 130 is clamped
        // to 100, and visibility defaults to true.
        var s = OfficialCutePetSelection.ParseFromWardrobeJson("{\"cute_pet\":\"{\\\"shape_id\\\":12,\\\"level\\\":0,\\\"stamina\\\":130}\"}");
        Assert.True(s.IsEquipped);
        Assert.Equal((12, 1, 100, true), (s.ShapeId, s.Level, s.Stamina, s.Visible));
        Assert.False(OfficialCutePetSelection.ParseFromWardrobeJson("{}").IsEquipped);
    }

    [Fact]
    public void LayerCollisionDropsGridsWhoseCellCountIsWrong()
    {
        // cells is base64, and AAE= decodes to two bytes; that fits the 2x1 grid but not the 2x2
        // grid, which needs four, so only the first layer is kept.
        var c = OfficialLayerCollision.LoadFromJson("{\"layers\":[{\"scene_id\":1,\"layer\":2,\"cols\":2,\"rows\":1,\"cells\":\"AAE=\"}," +
            "{\"scene_id\":1,\"layer\":3,\"cols\":2,\"rows\":2,\"cells\":\"AAE=\"}]}");
        var g = c.Get(1, 2);
        Assert.NotNull(g);
        Assert.Equal(new byte[] { 0, 1 }, g!.Cells);
        Assert.Null(c.Get(1, 3));
    }
}
