namespace Lordemex.SharedLogic.Network;

public class WebSocketConnectDispatchResult
{
}
