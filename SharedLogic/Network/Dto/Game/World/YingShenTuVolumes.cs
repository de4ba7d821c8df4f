/*
 * Resolves volume input to a canonical key, and a key to its title, from one fixed table of six
 * entries. TitleZh normalizes first, so a key in any case or an exact title finds its title.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>影神图分卷：卷键与卷名。</summary>
public static class YingShenTuVolumes
{
    /// <summary>
    /// Order matters, because Normalize returns the first key for blank input: TitleZh("  ") gives
    /// "红尘卷".
    /// </summary>
    private static readonly (string Key, string Title)[] Volumes =
    {
        ("mortal", "红尘卷"),
        ("companion", "同行卷"),
        ("sect", "宗门卷"),
        ("world", "世事卷"),
        ("demon", "百妖卷"),
        ("anecdote", "趣闻卷"),
    };

    /// <summary>卷键或卷名 → 规范卷键（小写）；空白归入首卷，未知卷键原样小写返回。</summary>
    public static string Normalize(string? volume)
    {
        string v = (volume ?? "").Trim();
        if (v.Length == 0) return Volumes[0].Key;
        foreach (var (key, title) in Volumes)
            if (string.Equals(key, v, StringComparison.OrdinalIgnoreCase) || string.Equals(title, v, StringComparison.Ordinal))
                return key;
        return v.ToLowerInvariant();
    }

    /// <summary>卷名；未知卷键返回"影神图"。</summary>
    public static string TitleZh(string? volume)
    {
        string key = Normalize(volume);
        foreach (var (k, title) in Volumes)
            if (k == key) return title;
        return "影神图";
    }
}
