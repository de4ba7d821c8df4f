/*
 * Clue board puzzle data: title, question, clue cards, an attempt limit and the number of pairs
 * required.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentClueBoardDataDto
{
    public int MaxAttempts { get; set; }
    public List<ContentClueCardDto>? Clues { get; set; }
    public string? BoardTitle { get; set; }
    public string? Question { get; set; }
    public int RequiredPairCount { get; set; }
}
