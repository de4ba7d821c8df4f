namespace Lordemex.SharedLogic.Network;

public static class ReconnectErrorClassifier
{
}
