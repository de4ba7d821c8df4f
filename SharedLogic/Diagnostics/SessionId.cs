namespace Lordemex.SharedLogic.Diagnostics;

public static class SessionId
{
}
