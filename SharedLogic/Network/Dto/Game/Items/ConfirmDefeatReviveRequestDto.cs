/*
 * Names a battle and the chosen revive option; both default to empty strings rather than null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ConfirmDefeatReviveRequestDto
{
    public string BattleId { get; set; } = "";
    public string OptionId { get; set; } = "";
}
