/*
 * Error payload with a numeric code and an optional message text.
 */
namespace Lordemex.SharedLogic.Network.Dto.Common;

public class ErrorDto
{
    public int Code { get; set; }
    public string? Message { get; set; }
}
