namespace Lordemex.SharedLogic.MovieScript;

/// <summary>剧本用到的法术动画资源（按内容哈希取包）。</summary>
public sealed record MovieMagicAssetEntry(string MagicId, string Sha256, string? SoundEvent, int Fps, int OffsetX, int OffsetY);
