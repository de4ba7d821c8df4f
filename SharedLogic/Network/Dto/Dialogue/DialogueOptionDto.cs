/*
 * Holds one dialogue option's id and text, both defaulting to empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Dialogue;

public class DialogueOptionDto
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
}
