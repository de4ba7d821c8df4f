/*
 * Pet listing result; adds nothing to MarketOpResultDto.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MarketListPetResponseDto : MarketOpResultDto
{
}
