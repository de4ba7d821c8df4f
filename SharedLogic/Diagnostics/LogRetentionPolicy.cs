namespace Lordemex.SharedLogic.Diagnostics;

public static class LogRetentionPolicy
{
    /// <summary>Paths of the files last written more than <paramref name="keepDays"/> days before <paramref name="now"/>.</summary>
    public static IEnumerable<string> ExpiredFiles(IEnumerable<(string Path, DateTime ModifiedUtc)> files, DateTime now, int keepDays)
    {
        DateTime cutoff = now.AddDays(-keepDays);
        foreach (var (path, modified) in files)
        {
            if (modified < cutoff)
                yield return path;
        }
    }
}
