/// <summary>召唤兽仓库面板「携带」列表的一行；IsEmpty 的行是空携带位。</summary>
public sealed class PetStorageCarriedRowData
{
    public long PetId { get; set; }
    /// <summary>
    /// Set on the padding rows that fill the carried list up to the carry limit; their other fields
    /// keep defaults.
    /// </summary>
    public bool IsEmpty { get; set; }
    public bool IsActive { get; set; }
    public string Name { get; set; } = "";
    public int Level { get; set; }
    public string Model { get; set; } = "";
}
