/// <summary>
/// Content of a storage or bag slot; a new StorageSlotData starts Empty.
/// </summary>
public enum StorageSlotType
{
    Empty = 0,
    Item = 1,
    Locked = 2,
}
