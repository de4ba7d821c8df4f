namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MarketListPetResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
}
