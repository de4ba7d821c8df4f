namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>Request for the battle unit catalog; it carries no fields.</summary>
public class BattleUnitCatalogRequestDto
{
}
