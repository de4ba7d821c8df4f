/*
 * Fixed lookup from each StoreField to the ClientStore signal raised when that part of the store
 * changes, paired with the store property names the field is read from. Signal returns just the
 * signal name, and All exposes the whole map read-only for callers that iterate over it.
 */
using System;
using System.Collections.Generic;
using DORSAREN.Autoload;
using Godot;

public static class StoreFieldMap
{
    /// <summary>
    /// Several fields share a property: PartyOrder and PartyMembership both read Characters. Quests
    /// and ContentMinimap list no properties, and OverworldStatus maps to OverworldStatuses.
    /// </summary>
    private static readonly Dictionary<StoreField, Entry> _map = new Dictionary<StoreField, Entry>
    {
        [StoreField.EquipmentRacks] = new Entry(ClientStore.SignalName.EquipmentRacksChanged, new[] { "EquipmentRacks" }),
        [StoreField.Quests] = new Entry(ClientStore.SignalName.QuestsChanged, Array.Empty<string>()),
        [StoreField.ContentMinimap] = new Entry(ClientStore.SignalName.ContentMinimapChanged, Array.Empty<string>()),
        [StoreField.Characters] = new Entry(ClientStore.SignalName.CharactersChanged, new[] { "Characters" }),
        [StoreField.PartyOrder] = new Entry(ClientStore.SignalName.PartyOrderChanged, new[] { "Characters" }),
        [StoreField.PartyMembership] = new Entry(ClientStore.SignalName.PartyMembershipChanged, new[] { "Characters" }),
        [StoreField.Wallet] = new Entry(ClientStore.SignalName.WalletChanged, new[] { "Wallet" }),
        [StoreField.Inventory] = new Entry(ClientStore.SignalName.InventoryChanged, new[] { "Inventory" }),
        [StoreField.Storage] = new Entry(ClientStore.SignalName.StorageChanged, new[] { "Storage" }),
        [StoreField.PetStorage] = new Entry(ClientStore.SignalName.PetStorageChanged, new[] { "PetStorage" }),
        [StoreField.ReincarnationVault] = new Entry(ClientStore.SignalName.ReincarnationVaultChanged, new[] { "ReincarnationVault" }),
        [StoreField.OverworldStatus] = new Entry(ClientStore.SignalName.OverworldStatusChanged, new[] { "OverworldStatuses" }),
        [StoreField.PartyFormation] = new Entry(ClientStore.SignalName.PartyFormationChanged, new[] { "PartyFormation" })
    };

    /// <summary>
    /// Indexes the dictionary directly, so a StoreField without an entry throws
    /// KeyNotFoundException.
    /// </summary>
    public static StringName Signal(StoreField f) => _map[f].Signal;

    public static IReadOnlyDictionary<StoreField, Entry> All => _map;

    public readonly struct Entry
    {
        public readonly StringName Signal;
        /// <summary>
        /// This array is shared with the map, so writing into it changes the entry for every
        /// caller.
        /// </summary>
        public readonly string[] StoreProps;

        public Entry(StringName signal, string[] storeProps)
        {
            Signal = signal;
            StoreProps = storeProps;
        }
    }
}
