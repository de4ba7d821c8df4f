namespace Lordemex.SharedLogic.Diagnostics;

/// <summary>One id per process start, written into log headers and crash meta.</summary>
public static class SessionId
{
    public static string New() => Guid.NewGuid().ToString("N");
}
