namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentClueBoardDataDto
{
    public int MaxAttempts { get; set; }
    public List<ContentClueCardDto>? Clues { get; set; }
}
