/*
 * Input schema giving an item id and a count.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentInputSchemaDto
{
    public int Count { get; set; }
    public int ItemId { get; set; }
}
