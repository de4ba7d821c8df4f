/*
 * One companion banter line with role id, speaker, text and tone, each optional.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentCompanionBanterDto
{
    public string? RoleId { get; set; }
    public string? Speaker { get; set; }
    public string? Text { get; set; }
    public string? Tone { get; set; }
}
