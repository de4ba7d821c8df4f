/*
 * Checks client-side rules for hotkeys, character data, items, storage costs, forge stones, fabao
 * slots, pets, cute pets and mounts, mostly through static clients. Those clients either compute
 * locally or fail without a server. Cost tables and validators are tested as plain functions with
 * worked numbers. Network-backed calls are tested for the shape of their offline result, which
 * depends on the client: a failure object, a null, an empty list or a thrown exception. The Json
 * helper turns literal strings into standalone JsonElement values for DTO fields and tooltip
 * input.
 */
using System.Text.Json;
using DORSAREN.Client.Services.Remote;
using DORSAREN.Net;
using Godot;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;
using Xunit;

namespace DORSAREN.Tests;

// Jobs 18-32: character sheet, titles, skills, inventory, warehouse, forge, rack, fabao, pets, cute pets, mounts.
// No network autoload and no ClientStore exist here, so every client takes its offline path.
public class CharacterItemsAndPetsJobTests
{
    /// <summary>
    /// Clone detaches the element from the parsed document so it can be used on its own.
    /// </summary>
    private static JsonElement Json(string s) => JsonDocument.Parse(s).RootElement.Clone();

    /// <summary>
    /// Each row pairs an overworld key with the window id it opens.
    /// </summary>
    [Theory]
    [InlineData(Key.W, CharacterStatusPanel.WINDOW_ID)]
    [InlineData(Key.T, PartyPanel.WINDOW_ID)]
    [InlineData(Key.K, SkillPanel.WINDOW_ID)]
    [InlineData(Key.C, A3SkillBar.WINDOW_ID)]
    [InlineData(Key.E, InventoryPanel.WINDOW_ID)]
    [InlineData(Key.D, PetPanel.WINDOW_ID)]
    [InlineData(Key.L, OfficialPetFusionPanel.WINDOW_ID)]
    [InlineData(Key.P, CutePetPanel.WINDOW_ID)]
    public void Hotkeys_OpenEachPanelUnderItsOwnWindowId(Key key, int windowId)
    {
        // Single with a predicate fails if a key is bound twice or not at all.
        var entry = Assert.Single(HotkeyRegistry.Overworld, k => k.Key == key);
        Assert.Equal(windowId, entry.WindowId);
        // Only the quick bar stays reachable in battle.
        Assert.Equal(key != Key.C, entry.SkipInBattle);
    }

    [Fact]
    public async Task CharacterSheet_AttributePreviewOfflineEchoesItsRequest()
    {
        // Offline, the preview fails but echoes request sequence 42 and character 7, with a
        // non-empty reason.
        var r = await new RemoteCharacterService().PreviewAttrAsync(7, 1, 0, 2, 0, 0, 42);
        Assert.False(r.Success);
        Assert.Equal((42L, 7L), (r.RequestSeq, r.CharacterId));
        Assert.False(string.IsNullOrEmpty(r.Reason));
        // With no party data, the active party is an empty list, not null.
        Assert.Empty(new RemoteCharacterService().GetActiveParty());
    }

    [Fact]
    public async Task Titles_DefaultTitleOnlyWhenTheNameIsUnknown()
    {
        // A null character and a character with no title name both get the fallback title.
        Assert.Equal(TitleNetClient.DefaultFallbackTitle, TitleNetClient.ResolveDisplayTitle(null));
        Assert.Equal(TitleNetClient.DefaultFallbackTitle, TitleNetClient.ResolveDisplayTitle(new CharacterDto { Id = 3 }));
        // An empty title name is kept as empty, unlike a missing one.
        Assert.Equal("", TitleNetClient.ResolveDisplayTitle(new CharacterDto { Id = 3, ActiveTitleName = "" }));
        Assert.Equal("侠客", TitleNetClient.ResolveDisplayTitle(new CharacterDto { Id = 3, ActiveTitleName = "侠客" }));
        // The offline fetch yields null and leaves nothing cached for character 3.
        Assert.Null(await TitleNetClient.FetchTitlesAsync(3));
        Assert.False(TitleNetClient.TryGetCachedState(3, out _));
    }

    [Fact]
    public void Inventory_EquipmentTooltipFormatsStatsAndEffects()
    {
        // Instance JSON keys appear under display labels with prefixes, and the raw key Damage
        // never appears.
        string text = ItemInstanceTooltip.Build(Json("{\"Damage\":120,\"Effects\":[\"必中\"]}"), "青铜短剑");
        Assert.Contains("#Y伤害 +120", text);
        Assert.Contains("#S特效 必中", text);
        Assert.DoesNotContain("Damage", text);
    }

    [Fact]
    public void Inventory_SellBagRequestIdFollowsTheSellableManifest()
    {
        // Builds one manifest entry; Uid is 70 plus the slot, so each entry is distinct.
        static SellBagExpectedSlotDto S(int slot, int count, int item = 1001) => new() { SlotIndex = slot, Uid = 70 + slot, ItemId = item, ItemCount = count };
        var id = ItemStorageOpsClient.GetOrCreatePendingSellBagRequestId(1, new[] { S(3, 5), S(1, 2) });
        // Order does not matter and entries outside the page or empty are dropped before keying.
        Assert.Equal(id, ItemStorageOpsClient.GetOrCreatePendingSellBagRequestId(1, new[] { S(1, 2), S(20, 4), S(3, 5), S(4, 0), S(5, 1, 0) }));
        // Changing one count (5 to 6) or the page (1 to 2) gives a different id.
        Assert.NotEqual(id, ItemStorageOpsClient.GetOrCreatePendingSellBagRequestId(1, new[] { S(1, 2), S(3, 6) }));
        Assert.NotEqual(id, ItemStorageOpsClient.GetOrCreatePendingSellBagRequestId(2, new[] { S(3, 5), S(1, 2) }));
    }

    /// <summary>
    /// Costs rise in steps rather than per page, so 0 and 2 opened pages share the first price;
    /// from 10 opened pages on the cost is 0.
    /// </summary>
    [Theory]
    [InlineData(0, 2_000_000L)]
    [InlineData(2, 2_000_000L)]
    [InlineData(5, 15_000_000L)]
    [InlineData(9, 80_000_000L)]
    [InlineData(10, 0L)]
    [InlineData(14, 0L)]
    public void Inventory_BagExpandCostStepsThroughTheTableUntilTenPages(int opened, long cost)
        => Assert.Equal(cost, ItemStorageOpsClient.GetNextBagExpandCost(opened));

    /// <summary>
    /// Negative counts clamp to 0, giving 3,000,000 × 1; 19 opened gives 3,000,000 × 20 =
    /// 60,000,000; at 20 the cost is 0.
    /// </summary>
    [Theory]
    [InlineData(-3, 3_000_000L)]
    [InlineData(0, 3_000_000L)]
    [InlineData(19, 60_000_000L)]
    [InlineData(20, 0L)]
    public void Warehouse_ExpandCostIsBaseTimesTheNextGroup(int opened, long cost)
        => Assert.Equal(cost, ItemStorageOpsClient.GetNextStorageExpandCost(opened));

    [Fact]
    public void Forge_StoneRuleTablesValidateAndTypesMapToParts()
    {
        // The _说明 entries hold a number in one table and a string in the other, and the whole text
        // still validates.
        Assert.True(ForgeStoneRule.TryValidate("{\"部位石映射\":{\"_说明\":1,\"武器\":\"太阳石\",\"头盔\":\"月亮石\",\"项链\":\"舍利子\"," +
            "\"衣服\":\"光芒石\",\"腰带\":\"黑宝石\",\"鞋\":\"神秘石\"},\"等级消耗表\":{\"_说明\":\"x\",\"0\":1,\"50\":2}}"));
        // Blank text fails validation.
        Assert.False(ForgeStoneRule.TryValidate("  "));
        Assert.Equal("鞋", ForgeStoneRule.PartOfType("鞋"));
        // A type that is not a part name, here 法杖, maps to 武器, and so does null.
        Assert.Equal("武器", ForgeStoneRule.PartOfType("法杖"));
        Assert.Equal("武器", ForgeStoneRule.PartOfType(null!));
    }

    /// <summary>
    /// An empty request while logged out returns false instead of throwing.
    /// </summary>
    [Fact]
    public async Task EquipmentRack_RequestsAreRefusedWhileLoggedOut()
        => Assert.False(await new RemoteEquipmentRackService().ExecuteAsync(new EquipmentRackRequestDto()));

    [Fact]
    public async Task FaBao_SlotRangesAreCheckedBeforeTheNetwork()
    {
        // The arguments are character, fabao and slot. Slot checks come first: lingbao accepts
        // only slot 1, and fabao rejects 5 and 0.
        Assert.Equal("灵宝仅支持第 1 佩戴槽", (await FaBaoLingBaoNetClient.EquipAsync(1, 5, 2, isLingBao: true)).Message);
        Assert.Equal("法宝槽位无效: 5", (await FaBaoLingBaoNetClient.EquipAsync(1, 5, 5, isLingBao: false)).Message);
        Assert.Equal("法宝槽位无效: 0", (await FaBaoLingBaoNetClient.UnequipAsync(1, 0, isLingBao: false)).Message);
        // Slot 4 passes the range check, so the next failure is the missing connection.
        Assert.Equal("网络未连接", (await FaBaoLingBaoNetClient.EquipAsync(1, 5, 4, isLingBao: false)).Message);
        // Character id 0 is rejected before any request is made.
        Assert.Equal("角色未就绪", (await FaBaoLingBaoNetClient.GetListAsync(0)).Message);
        Assert.Equal("补充灵气数量无效", (await FaBaoLingBaoNetClient.ReplenishAuraAsync(1, 5, 0)).Message);
        // Only cultivation tells a transport failure from a rejected request.
        Assert.False((await FaBaoLingBaoNetClient.CultivateAsync(1, 5, levels: 0)).IsTransportError);
        // With default levels the call reaches the transport and fails there.
        var offline = await FaBaoLingBaoNetClient.CultivateAsync(1, 5);
        Assert.True(offline.IsTransportError && !offline.Success);
    }

    [Fact]
    public async Task Pets_OfflineListFailsSoftlyWhileOperationsThrow()
    {
        // The Try variant returns false with an empty list instead of throwing.
        var (ok, pets) = await PetOpsClient.TryListPetsAsync(1);
        Assert.False(ok);
        Assert.Empty(pets);
        await Assert.ThrowsAnyAsync<Exception>(() => PetOpsClient.ListPetsAsync(1));
        await Assert.ThrowsAnyAsync<Exception>(() => PetOpsClient.RenamePetAsync(9, "小白"));
        // Acquire needs the bag item's identity; equip fills it from the bag and finds none.
        Assert.Null(await PetOpsClient.AcquireAsync(0, 1));
        Assert.Null(await PetOpsClient.EquipPetAsync(9, 0, 1));
    }

    [Fact]
    public async Task PetFusion_PreviewAndFusionNeedTheServer()
    {
        // Neither fusion call has a local fallback; both throw without a server.
        await Assert.ThrowsAnyAsync<Exception>(() => PetOpsClient.FusionPreviewAsync(1, 2, true));
        await Assert.ThrowsAnyAsync<Exception>(() => PetOpsClient.FusionAsync(1, 2));
    }

    /// <summary>
    /// Each page costs 2,000,000: page 3 costs 6,000,000, page 15 reaches the 30,000,000 cap, and
    /// page 0 is still charged as one page.
    /// </summary>
    [Theory]
    [InlineData(0, 2_000_000L)]
    [InlineData(3, 6_000_000L)]
    [InlineData(15, 30_000_000L)]
    [InlineData(60, 30_000_000L)]
    public void PetStorage_ExtraPageCostIsTwoMillionAPageCappedAtThirty(int page, long cost)
        => Assert.Equal(cost, PetStorageOpsClient.GetExtraPageCostSilver(page));

    [Fact]
    public async Task PetBlessing_OfflineOpsComeBackAsClientSideFailures()
    {
        // Offline, the roll reports failure through the flag and still carries pet id 11.
        var (roll, failed) = await PetSuperBlessNetClient.RollWithStatusAsync(11, "op-1");
        Assert.True(failed);
        Assert.False(roll.Success);
        Assert.Equal(11, roll.PetId);
        // A null operation id is accepted and fails the same way.
        var (dew, dewFailed) = await PetSuperBlessNetClient.CraftDewWithStatusAsync(3, null);
        Assert.True(dewFailed && !dew.Success);
    }

    [Fact]
    public void CutePets_StateReadsCharacterFieldsBeforeTheWardrobe()
    {
        // Both character fields and a wardrobe JSON are set; the wardrobe's cute_pet value is
        // itself a JSON string.
        var fromFields = CutePetNetClient.GetCurrentState(new CharacterDto
        {
            Id = 1, CutePetShapeId = 5, CutePetName = "团团", CutePetVisible = true, CutePetLevel = 0, CutePetStamina = 150,
            OfficialWardrobeJson = "{\"cute_pet\":\"{\\\"shape_id\\\":12}\"}",
        });
        // Fields win over the wardrobe (5, not 12); level 0 is raised to 1 and stamina 150 is cut
        // to 100.
        Assert.Equal((5, "团团", true, 1, 100), (fromFields.ShapeId, fromFields.Name, fromFields.Visible, fromFields.Level, fromFields.Stamina));
        // Without shape fields, the nested shape_id 12 from the wardrobe is used.
        Assert.Equal(12, CutePetNetClient.GetCurrentState(new CharacterDto { Id = 2, OfficialWardrobeJson = "{\"cute_pet\":\"{\\\"shape_id\\\":12}\"}" }).ShapeId);
        // With neither source, or no character at all, the shape is 0.
        Assert.Equal(0, CutePetNetClient.GetCurrentState(new CharacterDto { Id = 3 }).ShapeId);
        Assert.Equal(0, CutePetNetClient.GetCurrentState().ShapeId);

        // Seeding the catalog lets lookups work offline: shape 5 is found, while 0 and 6 are not.
        CutePetNetClient.SeedCatalogForPreview(new GetCutePetCatalogResponseDto { Success = true, Entries = { new CutePetCatalogEntryDto { ShapeId = 5 } } });
        Assert.NotNull(CutePetNetClient.FindCatalogEntry(5));
        Assert.Null(CutePetNetClient.FindCatalogEntry(0));
        Assert.Null(CutePetNetClient.FindCatalogEntry(6));
    }

    [Fact]
    public void Mounts_AutoFeedTakesOnlyPlainFoodAndMedicine()
    {
        // Builds a slot of three items and its item data, with grade and level limit given as JSON
        // numbers.
        static bool Safe(int itemId, uint category, string name = "包子", bool locked = false, string? inst = null, int grade = 1, int level = 0)
            => MountNetClient.IsSafeAutoFeedCandidate(
                new InventorySlotDto { ItemId = itemId, ItemCount = 3, Locked = locked, InstanceData = inst == null ? null : Json(inst) },
                new ItemData { Name = name, Category = category, Grade = Json(grade.ToString()), LevelLimit = Json(level.ToString()) }, out _);
        // A plain category 1 item is accepted, as is a category 2 item whose instance carries a
        // numeric Quality.
        Assert.True(Safe(20001, 1));
        Assert.True(Safe(20002, 2, inst: "{\"Quality\":2}"));
        // Rejections: the dye fruit id, category 5, a locked slot, and category 10.
        Assert.False(Safe(MountNetClient.DyeFruitItemId, 1));
        Assert.False(Safe(20003, 5));
        Assert.False(Safe(20004, 1, locked: true));
        Assert.False(Safe(20005, 10, name: "无级别药"));
        // Instance data with a 品质 or 宝石 key is rejected.
        Assert.False(Safe(20006, 1, inst: "{\"品质\":3}"));
        Assert.False(Safe(20007, 1, inst: "{\"宝石\":[1]}"));
        // Category 149 at grade 80 is rejected; a level limit of 80 rejects category 2 but not
        // category 1.
        Assert.False(Safe(20008, 149, grade: 80));
        Assert.False(Safe(20009, 2, level: 80));
        Assert.True(Safe(20010, 1, level: 80));
        // A slot with no count and item data with no name is rejected, and the out string gives a
        // reason.
        Assert.False(MountNetClient.IsSafeAutoFeedCandidate(new InventorySlotDto { ItemId = 20001 }, new ItemData { Category = 1 }, out var why));
        Assert.False(string.IsNullOrEmpty(why));
    }

    [Fact]
    public void Mounts_LevelCapExchangeCostXiangruiAndDye()
    {
        // The cap is 16 for input 0, 75 for 60, and MaxMountLevel for 140.
        Assert.Equal(16, MountNetClient.GetMountLevelCap(0));
        Assert.Equal(75, MountNetClient.GetMountLevelCap(60));
        Assert.Equal(MountNetClient.MaxMountLevel, MountNetClient.GetMountLevelCap(140));
        // Index 2 costs 1,500,000 and 150,000 exp; indexes -4 and 99 still return costs of 50,000
        // and 1,200,000 exp.
        Assert.Equal((1_500_000, 150_000L), MountNetClient.GetSkillPointExchangeCost(2));
        Assert.Equal(50_000L, MountNetClient.GetSkillPointExchangeCost(-4).exp);
        Assert.Equal(1_200_000L, MountNetClient.GetSkillPointExchangeCost(99).exp);

        // Only a mount value given as the string 2101 counts; a number, the string classic_3 and
        // invalid JSON all return false without throwing.
        Assert.False(MountNetClient.HasEquippedXiangrui(new CharacterDto { OfficialWardrobeJson = "{\"mount\":505}" }));
        Assert.False(MountNetClient.HasEquippedXiangrui(new CharacterDto { OfficialWardrobeJson = "{\"mount\":\"classic_3\"}" }));
        Assert.False(MountNetClient.HasEquippedXiangrui(new CharacterDto { OfficialWardrobeJson = "not json" }));
        Assert.True(MountNetClient.HasEquippedXiangrui(new CharacterDto { OfficialWardrobeJson = "{\"mount\":\"2101\"}" }));

        // color_index 1 maps to a named color, while ornament index 9 shows as a numbered scheme;
        // an empty object gives 原色 for both.
        Assert.Equal(("赤焰红", "方案#9"), MountNetClient.ParseDyeSummary("{\"color_index\":1,\"ornament_dye\":{\"color_index\":9}}"));
        Assert.Equal(("原色", "原色"), MountNetClient.ParseDyeSummary("{}"));
        // The stat name is trimmed, so ornament 8 gives 27 for 速度; ornament 9 gives 0.
        Assert.Equal(27, MountNetClient.GetOrnamentStatValue(8, " 速度 "));
        Assert.Equal(0, MountNetClient.GetOrnamentStatValue(9, "速度"));
    }
}
