/// <summary>
/// Mutable display model for one storage or bag slot. Type separates empty, locked and item slots,
/// and both factories leave every other field at its default.
/// </summary>
public class StorageSlotData
{
    public StorageSlotType Type;
    public string ItemKey;
    public string Icon;
    public string Name;
    public string Tooltip;
    public int Stack;
    public int StackMax;
    public int ItemId;
    public bool Bound;
    public string InstanceData;
    public long Uid;

    public static StorageSlotData MakeEmpty()
    {
        return new StorageSlotData { Type = StorageSlotType.Empty };
    }

    public static StorageSlotData MakeLocked()
    {
        return new StorageSlotData { Type = StorageSlotType.Locked };
    }
}
