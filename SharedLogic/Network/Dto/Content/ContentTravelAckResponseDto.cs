namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentTravelAckResponseDto
{
    public bool Ok { get; set; }
    public bool Duplicate { get; set; }
    public string? Error { get; set; }
}
