namespace Lordemex.SharedLogic.Network.Serialization;

public static class NetworkSerializer
{
}
