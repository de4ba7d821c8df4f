/*
 * One selected item, given by its Uid and the chosen count.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentItemSelectionDto
{
    public long Uid { get; set; }
    public int Count { get; set; }
}
