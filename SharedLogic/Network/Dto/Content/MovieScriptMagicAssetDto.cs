/*
 * Describes a magic asset by id and SHA-256 string, with an optional sound event, an Fps value and
 * integer X and Y offsets.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class MovieScriptMagicAssetDto
{
    public string? MagicId { get; set; }
    public string? Sha256 { get; set; }
    public string? SoundEvent { get; set; }
    public int Fps { get; set; }
    public int OffsetX { get; set; }
    public int OffsetY { get; set; }
}
