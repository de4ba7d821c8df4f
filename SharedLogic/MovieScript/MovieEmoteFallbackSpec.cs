namespace Lordemex.SharedLogic.MovieScript;

/// <summary>表情的首选动作名（先于通用动作名尝试）。</summary>
public sealed record MovieEmoteFallbackSpec(string PreferredAction);
