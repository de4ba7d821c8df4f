/*
 * Every field is nullable. Besides the hash, a reference may name a package entry, a palette by
 * hash, and an int array of selections.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>官服只读资源引用（按 sha256 寻址）。</summary>
public class OfficialAssetRefDto
{
    public string? Sha256 { get; set; }
    public string? Format { get; set; }
    public string? Package { get; set; }
    public string? PackEntryKey { get; set; }
    public string? PaletteSha256 { get; set; }
    public int[]? Selections { get; set; }
}
