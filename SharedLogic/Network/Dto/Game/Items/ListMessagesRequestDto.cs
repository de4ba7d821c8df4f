/*
 * Message list query; Category and Sort default to empty strings when absent.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ListMessagesRequestDto
{
    public string Category { get; set; } = "";
    public string Sort { get; set; } = "";
    public bool IncludeHidden { get; set; }
}
