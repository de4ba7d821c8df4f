/*
 * Pairs a pet id with its display text, which defaults to an empty string rather than null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentPanelPetDto
{
    public long PetId { get; set; }
    public string Text { get; set; } = "";
}
