/*
 * Log upload request holding only an optional reason string.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class RequestClientLogUploadDto
{
    public string? Reason { get; set; }
}
