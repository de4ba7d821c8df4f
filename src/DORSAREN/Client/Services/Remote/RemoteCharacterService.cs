/*
 * Implements the character service for remote play. Party and single-character lookups read the
 * client store's cached character list and copy each entry into a new CharacterData. The test
 * teleport is the only call this class sends over the network autoload itself, and it first checks
 * that the connection is open. Nearly every other operation forwards its arguments to the matching
 * CharacterOpsClient method and returns that task, so results and errors come from there. Wallet
 * and inventory getters build a new object on each call instead of reading the store, and no
 * instance state is kept.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Net;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Client.Services.Remote;

/// <summary>
/// Holds no per-instance data, so any number of instances behave the same; the only field is the
/// shared empty list.
/// </summary>
public sealed class RemoteCharacterService : ICharacterService
{
    /// <summary>
    /// Returns the shared EmptyParty when the store instance is missing, its list is null or it
    /// holds no characters; otherwise a fresh list of copies in store order. A null Name becomes
    /// "?" and a null Faction becomes "", so two cached characters, one with no name, yield two
    /// entries with that one named "?".
    /// </summary>
    public IReadOnlyList<CharacterData> GetActiveParty()
    {
        var cs = ClientStore.Instance;
        // The zero-count check returns the shared empty instance instead of allocating a new list
        // for an empty party.
        if (cs == null || cs.Characters == null || cs.Characters.Count == 0)
            return EmptyParty;
        // Each entry is a new CharacterData, so editing the returned objects leaves the store's
        // entries untouched.
        var list = new List<CharacterData>();
        foreach (var c in cs.Characters)
            list.Add(new CharacterData { Id = c.Id, Name = c.Name ?? "?", Faction = c.Faction ?? "", Level = c.Level });
        return list;
    }

    /// <summary>
    /// Scans the cached list linearly and returns a copy of the first character whose Id matches,
    /// using the same null defaults as GetActiveParty. If two entries share an Id, the earlier one
    /// wins; no match gives null.
    /// </summary>
    public CharacterData GetCharacter(long characterId)
    {
        var cs = ClientStore.Instance;
        // The null-conditional covers both a missing store instance and a missing list with one
        // check.
        if (cs?.Characters == null) return null;
        foreach (var c in cs.Characters)
            if (c.Id == characterId)
                return new CharacterData { Id = c.Id, Name = c.Name ?? "?", Faction = c.Faction ?? "", Level = c.Level };
        return null;
    }

    /// <summary>
    /// Each call yields a separately constructed object, so changes to one result are not seen by
    /// the next.
    /// </summary>
    public Wallet GetWallet() => new();
    public Inventory GetInventory() => new();

    /// <summary>
    /// A targetAccountId of 0 is the default and is forwarded unchanged; this method does not
    /// interpret it.
    /// </summary>
    public Task GainExpAsync(long amount, long targetAccountId = 0) =>
        CharacterOpsClient.GainExpAsync(amount, targetAccountId);

    public Task LevelUpAsync() =>
        CharacterOpsClient.LevelUpAsync();

    public Task ForceLevelUpAsync(int levels) =>
        CharacterOpsClient.ForceLevelUpAsync(levels);

    /// <summary>
    /// Returns a response with only Reason set when the network autoload is missing or not open,
    /// without sending anything. Otherwise it sends a request with the given map and coordinates
    /// and returns whatever SendRequestAsync produces.
    /// </summary>
    public async Task<MapTestTeleportResponseDto> RequestTestTeleportAsync(int mapId, int x, int y)
    {
        var net = NetworkAutoload.Instance;
        // Comparing with true treats a null instance and a closed connection the same way.
        if (net?.IsOpen != true)
            return new MapTestTeleportResponseDto { Reason = "网络未就绪" };
        return await net.SendRequestAsync<MapTestTeleportRequestDto, MapTestTeleportResponseDto>(
            "map_test_teleport_request",
            new MapTestTeleportRequestDto { MapId = mapId, X = x, Y = y });
    }

    /// <summary>
    /// The five attribute amounts keep the order con, mana, str, end, agi in the forwarded call.
    /// </summary>
    public Task AddAttrAsync(int con, int mana, int str, int end, int agi) =>
        CharacterOpsClient.AddAttrAsync(con, mana, str, end, agi);

    public Task<PreviewCharacterAttrResponseDto> PreviewAttrAsync(
        long characterId,
        int con,
        int mana,
        int str,
        int end,
        int agi,
        long requestSeq) =>
        CharacterOpsClient.PreviewAttrAsync(characterId, con, mana, str, end, agi, requestSeq);

    public Task<bool> RenameAsync(string newName) =>
        CharacterOpsClient.RenameAsync(newName);

    public Task EquipTestItemAsync() =>
        CharacterOpsClient.EquipTestItemAsync();

    public Task SwitchLeaderAsync(long newLeaderId) =>
        CharacterOpsClient.SwitchLeaderAsync(newLeaderId);

    public Task GrantCharacterAsync(string model, int level, long targetAccountId = 0) =>
        CharacterOpsClient.GrantCharacterAsync(model, level, targetAccountId);

    public Task ResetCharacterAsync(long targetAccountId = 0) =>
        CharacterOpsClient.ResetCharacterAsync(targetAccountId);

    /// <summary>
    /// requestId defaults to null and is passed through, so the client method decides what a
    /// missing id means.
    /// </summary>
    public Task SwapPartyMembersAsync(long idA, long idB, string requestId = null) =>
        CharacterOpsClient.SwapPartyMembersAsync(idA, idB, requestId);

    public Task GetCharacterFullAsync(long characterId) =>
        CharacterOpsClient.GetCharacterFullAsync(characterId);

    public Task<bool> SaveOfficialWardrobeAsync(long characterId, string selectionJson) =>
        CharacterOpsClient.SaveOfficialWardrobeAsync(characterId, selectionJson);

    public Task<GetSkillSkinCatalogResponseDto> GetSkillSkinCatalogAsync(long characterId) =>
        CharacterOpsClient.GetSkillSkinCatalogAsync(characterId);

    public Task<SetSkillSkinEquipResponseDto> SetSkillSkinEquipAsync(
        long characterId,
        string skillId,
        string setId) =>
        CharacterOpsClient.SetSkillSkinEquipAsync(characterId, skillId, setId);

    public Task<GetPerformEffectCatalogResponseDto> GetPerformEffectCatalogAsync(long characterId) =>
        CharacterOpsClient.GetPerformEffectCatalogAsync(characterId);

    public Task<SetPerformEffectEquipResponseDto> SetPerformEffectEquipAsync(
        long characterId,
        string slot,
        int? sid,
        int hue = 0,
        int hsIndex = 0) =>
        CharacterOpsClient.SetPerformEffectEquipAsync(characterId, slot, sid, hue, hsIndex);

    public Task<MeridianStateDto> GetMeridianStateAsync(long characterId) =>
        CharacterOpsClient.GetMeridianStateAsync(characterId);

    public Task<MeridianOpResponseDto> ExecuteMeridianOpAsync(MeridianOpRequestDto req) =>
        CharacterOpsClient.ExecuteMeridianOpAsync(req);

    /// <summary>
    /// The defaults durabilityMax 0 and durabilityCurrent -1 are forwarded as-is; any meaning they
    /// carry is applied by the client method.
    /// </summary>
    public Task GrantEquipmentAsync(int templateId, int level, string channel, int count,
        long targetAccountId = 0, int durabilityMax = 0, int durabilityCurrent = -1) =>
        CharacterOpsClient.GrantEquipmentAsync(
            templateId, level, channel, count, targetAccountId, durabilityMax, durabilityCurrent);

    public Task<DescribeItemResponseDto> DescribeItemAsync(int itemId) =>
        CharacterOpsClient.DescribeItemAsync(itemId);

    public Task GrantRawItemAsync(long targetAccountId, int itemId, int count, string instanceJson) =>
        CharacterOpsClient.GrantRawItemAsync(targetAccountId, itemId, count, instanceJson);

    public Task<GrantableItemIdsResponseDto> GetGrantableItemIdsAsync() =>
        CharacterOpsClient.GetGrantableItemIdsAsync();

    public Task ClearBagAsync() =>
        CharacterOpsClient.ClearBagAsync();

    public Task IdentifyAllAsync() =>
        CharacterOpsClient.IdentifyAllAsync();

    public Task GrantResourceAsync(long targetAccountId, string kind, long amount) =>
        CharacterOpsClient.GrantResourceAsync(targetAccountId, kind, amount);

    public Task SetLifeSkillAsync(long targetAccountId, string skillName, int level) =>
        CharacterOpsClient.SetLifeSkillAsync(targetAccountId, skillName, level);

    public Task<LifeForgeDto> LifeForgeSyncAsync() =>
        CharacterOpsClient.LifeForgeSyncAsync();

    /// <summary>
    /// A null expectedCurrentLevel is forwarded unchanged rather than replaced with a level from
    /// the store.
    /// </summary>
    public Task<LearnLifeSkillResponseDto> LearnLifeSkillAsync(string skill, int? expectedCurrentLevel = null) =>
        CharacterOpsClient.LearnLifeSkillAsync(skill, expectedCurrentLevel);

    public Task<LifeForgeDto> GrantProficiencyAsync(string skill, int amount) =>
        CharacterOpsClient.GrantProficiencyAsync(skill, amount);

    /// <summary>
    /// All three expected values are optional and are passed in the same order as this method's
    /// parameters.
    /// </summary>
    public Task IdentifyItemAsync(
        int pageIndex,
        int slotIndex,
        long? expectedUid = null,
        int? expectedItemId = null,
        int? expectedStaminaCost = null) =>
        CharacterOpsClient.IdentifyItemAsync(
            pageIndex,
            slotIndex,
            expectedUid,
            expectedItemId,
            expectedStaminaCost);

    /// <summary>
    /// The forwarded call reorders arguments: expectedUid and expectedItemId come before
    /// targetTemplateId and subClass, and the target method is named ConvertEquip. Keep that order
    /// if either signature changes.
    /// </summary>
    public Task ConvertEquipAsync(
        int pageIndex,
        int slotIndex,
        int targetTemplateId,
        int subClass,
        long? expectedUid = null,
        int? expectedItemId = null) =>
        CharacterOpsClient.ConvertEquip(
            pageIndex,
            slotIndex,
            expectedUid,
            expectedItemId,
            targetTemplateId,
            subClass);

    /// <summary>
    /// charId selects the wearer while pageIndex and slotIndex locate the bag item; all five values
    /// are forwarded in declared order.
    /// </summary>
    public Task EquipItemAsync(
        long charId,
        int pageIndex,
        int slotIndex,
        long? expectedUid = null,
        int? expectedItemId = null) =>
        CharacterOpsClient.EquipItemAsync(
            charId,
            pageIndex,
            slotIndex,
            expectedUid,
            expectedItemId);

    /// <summary>
    /// targetPage and targetSlot default to -1 and are forwarded unchanged.
    /// </summary>
    public Task UnequipItemAsync(
        long charId,
        int equipSlot,
        int targetPage = -1,
        int targetSlot = -1,
        long? expectedUid = null,
        int? expectedItemId = null) =>
        CharacterOpsClient.UnequipItemAsync(
            charId,
            equipSlot,
            targetPage,
            targetSlot,
            expectedUid,
            expectedItemId);

    /// <summary>
    /// Both the bag position and equipSlot are always forwarded together with isWorn, whichever
    /// location the item is in.
    /// </summary>
    public Task DiscardItemAsync(
        long charId,
        bool isWorn,
        int pageIndex,
        int slotIndex,
        int equipSlot,
        long? expectedUid = null,
        int? expectedItemId = null,
        int? expectedItemCount = null) =>
        CharacterOpsClient.DiscardItemAsync(
            charId,
            isWorn,
            pageIndex,
            slotIndex,
            equipSlot,
            expectedUid,
            expectedItemId,
            expectedItemCount);

    /// <summary>
    /// requestId sits in the seventh position, between the uid expectations and the item-id
    /// expectations, matching the client method's order.
    /// </summary>
    public Task MoveItemAsync(
        int fromPage,
        int fromSlot,
        int toPage,
        int toSlot,
        long? expectedFromUid = null,
        long? expectedToUid = null,
        string requestId = null,
        int? expectedFromItemId = null,
        int? expectedToItemId = null,
        bool? expectedToEmpty = null) =>
        CharacterOpsClient.MoveItemAsync(fromPage, fromSlot, toPage, toSlot, expectedFromUid, expectedToUid, requestId,
            expectedFromItemId, expectedToItemId, expectedToEmpty);

    /// <summary>
    /// The boolean result comes straight from the client call.
    /// </summary>
    public Task<bool> SetFormationAsync(string formation) =>
        CharacterOpsClient.SetFormationAsync(formation);

    public Task<bool> SetFollowTeammatesAsync(bool follow) =>
        CharacterOpsClient.SetFollowTeammatesAsync(follow);

    /// <summary>
    /// Maps onto CharacterOpsClient.ForgeAsync with the same argument order, including the trailing
    /// requestId.
    /// </summary>
    public Task ForgeEquipAsync(
        string bookSlotId,
        string ironSlotId,
        bool enhance,
        long? expectedBookUid = null,
        int? expectedBookItemId = null,
        long? expectedIronUid = null,
        int? expectedIronItemId = null,
        string requestId = null) =>
        CharacterOpsClient.ForgeAsync(
            bookSlotId,
            ironSlotId,
            enhance,
            expectedBookUid,
            expectedBookItemId,
            expectedIronUid,
            expectedIronItemId,
            requestId);

    /// <summary>
    /// Only the first slot carries expected uid and item id values; the second slot is sent by id
    /// alone.
    /// </summary>
    public Task GemSynthesizeAsync(
        string slot1Id,
        string slot2Id,
        long? expectedUid1 = null,
        int? expectedItemId1 = null,
        string requestId = null) =>
        CharacterOpsClient.GemSynthesizeAsync(
            slot1Id,
            slot2Id,
            expectedUid1,
            expectedItemId1,
            requestId);

    /// <summary>
    /// Equipment expectations come before gem expectations, then requestId, in both signatures.
    /// </summary>
    public Task GemInlayAsync(
        string equipId,
        string gemId,
        long? expectedEquipUid = null,
        int? expectedEquipItemId = null,
        long? expectedGemUid = null,
        int? expectedGemItemId = null,
        string requestId = null) =>
        CharacterOpsClient.GemInlayAsync(
            equipId,
            gemId,
            expectedEquipUid,
            expectedEquipItemId,
            expectedGemUid,
            expectedGemItemId,
            requestId);

    /// <summary>
    /// Page-and-slot overload: after expectedTargetItemId it passes two nulls and then
    /// expectedMatUid. The client overload therefore receives its two preceding optional arguments
    /// empty from this path.
    /// </summary>
    public Task<bool> LingShiTraitOpAsync(string op, string equipSource, int equipPage, int equipSlot,
        int equippedSlotKey,
        int matPage, int matSlot, bool confirmOverwrite = false,
        long? expectedTargetUid = null, int? expectedTargetItemId = null, long? expectedMatUid = null) =>
        CharacterOpsClient.LingShiTraitOpAsync(op, equipSource, equipPage, equipSlot, equippedSlotKey, matPage, matSlot,
            confirmOverwrite,
            expectedTargetUid, expectedTargetItemId, null, null, expectedMatUid);

    /// <summary>
    /// Slot-id overload: locations are string ids, and the arguments are forwarded in the same
    /// order without the extra nulls.
    /// </summary>
    public Task<bool> LingShiTraitOpAsync(
        string op,
        string equipSlotId,
        string matSlotId,
        bool confirmOverwrite = false,
        long? expectedTargetUid = null,
        int? expectedTargetItemId = null,
        long? expectedMatUid = null) =>
        CharacterOpsClient.LingShiTraitOpAsync(
            op,
            equipSlotId,
            matSlotId,
            confirmOverwrite,
            expectedTargetUid,
            expectedTargetItemId,
            expectedMatUid);

    /// <summary>
    /// The pearl is the repair material; its expectations follow the equipment's in the forwarded
    /// call.
    /// </summary>
    public Task RepairEquipAsync(
        string equipId,
        string pearlId,
        long? expectedEquipUid = null,
        int? expectedEquipItemId = null,
        long? expectedPearlUid = null,
        int? expectedPearlItemId = null,
        string requestId = null) =>
        CharacterOpsClient.RepairEquipAsync(
            equipId,
            pearlId,
            expectedEquipUid,
            expectedEquipItemId,
            expectedPearlUid,
            expectedPearlItemId,
            requestId);

    /// <summary>
    /// matPage and matSlot default to -1 and useSilverFallback to false; all twelve values are
    /// forwarded in declared order.
    /// </summary>
    public Task<bool> EquipCraftExOpAsync(
        string op,
        int targetPage,
        int targetSlot,
        int matPage = -1,
        int matSlot = -1,
        bool useSilverFallback = false,
        long? expectedTargetUid = null,
        int? expectedTargetItemId = null,
        long? expectedMatUid = null,
        int? expectedMatItemId = null,
        int? expectedReforgeCount = null,
        string requestId = null) =>
        CharacterOpsClient.EquipCraftExOpAsync(
            op,
            targetPage,
            targetSlot,
            matPage,
            matSlot,
            useSilverFallback,
            expectedTargetUid,
            expectedTargetItemId,
            expectedMatUid,
            expectedMatItemId,
            expectedReforgeCount,
            requestId);

    /// <summary>
    /// skillId 0 and a null sourceType are the defaults and are forwarded without change.
    /// </summary>
    public Task<CharSkillResponseDto> CharSkillAsync(string op, string skillName, long targetAccountId = 0,
        int skillId = 0, string sourceType = null)
        => CharacterOpsClient.CharSkillAsync(op, skillName, targetAccountId, skillId, sourceType);

    /// <summary>
    /// Shared across every instance and every empty-party call. Typing it as IReadOnlyList keeps
    /// callers from adding to it without a cast.
    /// </summary>
    private static readonly IReadOnlyList<CharacterData> EmptyParty = new List<CharacterData>();
}
