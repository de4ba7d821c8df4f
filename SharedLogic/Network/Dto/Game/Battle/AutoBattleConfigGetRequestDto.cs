namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>Request for the account's auto-battle config; it carries no fields.</summary>
public class AutoBattleConfigGetRequestDto
{
}
