using System.Collections.Generic;
using System.Threading.Tasks;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Client.Services;

/// <summary>
/// 角色 / 钱包 / 背包接口服务
/// <para>
/// 通过 <c>api/v1/game/</c> 接口推动角色经验/等级及读取钱包、背包相关。
/// 与 <see cref="IStaminaService"/> 同层、同架构分层：
/// UI/EventBus → Service → Backend → HTTP API。
/// </para>
/// </summary>
public interface ICharacterService
{
    // ═══ 读取（缓存同步读）═══

    /// <summary>当前登录账号的整队读取（按 Slot 排序）。未登录时返回空列表。</summary>
    IReadOnlyList<CharacterData> GetActiveParty();

    /// <summary>指定 ID 的缓存快照；找不到时返回 null。</summary>
    CharacterData GetCharacter(long characterId);

    /// <summary>钱包缓存读取（金币 / 银票 / 绑金分字段明细）。</summary>
    Wallet GetWallet();

    /// <summary>
    /// 背包缓存读取（slotIndex 顺序；不含空槽位）。
    /// </summary>
    Inventory GetInventory();

    // ═══ 写动作（接口驱动）═══

    /// <summary>
    /// 增加角色经验（支持正负两方向）。
    /// </summary>
    /// <param name="targetAccountId">调试工具字段，传 0（服务端归一化为当前账号）。</param>
    Task GainExpAsync(long amount, long targetAccountId = 0);

    /// <summary>
    /// 走标准升级流程（等级+1 / 经验归零 / HP+MP 刷到满）。
    /// 与 <see cref="GainExpAsync"/> 区别：GainExp 是直接数值调整，LevelUp 是标准升级流程。
    /// </summary>
    Task LevelUpAsync();

    /// <summary>
    /// 直接提升 N 级（>= 1），不产生经验奖励、不扣材料。
    /// </summary>
    Task ForceLevelUpAsync(int levels);

    /// <summary>
    /// 地图测试页面的系统传送。
    /// 传送成功后客户端只需按服务端返回的当前位置刷新局部可见 NPC。
    /// </summary>
    Task<MapTestTeleportResponseDto> RequestTestTeleportAsync(int mapId, int x, int y);

    /// <summary>
    /// 直加基础五维（体质/魔力/力量/耐力/敏捷 = Con/Mana/Str/End/Agi）。
    /// </summary>
    Task AddAttrAsync(int con, int mana, int str, int end, int agi);

    /// <summary>
    /// 角色改名。重名与敏感词等由服务端校验。
    /// </summary>
    Task<bool> RenameAsync(string newName);

    /// <summary>
    /// 穿戴测试物品（调试用）。
    /// </summary>
    Task EquipTestItemAsync();

    /// <summary>
    /// 切换队长。
    /// </summary>
    Task SwitchLeaderAsync(long newLeaderId);

    // ═══ 管理员运营 API ═══

    /// <summary>
    /// 发放角色。
    /// </summary>
    /// <param name="targetAccountId">调试工具字段，传 0。</param>
    Task GrantCharacterAsync(string model, int level, long targetAccountId = 0);

    /// <summary>
    /// 重置指定账号的角色状态（不删账号）。
    /// </summary>
    /// <param name="targetAccountId">调试工具字段，传 0。</param>
    Task ResetCharacterAsync(long targetAccountId = 0);

    /// <summary>
    /// 交换两名队员的站位。
    /// </summary>
    Task SwapPartyMembersAsync(long idA, long idB, string requestId = null);

    /// <summary>
    /// 拉取角色完整状态。
    /// </summary>
    Task GetCharacterFullAsync(long characterId);

    /// <summary>
    /// 保存官方衣橱选择。
    /// </summary>
    Task<bool> SaveOfficialWardrobeAsync(long characterId, string selectionJson);

    /// <summary>
    /// 获取角色技能皮肤目录。
    /// </summary>
    Task<GetSkillSkinCatalogResponseDto> GetSkillSkinCatalogAsync(long characterId);

    /// <summary>
    /// 切换技能皮肤。
    /// </summary>
    Task<SetSkillSkinEquipResponseDto> SetSkillSkinEquipAsync(long characterId, string skillId, string setId);

    /// <summary>
    /// 获取角色技能表现特效目录。
    /// </summary>
    Task<GetPerformEffectCatalogResponseDto> GetPerformEffectCatalogAsync(long characterId);

    /// <summary>
    /// 切换技能表现特效（slot=physical/magic）。
    /// </summary>
    Task<SetPerformEffectEquipResponseDto> SetPerformEffectEquipAsync(
        long characterId, string slot, int? sid, int hue = 0, int hsIndex = 0);

    // ═══ 经脉 ═══

    /// <summary>取角色经脉整状态。</summary>
    Task<MeridianStateDto> GetMeridianStateAsync(long characterId);

    /// <summary>
    /// 经脉操作（统一入口）。
    /// </summary>
    Task<MeridianOpResponseDto> ExecuteMeridianOpAsync(MeridianOpRequestDto req);

    /// <summary>
    /// 管理员发放装备到背包。
    /// </summary>
    Task GrantEquipmentAsync(int templateId, int level, string channel, int count,
        long targetAccountId = 0,
        int durabilityMax = 0, int durabilityCurrent = -1);

    /// <summary>
    /// 查询背包/角色身上指定 ItemId 的装备描述。
    /// </summary>
    Task<DescribeItemResponseDto> DescribeItemAsync(int itemId);

    /// <summary>
    /// 管理员把任意物品发放到背包。
    /// </summary>
    Task GrantRawItemAsync(long targetAccountId, int itemId, int count, string instanceJson);

    /// <summary>
    /// 拉取「可发放物品ID」名单。
    /// </summary>
    Task<GrantableItemIdsResponseDto> GetGrantableItemIdsAsync();

    /// <summary>
    /// 清背包。
    /// </summary>
    Task ClearBagAsync();

    /// <summary>
    /// 背包一键鉴定。
    /// </summary>
    Task IdentifyAllAsync();

    /// <summary>
    /// 管理员发放资源。
    /// </summary>
    Task GrantResourceAsync(long targetAccountId, string kind, long amount);

    /// <summary>
    /// 管理员设置生活技能等级。
    /// </summary>
    Task SetLifeSkillAsync(long targetAccountId, string skillName, int level);

    // ═══ 锻造 / 炼金 ═══

    /// <summary>
    /// 同步账号的锻造/炼金数据（熟练度）。
    /// </summary>
    Task<LifeForgeDto> LifeForgeSyncAsync();

    /// <summary>
    /// 锻造学习 / 炼金升级。
    /// skill = "forge" | "alchemy"；expectedCurrentLevel 非空时做等级校验。
    /// </summary>
    Task<LearnLifeSkillResponseDto> LearnLifeSkillAsync(string skill, int? expectedCurrentLevel = null);

    /// <summary>
    /// 发放锻造 / 炼金熟练度。amount 可为负。
    /// </summary>
    Task<LifeForgeDto> GrantProficiencyAsync(string skill, int amount);

    // ═══ 物品操作（鉴定 / 转化 / 穿戴 / 脱下 / 丢弃 / 移动）═══

    /// <summary>
    /// 鉴定背包指定页、槽位的物品。
    /// </summary>
    Task IdentifyItemAsync(int pageIndex, int slotIndex, long? expectedUid = null,
        int? expectedItemId = null, int? expectedStaminaCost = null);

    /// <summary>
    /// 装备转化背包指定页、槽位的物品。
    /// </summary>
    Task ConvertEquipAsync(int pageIndex, int slotIndex, int targetTemplateId, int subClass,
        long? expectedUid = null, int? expectedItemId = null);

    /// <summary>穿戴背包指定页、槽位的物品。</summary>
    Task EquipItemAsync(long charId, int pageIndex, int slotIndex,
        long? expectedUid = null, int? expectedItemId = null);

    /// <summary>脱下装备；targetPage/targetSlot 为 -1 时由服务端选择空位。</summary>
    Task UnequipItemAsync(long charId, int equipSlot, int targetPage = -1, int targetSlot = -1,
        long? expectedUid = null, int? expectedItemId = null);

    /// <summary>丢弃物品（身上或背包）。</summary>
    Task DiscardItemAsync(long charId, bool isWorn, int pageIndex, int slotIndex, int equipSlot,
        long? expectedUid = null, int? expectedItemId = null, int? expectedItemCount = null);

    /// <summary>在背包内移动物品。</summary>
    Task MoveItemAsync(int fromPage, int fromSlot, int toPage, int toSlot,
        long? expectedFromUid = null, long? expectedToUid = null, string requestId = null,
        int? expectedFromItemId = null, int? expectedToItemId = null, bool? expectedToEmpty = null);

    /// <summary>设置阵型。</summary>
    Task<bool> SetFormationAsync(string formation);

    /// <summary>跟随 / 取消跟随队友。</summary>
    Task<bool> SetFollowTeammatesAsync(bool follow);

    // ═══ 装备合成 ═══

    /// <summary>
    /// 装备打造。
    /// enhance=true → 强化；false → 制装。
    /// </summary>
    Task ForgeEquipAsync(string bookSlotId, string ironSlotId, bool enhance,
        long? expectedBookUid = null, int? expectedBookItemId = null,
        long? expectedIronUid = null, int? expectedIronItemId = null,
        string requestId = null);

    // ═══ 宝石合成 ═══

    /// <summary>
    /// 宝石合成：两颗同类低级宝石 → 一颗上一级宝石。
    /// </summary>
    Task GemSynthesizeAsync(string slot1Id, string slot2Id,
        long? expectedUid1 = null, int? expectedItemId1 = null,
        string requestId = null);

    /// <summary>
    /// 宝石镶嵌。
    /// </summary>
    Task GemInlayAsync(string equipId, string gemId,
        long? expectedEquipUid = null, int? expectedEquipItemId = null,
        long? expectedGemUid = null, int? expectedGemItemId = null,
        string requestId = null);

    /// <summary>
    /// （旧）灵石特性操作——按页+槽位定位。
    /// UI 已改用 <see cref="LingShiTraitOpAsync(string,string,string,bool,long?,int?,long?)"/>。
    /// confirmOverwrite 为 true 时确认直接覆盖已有特性。
    /// </summary>
    Task<bool> LingShiTraitOpAsync(string op,
        string equipSource, int equipPage, int equipSlot, int equippedSlotKey,
        int matPage, int matSlot, bool confirmOverwrite = false,
        long? expectedTargetUid = null, int? expectedTargetItemId = null,
        long? expectedMatUid = null);

    /// <summary>
    /// 灵石特性操作——按物品编号（#slotKey）寻址。
    /// </summary>
    /// <param name="op">"transfer" / "swap" / "unequip"。</param>
    /// <param name="equipSlotId">目标装备 #slotKey（"5R" 格式）。</param>
    /// <param name="matSlotId">材料装备 #slotKey。</param>
    /// <param name="confirmOverwrite">客户端点确认窗后重试时传 true 跳过覆盖确认窗。</param>
    /// <param name="expectedTargetUid">目标装备的校验 uid。</param>
    /// <param name="expectedTargetItemId">目标装备的校验 id。</param>
    /// <param name="expectedMatUid">材料装备的校验 uid。</param>
    Task<bool> LingShiTraitOpAsync(string op, string equipSlotId, string matSlotId,
        bool confirmOverwrite = false,
        long? expectedTargetUid = null, int? expectedTargetItemId = null,
        long? expectedMatUid = null);

    // ═══ 修理 ═══

    /// <summary>
    /// 装备修理（恢复耐久度）。
    /// </summary>
    Task RepairEquipAsync(string equipId, string pearlId,
        long? expectedEquipUid = null, int? expectedEquipItemId = null,
        long? expectedPearlUid = null, int? expectedPearlItemId = null,
        string requestId = null);

    // ═══ 装备打造 / 锻造扩展 ═══

    /// <summary>
    /// 装备打造/锻造扩展操作（按 op 分派）。
    /// </summary>
    Task<bool> EquipCraftExOpAsync(string op, int targetPage, int targetSlot,
        int matPage = -1, int matSlot = -1,
        bool useSilverFallback = false,
        long? expectedTargetUid = null, int? expectedTargetItemId = null,
        long? expectedMatUid = null, int? expectedMatItemId = null,
        int? expectedReforgeCount = null,
        string requestId = null);

    /// <summary>
    /// 角色技能操作。
    /// </summary>
    Task<Lordemex.SharedLogic.Network.Dto.Game.CharSkillResponseDto> CharSkillAsync(string op, string skillName, long targetAccountId = 0, int skillId = 0, string sourceType = null);

    /// <summary>
    /// 属性加点预览。默认实现返回 null。
    /// </summary>
    public System.Threading.Tasks.Task<Lordemex.SharedLogic.Network.Dto.Game.PreviewCharacterAttrResponseDto?>
        PreviewAttrAsync(long characterId, int con, int mana, int str, int end, int agi, long requestSeq)
            => System.Threading.Tasks.Task.FromResult<Lordemex.SharedLogic.Network.Dto.Game.PreviewCharacterAttrResponseDto?>(null);
}

/// <summary>
/// 角色数据快照
/// </summary>
public sealed class CharacterData
{
    /// <summary>
    /// Identifies the character across GetCharacter lookups and party operations such as
    /// SwitchLeaderAsync and SwapPartyMembersAsync. Properties are init-only, so a snapshot never
    /// changes after it is built; a newer state arrives as a new instance.
    /// </summary>
    public long Id { get; init; }
    /// <summary>
    /// Defaults to an empty string rather than null, so UI code can bind or concatenate the name
    /// without a null check even when the server omits it.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Also defaults to an empty string; treat empty as "no faction value supplied", not as a valid
    /// faction key.
    /// </summary>
    public string Faction { get; init; } = string.Empty;
    /// <summary>
    /// LevelUpAsync adds one level and ForceLevelUpAsync adds N, but neither changes this snapshot
    /// in place; read the cache again after the task completes.
    /// </summary>
    public int Level { get; init; }
    /// <summary>
    /// Current HP is stored separately from MaxHp. The standard level-up flow refills HP to full,
    /// so right after LevelUpAsync this is expected to equal MaxHp.
    /// </summary>
    public int Hp { get; init; }
    public int MaxHp { get; init; }
    /// <summary>
    /// Current MP follows the same rule as Hp. A standard level-up also refills it, so expect Mp to
    /// equal MaxMp afterwards.
    /// </summary>
    public int Mp { get; init; }
    public int MaxMp { get; init; }
}

/// <summary>
/// 钱包数据快照
/// </summary>
public sealed class Wallet
{
    /// <summary>
    /// Each currency is a separate long field and is never merged into a single total. Code that
    /// shows or checks balances must pick the specific currency it needs.
    /// </summary>
    public long Gold { get; init; }
    /// <summary>
    /// Silver notes are tracked apart from Gold, so a cost paid in silver notes is checked against
    /// this field only.
    /// </summary>
    public long SilverNote { get; init; }
    /// <summary>
    /// Bound gold is kept apart from Gold; adding the two together would count money that may not
    /// be spendable in the same way.
    /// </summary>
    public long BindGold { get; init; }
}

/// <summary>
/// 背包数据快照
/// </summary>
public sealed class Inventory
{
    /// <summary>
    /// Starts as an empty list, never null, so an empty bag can be iterated safely. Entries follow
    /// slotIndex order with empty slots left out, so a list position is not a slot number. For
    /// example, items in slots 0 and 3 sit at list positions 0 and 1.
    /// </summary>
    public List<InventoryItem> Items { get; init; } = new();
}

/// <summary>
/// 背包物品
/// </summary>
public sealed class InventoryItem
{
    /// <summary>
    /// The template id, which is the same kind of value the expectedItemId guards on item
    /// operations check before acting.
    /// </summary>
    public int ItemId { get; init; }
    /// <summary>
    /// The stack size; DiscardItemAsync can pass it as expectedItemCount so the server acts only if
    /// the stack has not changed.
    /// </summary>
    public int Count { get; init; }
    /// <summary>
    /// The real bag slot. Use this value, not the list position, when passing slotIndex to the page
    /// and slot item operations.
    /// </summary>
    public int SlotIndex { get; init; }
}
