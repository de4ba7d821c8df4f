/*
 * Unit tests that pin the exact outputs of client helpers: wardrobe frame mapping, layered
 * wardrobe rendering, the wardrobe disk quota, shop purchase caps, market fees and time text,
 * encyclopedia tab parsing, feedback previews and a colour contrast checker. Each test calls a
 * helper directly with hand-built inputs, so a changed constant or rounding rule shows up as a
 * numeric mismatch. The layered-render test reaches a nonpublic decoder through reflection and
 * depends on its constructor shape. The quota test is the only one that touches the file system;
 * it uses a fresh temp directory and deletes it in a finally block.
 */
using DORSAREN.Client.Services;
using Godot;
using Xunit;

namespace DORSAREN.Tests;

// Jobs 33-46 (wardrobe, shop, market, encyclopedia, feedback) and the debug layout check.
public class EconomySocialAndModesJobTests
{
    [Fact]
    public void Wardrobe_MountFramesMapOntoTheRiderClip()
    {
        // When the first two arguments are equal, the frame passes through unchanged (8, 8, 5
        // gives 5). With 1 and 3, frame 5 lands on 2, which is also 5 mod 3.
        Assert.Equal(5, OfficialWardrobeComposer.MapFrame(8, 8, 5));
        Assert.Equal(2, OfficialWardrobeComposer.MapFrame(1, 3, 5));
        // The eight-to-three table is pinned in full because it is neither a proportional scale
        // (that would give 0,0,0,1,1,1,2,2) nor a plain modulo (0,1,2,0,1,2,0,1). Any change to
        // the mapping rule breaks this exact array.
        int[] mapped = Enumerable.Range(0, 8).Select(f => OfficialWardrobeComposer.MapFrame(8, 3, f)).ToArray();
        Assert.Equal(new[] { 0, 1, 1, 2, 0, 0, 1, 2 }, mapped);
    }

    [Fact]
    public void Wardrobe_ComposedLaterLayerBlendsAtItsOffsetAdjustedIndex()
    {
        // Two visible parts under IndexOffset 16, decoded as ReadAssemblyPlan does but from memory: part a (raw index 17 -> 1,
        // opaque, blue), part b (raw index 18 -> 2, alpha 16, red, BlendMode 3). Mode 3 adds the unscaled red; mode 0 would halve it.
        static WasReader.SpriteClip Clip(byte index, byte depth, byte control) => new(WasReader.SpritePixelFormat.IndexedDepth, 1, 1,
            [new WasReader.SpriteFrame(0, 0, 1, 1, WasReader.SpritePixelFormat.IndexedDepth, [index, 0, depth, control], [])]);
        // The keys must match the SourceId strings in the plan's Resolved entries. The resolver
        // delegate passed to the decoder looks clips up here, so a mismatched key throws
        // KeyNotFoundException during Render.
        var clips = new Dictionary<string, WasReader.SpriteClip> { ["a"] = Clip(17, 1, 31), ["b"] = Clip(18, 2, 16) };
        const string spec = "\"Spec\":{\"direct\":\"\",\"visible\":true,\"context\":0}";
        // Palette p puts blue 200 at entry 1 and red 200 at entry 2. Both parts share one spec and
        // differ only in SourceId and BlendMode.
        var plan = System.Text.Json.JsonDocument.Parse("{\"Success\":true,\"Schema\":2,\"PixelFormat\":\"premultiplied_rgba8\",\"SceneMaskAnchor\":\"none\",\"Resources\":{},"
            + "\"Capabilities\":{\"native_special_palette_clip\":false,\"adaptive_palette_ranges\":false,\"tcp2_oversaturated\":false},"
            + "\"Palettes\":{\"p\":[[0,0,0],[0,0,200],[200,0,0]]},\"Compositions\":[{\"Id\":0,\"IndexOffset\":16,\"Contexts\":[0],\"Resolved\":{\"0\":["
            + "{" + spec + ",\"SourceId\":\"a\",\"BlendMode\":0},{" + spec + ",\"SourceId\":\"b\",\"BlendMode\":3}]}}]}").RootElement;
        // The single node selects composition 0 with palette p, frame 0 and alpha 255. It sits at
        // the origin with no parent and no mask, so the output pixel comes from the two stacked
        // parts alone.
        var sample = System.Text.Json.JsonDocument.Parse("{\"SceneMaskAnchor\":\"none\",\"DrawOrder\":[0],\"Nodes\":[{\"Id\":0,\"RootId\":0,\"Visible\":true,\"MaskEntityId\":null,"
            + "\"PaletteId\":\"p\",\"Direction\":0,\"Frame\":0,\"CompositionId\":0,\"ResourceFrames\":[0,0],\"CompositionSocket\":[0,0,0],"
            + "\"ParentId\":null,\"Position\":[0,0],\"ImageAnchor\":[0,0],\"Alpha\":255}]}").RootElement;
        var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        var type = typeof(WasReader).GetNestedType("AssemblyPlanDecoder", System.Reflection.BindingFlags.NonPublic)!;
        // The decoder's constructor is found by its parameter count of 15, and only slots 0 and 2
        // to 6 are filled; every other slot stays null. A change in that constructor's arity or
        // parameter order breaks this test at Invoke.
        var args = new object?[15];
        (args[0], args[2], args[3], args[4], args[5]) = (plan, new Dictionary<string, byte[]>(), new Dictionary<string, WasReader.SpriteClip>(), false, false);
        // Slot 6 resolves each SourceId through the clips dictionary above.
        args[6] = new Func<string, WasReader.SpriteClip>(sha => clips[sha]);
        var decoder = type.GetConstructors(flags).Single(c => c.GetParameters().Length == 15).Invoke(args);
        var frame = (OfficialWardrobeLibrary.Frame)type.GetMethod("Render", flags)!.Invoke(decoder, [sample, 0])!;
        // In the expected RGBA, red is b's full 200, because mode 3 adds it unscaled. Blue from
        // part a comes out at 100, and alpha is 255.
        Assert.Equal(new byte[] { 200, 0, 100, 255 }, frame.Pixels);
    }

    [Fact]
    public void Wardrobe_DiskQuotaEvictsLeastRecentlyUsedButNeverTheFileJustWritten()
    {
        string root = Path.Combine(Path.GetTempPath(), "dorsaren-quota-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            string P(string name) { var p = Path.Combine(root, name); File.WriteAllBytes(p, new byte[1]); return p; }
            // The quota limit is 100 and the background scan is off. The files themselves hold 1
            // byte each, but the quota counts the sizes passed to RecordWrite.
            var quota = new OfficialWardrobeDiskQuota(root, 100, scanInBackground: false);
            string a = P("a"), b = P("b"), c = P("c");
            quota.RecordWrite(a, 40);
            quota.RecordWrite(b, 40);
            // Touching a after b leaves b as the least recently used entry. The third 40-byte
            // write brings the total to 120, over 100, so b is evicted and its file deleted,
            // leaving 80 bytes and one eviction.
            quota.Touch(a);
            quota.RecordWrite(c, 40);
            Assert.False(File.Exists(b));
            Assert.True(File.Exists(a) && quota.Contains(a) && quota.Contains(c));
            Assert.Equal((80L, 1L), (quota.TotalBytes, quota.EvictedFiles));

            // A .tmp name and a file in a sibling directory are both left out, so TotalBytes stays
            // 80. The sibling path starts with the same text as root, which means a plain
            // string-prefix test on root would not exclude it.
            quota.RecordWrite(P("x.tmp"), 500);
            quota.RecordWrite(Path.Combine(root + "-old", "y"), 500);
            Assert.Equal(80L, quota.TotalBytes);

            string big = P("big");
            // This one write is larger than the whole quota. a and c are evicted, but the file
            // just written is kept, leaving one tracked file at 500 bytes, which is still over the
            // limit.
            quota.RecordWrite(big, 500);
            Assert.Equal((1, 500L), (quota.TrackedFileCount, quota.TotalBytes));
            Assert.True(File.Exists(big));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void Shop_ServerItemsAreUnlimitedStacksCappedPerPurchase()
    {
        ShopItem Item(ShopItemType type, int? stock) => new("1", "", "金创药", 10, type, stock, 1);
        // Unlimited stacks ignore stock and cap a purchase at 9999 with no stock badge. A limited
        // stack caps at its stock and at 0 when stock is null. A unique item allows one.
        Assert.Equal(9999, Item(ShopItemType.StackableUnlimited, null).MaxPerBuy);
        Assert.False(Item(ShopItemType.StackableUnlimited, null).ShowStockBadge);
        Assert.Equal(3, Item(ShopItemType.StackableLimited, 3).MaxPerBuy);
        Assert.Equal(0, Item(ShopItemType.StackableLimited, null).MaxPerBuy);
        Assert.Equal(1, Item(ShopItemType.Unique, null).MaxPerBuy);
    }

    [Fact]
    public void Market_MyListingShowsTheTwoLargestUnitsLeft()
    {
        // Only the two largest units are shown and the rest is truncated. 1 d 5 h 40 min drops the
        // minutes, an exact day still prints 0 hours, 2:05:59 drops the seconds, and under an hour
        // only minutes remain.
        Assert.Equal("1天 5时", MarketDisplayHelper.FormatTimeRemaining(new TimeSpan(1, 5, 40, 0)));
        Assert.Equal("1天 0时", MarketDisplayHelper.FormatTimeRemaining(TimeSpan.FromDays(1)));
        Assert.Equal("2时 5分", MarketDisplayHelper.FormatTimeRemaining(new TimeSpan(2, 5, 59)));
        Assert.Equal("59分", MarketDisplayHelper.FormatTimeRemaining(new TimeSpan(0, 59, 59)));
        // Zero and negative spans both give the expired text.
        Assert.Equal("已过期", MarketDisplayHelper.FormatTimeRemaining(TimeSpan.Zero));
        Assert.Equal("已过期", MarketDisplayHelper.FormatTimeRemaining(TimeSpan.FromSeconds(-5)));
        // The market rules class and the display helper must format the same span identically.
        Assert.Equal(MarketDisplayHelper.FormatTimeRemaining(new TimeSpan(3, 1, 0)), MarketRules.FormatTimeRemaining(new TimeSpan(3, 1, 0)));
    }

    [Fact]
    public void Market_FeesAndTaxTruncateAndCoinCodesRoundTrip()
    {
        // These results fit a 200,000 base plus price/100, truncated: 1,000,000 adds 10,000 and 99
        // adds nothing.
        Assert.Equal(210_000, MarketRules.CalcListingFee(1_000_000));
        Assert.Equal(200_000, MarketRules.CalcListingFee(99));
        Assert.Equal(200_000 + 99_999_999, MarketRules.CalcListingFee(MarketRules.MAX_PRICE));
        // The tax is 9 percent, truncated: 1999 × 0.09 = 179.91 becomes 179, and the seller keeps
        // 1999 − 179 = 1820. Likewise 100 gives 9 and 300 gives 27.
        Assert.Equal((179, 1820), (MarketRules.CalcTax(1999), MarketRules.CalcSellerNet(1999)));
        Assert.Equal((9, 27), (MarketRules.CalcTax(100), MarketRules.CalcTax(300)));
        foreach (var coin in new[] { MarketCoin.Silver, MarketCoin.Yuanbao })
        {
            Assert.Equal(coin, MarketDisplayHelper.IntToCoin(MarketDisplayHelper.CoinToInt(coin)));
            Assert.Equal(MarketRules.CoinToInt(coin), MarketDisplayHelper.CoinToInt(coin));
        }
        // An unknown coin code such as 7 falls back to Silver.
        Assert.Equal(MarketCoin.Silver, MarketDisplayHelper.IntToCoin(7));
    }

    [Fact]
    public void Encyclopedia_ServerTabConfigBecomesTabsAndSkipsDisabledOnes()
    {
        // The disabled entry is skipped even though it has no name or source_type. default_tab 1
        // is kept as given.
        Assert.True(EncyclopediaData.TryParseTabsConfig("""
            {"default_tab":1,"tabs":[
              {"id":"pet","name":"召唤兽","source_type":"pet"},
              {"id":"old","enabled":false},
              {"id":"item","name":"道具","source_type":"item_official","enabled":true}]}
            """, out var tabs, out int defaultIdx));
        Assert.Equal(1, defaultIdx);
        Assert.Equal(new[] { ("pet", "召唤兽", "pet"), ("item", "道具", "item_official") },
            tabs.Select(t => (t.Id, t.Name, t.SourceType)));
        Assert.All(tabs, t => Assert.False(t.IsPlaceholder));

        // A string default_tab still lets the parse succeed, but the index becomes 0.
        Assert.True(EncyclopediaData.TryParseTabsConfig("""{"default_tab":"2","tabs":[{"id":"a","name":"A","source_type":"pet"}]}""", out _, out defaultIdx));
        Assert.Equal(0, defaultIdx);
    }

    /// <summary>
    /// Each case fails for one reason: empty input, broken JSON, a top-level array, tabs not being
    /// an array, no tabs, only disabled tabs, a non-object entry, a blank id, a missing name, a
    /// numeric source_type, or a fractional default_tab. Unlike the string "2", a fractional number
    /// rejects the whole config.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("{oops")]
    [InlineData("""[{"id":"a","name":"A","source_type":"pet"}]""")]
    [InlineData("""{"tabs":{}}""")]
    [InlineData("""{"tabs":[]}""")]
    [InlineData("""{"tabs":[{"id":"a","enabled":false}]}""")]
    [InlineData("""{"tabs":[{"id":"a","name":"A","source_type":"pet"},"b"]}""")]
    [InlineData("""{"tabs":[{"id":" ","name":"A","source_type":"pet"}]}""")]
    [InlineData("""{"tabs":[{"id":"a","source_type":"pet"}]}""")]
    [InlineData("""{"tabs":[{"id":"a","name":"A","source_type":1}]}""")]
    [InlineData("""{"default_tab":1.5,"tabs":[{"id":"a","name":"A","source_type":"pet"}]}""")]
    public void Encyclopedia_OneBadEntryRejectsTheWholeTabConfig(string json)
    {
        Assert.False(EncyclopediaData.TryParseTabsConfig(json, out var tabs, out int defaultIdx));
        // On failure the tabs output is empty and the default index is 0, never partial results.
        Assert.Empty(tabs);
        Assert.Equal(0, defaultIdx);
    }

    [Fact]
    public void Feedback_ContextPreviewFallsBackFieldByField()
    {
        var full = new FeedbackContextSnapshot(7, 42, "逍遥生", 1001, "长安城", "v1.2", "Linux", null, new[] { "e1", "e2" });
        // The null eighth argument renders as the non-battle status, and the two log entries
        // render as a count of 2.
        Assert.Equal("角色：逍遥生(#42) ｜ 场景：长安城(1001) ｜ 状态：非战斗 ｜ 版本：v1.2 ｜ 最近异常日志：2条", full.ToPreviewText());

        var bare = new FeedbackContextSnapshot(7, 0, "", 5, " ", "v1.2", "Linux", null, Array.Empty<string>());
        // An empty role name falls back to the account id 7, and a blank scene name falls back to
        // map id 5.
        Assert.StartsWith("角色：账号#7 ｜ 场景：地图#5 ｜", bare.ToPreviewText());
        // With both ids zero, fixed labels replace the id-based fallbacks.
        Assert.StartsWith("角色：未登录角色 ｜ 场景：非地图场景 ｜", (bare with { PlayerId = 0, MapId = 0 }).ToPreviewText());
    }

    [Fact]
    public void DebugLayout_ContrastCheckerAppliesTheWcagAaThresholds()
    {
        Color white = new(1f, 1f, 1f), black = new(0f, 0f, 0f), red = new(1f, 0f, 0f);
        // By the WCAG formula (L1 + 0.05) / (L2 + 0.05), white on black gives 1.05 / 0.05 = 21.
        // The ratio is symmetric, and equal colours give 1.
        Assert.Equal(21f, ContrastChecker.Ratio(white, black), 3);
        Assert.Equal(ContrastChecker.Ratio(black, white), ContrastChecker.Ratio(white, black));
        Assert.Equal(1f, ContrastChecker.Ratio(red, red), 5);

        var grey = new Color(0.5f, 0.5f, 0.5f);
        // Mid grey at 0.5 linearises to a luminance of about 0.214, giving a ratio of about 3.98
        // against white.
        Assert.InRange(ContrastChecker.Ratio(grey, white), 3.9f, 4.0f);
        // The grey passes only where the large-text threshold of 3 applies. The sizes fit pixel
        // units: 24 px matches 18 pt, and bold 19 px is above the 14 pt bold cutoff (about 18.7
        // px), so non-bold 16 and 19 still need 4.5.
        Assert.False(ContrastChecker.PassAA(grey, white, 16));
        Assert.False(ContrastChecker.PassAA(grey, white, 19));
        Assert.True(ContrastChecker.PassAA(grey, white, 19, bold: true));
        Assert.True(ContrastChecker.PassAA(grey, white, 24));
        Assert.True(ContrastChecker.PassAA(black, white, 12));
    }
}
