/*
 * File reply: base64 content that is gzip-compressed when GzipCompressed is set, plus an optional
 * sha256.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class OfficialRuntimeDataFileResponseDto
{
    public bool Found { get; set; }
    public string ContentBase64 { get; set; } = "";
    public bool GzipCompressed { get; set; }
    public string? Sha256 { get; set; }
}
