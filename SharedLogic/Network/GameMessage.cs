namespace Lordemex.SharedLogic.Network;

public class GameMessage
{
}
