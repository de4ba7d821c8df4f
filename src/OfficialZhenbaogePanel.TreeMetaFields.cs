/*
 * Holds part of the market panel's state: a fixed table of category-tree leaves, the nine-patch
 * margins used to skin cards, price rows and tree rows, and the instance fields for tree
 * expansion, filters, paging, visible listings and sell rules. All values here are set by field
 * initializers.
 */
using System.Collections.Generic;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 官方风珍宝阁：左侧滑行器分树，点击分类后右侧刷新分页在售列表（买入浏览交互）。
/// </summary>
public partial class OfficialZhenbaogePanel : DataBoundPanel
{
    /// <summary>
    /// One tree leaf: its parent group, its own id, display text, and the Category and ItemKind
    /// numbers it carries.
    /// </summary>
    private sealed record TreeNodeMeta(
        TreeGroup Group,
        TreeLeafId Leaf,
        string Label,
        int Category,
        int ItemKind);

    /// <summary>
    /// The leaf order matches the tree's display order. The five equip leaves after AllItems all
    /// carry Category 0 and ItemKind 0, so only Leaf tells weapon apart from armor.
    /// </summary>
    private static readonly TreeNodeMeta[] TreeLeaves =
    [
        new(TreeGroup.Equip, TreeLeafId.AllItems, "全部商品", 0, -1),
        new(TreeGroup.Equip, TreeLeafId.EquipAll, "全部装备", 0, 0),
        new(TreeGroup.Equip, TreeLeafId.EquipWeapon, "武器", 0, 0),
        new(TreeGroup.Equip, TreeLeafId.EquipArmor, "防具", 0, 0),
        new(TreeGroup.Equip, TreeLeafId.EquipAccessory, "灵饰/玉魄", 0, 0),
        new(TreeGroup.Equip, TreeLeafId.EquipPet, "召唤兽装备", 0, 0),
        new(TreeGroup.Pet, TreeLeafId.PetAll, "全部召唤兽", 1, -1),
        new(TreeGroup.Pet, TreeLeafId.PetNormal, "普通召唤兽", 1, -1),
        new(TreeGroup.Pet, TreeLeafId.PetSpecial, "变异/神兽", 1, -1),
        new(TreeGroup.Props, TreeLeafId.PropAll, "全部道具", 0, -1),
        new(TreeGroup.Props, TreeLeafId.PropConsumable, "消耗品", 0, 1),
        new(TreeGroup.Props, TreeLeafId.PropMaterial, "材料/书铁", 0, 2)
    ];

    // ── 皮肤脚本规则常量
    private static readonly Vector4I CardPatch = new(45, 31, 42, 31);       // 卡片
    /// <summary>
    /// The margins are given in Vector4I order, as in the card margins 45, 31, 42, 31.
    /// </summary>
    private static readonly Vector4I CardSelPatch = new(20, 23, 20, 21);    // 卡片选中高亮
    private static readonly Vector4I PricePillPatch = new(10, 6, 10, 6);    // 价格行
    private static readonly Vector4I TreeChildPatch = new(12, 6, 12, 6);    // 树子行 btn_order
    private static readonly Vector4I TreeParentPatch = new(14, 8, 14, 8);   // 树父行 btn_battle_record

    private readonly List<OfficialItemSlot> _bagSlots = [];
    /// <summary>
    /// Every group starts expanded.
    /// </summary>
    private readonly Dictionary<TreeGroup, bool> _groupExpanded = new()
    {
        [TreeGroup.Equip] = true,
        [TreeGroup.Pet] = true,
        [TreeGroup.Props] = true
    };
    private int _coinFilter = -1;
    private string _keyword = "";
    /// <summary>
    /// Starts at 1 rather than 0, so the page count is never zero before any data arrives.
    /// </summary>
    private int _totalPages = 1;
    private List<MarketListingDto> _visibleListings = [];

    private List<PetListItemDto> _sellPets = [];
    private List<MarketListingDto> _myItemListings = [];
    private List<MarketListingDto> _myPetListings = [];
    /// <summary>
    /// Keyed by the pair, so the same slot index under two categories keeps two separate rules.
    /// </summary>
    private readonly Dictionary<(int Category, int SlotIndex), MarketSellSlotRuleDto> _slotRules = [];
    private readonly Dictionary<long, MarketSellPetRuleDto> _petRules = [];

    /// <summary>
    /// No setup is needed here, because every field has its own initializer.
    /// </summary>
    public OfficialZhenbaogePanel()
    {
    }
}
