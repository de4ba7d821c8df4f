/*
 * Display data for one buff: an asset hash, a kind label, a description, and dispellable and
 * permanent flags.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BuffVisualViewDto
{
    public string? Sha256 { get; set; }
    public string? KindLabel { get; set; }
    public string? Desc { get; set; }
    public bool Dispellable { get; set; }
    public bool IsPermanent { get; set; }
}
