namespace Lordemex.SharedLogic.ContentProcess;

/// <summary>对白快进的硬停规则：需要玩家看清或操作的表现会打断快进。</summary>
public static class DialogueSkipPolicy
{
    private static readonly HashSet<string> HardStopCapabilities = new(StringComparer.OrdinalIgnoreCase)
    {
        "battle", "panel", "choice", "movie_script",
    };

    // 屏幕效果中占用幕布/字幕的几种。
    private static readonly HashSet<string> HardStopScreenEffects = new(StringComparer.OrdinalIgnoreCase)
    {
        "fade_out", "intertitle",
    };

    public static bool ShouldHardStopSkip(string? capability, string? effect)
    {
        string cap = (capability ?? "").Trim();
        if (HardStopCapabilities.Contains(cap)) return true;
        return string.Equals(cap, "screen", StringComparison.OrdinalIgnoreCase)
            && HardStopScreenEffects.Contains((effect ?? "").Trim());
    }
}
