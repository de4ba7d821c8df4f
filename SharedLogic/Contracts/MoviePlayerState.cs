namespace Lordemex.Contracts;

public static class MoviePlayerState
{
    /// <summary>
    /// The folder of a script's source path with '/' separators and no trailing slash
    /// ("movies\\intro\\a.dsl" → "movies/intro"); "" when blank or without a folder.
    /// </summary>
    public static string NormalizeFilePath(string? source)
    {
        if (string.IsNullOrWhiteSpace(source)) return "";
        var path = source.Trim().Replace('\\', '/');
        var slash = path.LastIndexOf('/');
        if (slash < 0) return "";
        var dir = path[..slash].TrimEnd('/');
        return dir.Length == 0 || dir.EndsWith(':') ? path[..(slash + 1)] : dir;
    }
}
