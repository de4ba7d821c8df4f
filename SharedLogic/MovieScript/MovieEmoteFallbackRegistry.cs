/*
 * Looks up the action name tried first for a story emote. The table is built once and only read;
 * any emote without an entry, including undefined enum values, gets the shared stand spec, so Get
 * never returns null.
 */
namespace Lordemex.SharedLogic.MovieScript;

/// <summary>表情 → 首选动作名；未登记的表情取站立。</summary>
public static class MovieEmoteFallbackRegistry
{
    private static readonly MovieEmoteFallbackSpec StandSpec = new("stand");

    /// <summary>
    /// Lower-case aliases such as walk share values with Walk, so one key covers both; several
    /// emotes reuse one action name.
    /// </summary>
    private static readonly Dictionary<MovieEmoteType, MovieEmoteFallbackSpec> Specs = new()
    {
        [MovieEmoteType.Stand] = StandSpec,
        [MovieEmoteType.Walk] = new("walk"),
        [MovieEmoteType.Hit] = new("hit"),
        [MovieEmoteType.Die] = new("die"),
        [MovieEmoteType.Attack] = new("attack"),
        [MovieEmoteType.Magic] = new("magic"),
        [MovieEmoteType.Appear] = new("appear_a"),
        [MovieEmoteType.Greet] = new("招呼"),
        [MovieEmoteType.Happy] = new("休息"),
        [MovieEmoteType.Surprised] = new("挨打"),
        [MovieEmoteType.Laugh] = new("招呼"),
        [MovieEmoteType.Shake] = new("挨打"),
        [MovieEmoteType.bow] = new("行礼"),
        [MovieEmoteType.dance] = new("舞蹈"),
        [MovieEmoteType.kiss] = new("亲近"),
        [MovieEmoteType.cry] = new("悲伤"),
        [MovieEmoteType.angry] = new("发怒"),
        [MovieEmoteType.curse] = new("发怒"),
        [MovieEmoteType.spell] = new("施法"),
        [MovieEmoteType.shockwave] = new("施法"),
    };

    /// <summary>
    /// Example: (MovieEmoteType)99 has no entry and returns StandSpec.
    /// </summary>
    public static MovieEmoteFallbackSpec Get(MovieEmoteType emote) => Specs.TryGetValue(emote, out var spec) ? spec : StandSpec;
}
