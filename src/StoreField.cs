/// <summary>
/// ClientStore slices a DataBoundPanel can depend on; StoreFieldMap gives each one its signal.
/// </summary>
public enum StoreField
{
    Characters,
    PartyOrder,
    PartyMembership,
    PartyFormation,
    Wallet,
    Inventory,
    Storage,
    PetStorage,
    EquipmentRacks,
    ReincarnationVault,
    OverworldStatus,
    Quests,
    ContentMinimap,
}
