namespace Lordemex.SharedLogic.Network;

public enum ErrorCode
{
}
