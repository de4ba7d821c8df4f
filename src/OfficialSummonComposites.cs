/*
 * Recognizes a fixed set of composite shape IDs and forwards loading unchanged to
 * OfficialSummonAppearances.Load, so caching and fallback behave identically.
 */
using Godot.Collections;

/// 已知的合成形象 ID。
public static class OfficialSummonComposites
{
    /// 是否为已知的合成形象。
    public static bool Contains(int shape) => KnownCompositeShapes.Contains(shape);

    public static List<WasReader> Load(OfficialSummonAppearances.BodyChoice body, int color, string action)
        => OfficialSummonAppearances.Load(body, color, action);

    private static readonly HashSet<int> KnownCompositeShapes = [12034, 12035];
}
