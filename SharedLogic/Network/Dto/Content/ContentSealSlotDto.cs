/*
 * Describes one seal slot by index, with a label, clue and current value; Options defaults to an
 * empty list.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentSealSlotDto
{
    public int SlotIndex { get; set; }
    public string? Label { get; set; }
    public string? Clue { get; set; }
    public string? CurrentValue { get; set; }
    public List<string> Options { get; set; } = new();
}
