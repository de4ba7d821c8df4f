/*
 * Organize request by a scope string and a page or bag index, plus a second scope and index; both
 * strings default to empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ItemOrganizeRequestDto
{
    public string Scope { get; set; } = "";
    public int PageOrBagIndex { get; set; }
    public string SecondaryScope { get; set; } = "";
    public int SecondaryPageOrBagIndex { get; set; }
}
