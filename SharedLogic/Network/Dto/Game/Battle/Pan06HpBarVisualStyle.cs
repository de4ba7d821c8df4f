namespace Lordemex.SharedLogic.Network.Dto.Game;

public enum Pan06HpBarVisualStyle
{
}
