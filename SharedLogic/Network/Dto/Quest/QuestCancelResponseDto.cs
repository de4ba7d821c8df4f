/*
 * Cancel outcome: success flag, error message and an optional quest snapshot.
 */
namespace Lordemex.SharedLogic.Network.Dto.Quest;

public class QuestCancelResponseDto
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public QuestSyncDto? Sync { get; set; }
}
