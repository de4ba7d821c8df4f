/*
 * Holds a seal lock box's title, optional clue and slot lists, and the AttemptsUsed and
 * MaxAttempts counters.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentSealLockBoxDataDto
{
    public string? BoxTitle { get; set; }
    public List<string>? Clues { get; set; }
    public List<ContentSealSlotDto>? Slots { get; set; }
    public int AttemptsUsed { get; set; }
    public int MaxAttempts { get; set; }
}
