/*
 * Holds one status's visual data, filled from parsed JSON or from a server slice; Cp defaults to
 * true and Py to a two-element zero array.
 */
namespace Lordemex.Client.Battle.Visual;

/// <summary>单条状态视觉入口(状态名 → 资源包/哈希/位置/加速等)。</summary>
public sealed class StatusVisualEntry
{
    public uint EntryUid { get; set; }
    public float? 加速 { get; set; }
    public int 回合 { get; set; }
    public int 护盾值 { get; set; }
    public int 层数 { get; set; }
    public string Name { get; set; } = "";
    public string PackName { get; set; } = "";
    public string WdfPack { get; set; } = "";
    public string Hash { get; set; } = "";
    public bool Cp { get; set; } = true;
    public int[] Py { get; set; } = new int[2];
}
