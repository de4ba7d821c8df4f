namespace Lordemex.SharedLogic.Network.Dto.Game;

public enum Pan11SchoolGaugeMode
{
}
