/*
 * Reply to a run start request: an Ok flag and optional Error text.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentRunStartResponseDto
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
}
