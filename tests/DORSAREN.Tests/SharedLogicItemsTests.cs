/*
 * Checks item presentation and inventory rules. It covers how the badge formatter derives stack,
 * level, type and quality labels from raw item data, the stack-limit rule, and the inventory
 * snapshot version gate. It also covers the optional catalog JSON validators and ItemData's
 * readers for its use-target and use-effect JSON.
 */
using System.Text.Json;
using Lordemex.SharedLogic.Character;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network.Dto.Game;
using Xunit;

namespace DORSAREN.Tests;

public class SharedLogicItemsTests
{
    /// <summary>
    /// Clone gives an element that does not depend on the parsed document's lifetime.
    /// </summary>
    private static JsonElement Json(string s) => JsonDocument.Parse(s).RootElement.Clone();

    /// <summary>
    /// Builds a badge input where only the named flags and raw strings vary and the other
    /// positional values are null, zero or false.
    /// </summary>
    private static ItemBadgeInput Input(bool equip = false, bool stack = true, string rawStack = "", string type = "", string level = "", string quality = "", bool stock = false)
        => new(null, 0, 0, null, null, 0, equip, stack, rawStack, type, level, quality, false, stock);

    /// <summary>
    /// A trailing group in ASCII or full-width parentheses is stripped, and other names pass
    /// through.
    /// </summary>
    [Theory]
    [InlineData("玄铁剑(乾)", "玄铁剑")]
    [InlineData("宝石（红）", "宝石")]
    [InlineData("金创药", "金创药")]
    [InlineData("", "")]
    public void StripDisambiguationSuffix_DropsTrailingGroup(string raw, string expected)
        => Assert.Equal(expected, ItemBadgeRuleFormatter.StripDisambiguationSuffix(raw));

    [Fact]
    public void ExtractRaw_ReadsInstanceKeys()
    {
        // A numeric LevelRequire is returned as text, and a null instance gives empty strings.
        var inst = Json("""{"类型":"宝石","LevelRequire":60,"品质":"优秀"}""");
        Assert.Equal("宝石", ItemBadgeRuleFormatter.ExtractRawType(inst));
        Assert.Equal("60", ItemBadgeRuleFormatter.ExtractRawLevel(inst));
        Assert.Equal("优秀", ItemBadgeRuleFormatter.ExtractRawQuality(inst));
        Assert.Equal("", ItemBadgeRuleFormatter.ExtractRawType(null));
    }

    [Fact]
    public void Resolve_EquipmentShowsNoBadges()
    {
        var f = ItemBadgeRuleFormatter.Resolve(Input(equip: true, rawStack: "5", type: "武器", level: "60"));
        Assert.Null(f.Stack);
        Assert.Null(f.BottomText);
        Assert.Equal("", f.NormalizedLevel);
    }

    [Fact]
    public void Resolve_StackableItemShowsCountLevelAndQuality()
    {
        // The suffix is removed and the expected type keeps the first four characters of the rest;
        // the level gains the 级 suffix.
        var f = ItemBadgeRuleFormatter.Resolve(Input(rawStack: "12", type: "宝石类道具(乾)", level: "3", quality: "优秀"));
        Assert.Equal("12", f.Stack);
        Assert.Equal("宝石类道", f.NormalizedType);
        Assert.Equal("3级", f.BottomText);
        Assert.Equal("优秀", f.TopRightText);
    }

    [Fact]
    public void Resolve_HidesSingleCountAndNonStackables()
    {
        // A count of 1 is hidden, and a non-stackable item shows its count only when the stock
        // flag is set; level 0 makes the bottom text fall back to the type.
        Assert.Null(ItemBadgeRuleFormatter.Resolve(Input(rawStack: "1")).Stack);
        Assert.Null(ItemBadgeRuleFormatter.Resolve(Input(stack: false, rawStack: "7")).Stack);
        Assert.Equal("7", ItemBadgeRuleFormatter.Resolve(Input(stack: false, rawStack: "7", stock: true)).Stack);
        Assert.Equal("武器", ItemBadgeRuleFormatter.Resolve(Input(type: "武器", level: "0")).BottomText);
    }

    /// <summary>
    /// Non-stackable items and categories 2 and 149 get 1 whatever the limit; otherwise a positive
    /// limit wins and 0 means the default.
    /// </summary>
    [Theory]
    [InlineData(false, 1, 20, 1)]
    [InlineData(true, 2, 20, 1)]
    [InlineData(true, 149, 0, 1)]
    [InlineData(true, 1, 20, 20)]
    [InlineData(true, 1, 0, ItemStackPolicy.DefaultStackLimit)]
    public void LimitRule(bool stackable, int category, int limit, int expected)
        => Assert.Equal(expected, ItemStackPolicy.LimitRule(stackable, category, limit));

    [Fact]
    public void VersionGate_RefusesOldAndForeignSnapshots()
    {
        // Versions must rise: a repeat or lower version is refused, 0 is accepted without moving
        // LastAppliedVersion, and input whose first two values don't match the current pair is
        // refused; after Reset even null values are accepted.
        var g = new InventorySnapshotVersionGate();
        Assert.True(g.TryAcceptForSession(1, "t", 1, "t", 5));
        Assert.False(g.TryAcceptForSession(1, "t", 1, "t", 5));
        Assert.False(g.TryAcceptForSession(1, "t", 1, "t", 4));
        Assert.True(g.TryAcceptForSession(1, "t", 1, "t", 0));
        Assert.False(g.TryAcceptForSession(2, "t", 1, "t", 9));
        Assert.False(g.TryAcceptForSession(null, "old", 1, "t", 9));
        Assert.Equal(5, g.LastAppliedVersion);
        g.Reset();
        Assert.True(g.TryAcceptForSession(null, null, 1, "t", 1));
    }

    [Theory]
    [InlineData(null, true)]
    [InlineData("{\"a\":1}", true)]
    [InlineData("[1,2]", true)]
    [InlineData("42", false)]
    [InlineData("{bad", false)]
    public void CatalogValidator_OptionalJson(string? json, bool ok)
    {
        // Absent JSON, an object or an array is valid, and a scalar or malformed text is not.
        Assert.Equal(ok, ItemCatalogValidator.TryValidateOptionalSortTableJson(json));
        Assert.Equal(ok, ItemCatalogValidator.TryValidateOptionalCategoryJson(json));
    }

    [Fact]
    public void ItemData_UseTargetAndFirstEffect()
    {
        // Models are joined with 、 and the effect readers look at the first array entry; an empty
        // ItemData yields empty strings.
        var d = new ItemData
        {
            UseTarget = Json("""{"Type":"召唤兽","Gender":"男","Models":["剑侠客","逍遥生"]}"""),
            UseEffects = Json("""[{"Type":"开蛋","Args":{"档":"神兽"}}]"""),
        };
        Assert.Equal("召唤兽", d.UseTargetType());
        Assert.Equal("男", d.UseTargetGender());
        Assert.Equal("剑侠客、逍遥生", d.UseTargetModels());
        Assert.Equal("开蛋", d.FirstUseEffectType());
        Assert.Equal("神兽", d.FirstUseEffectArg("档"));
        Assert.Equal("", default(ItemData).FirstUseEffectType());
    }
}
