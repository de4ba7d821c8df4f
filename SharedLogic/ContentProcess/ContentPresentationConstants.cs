/*
 * Layout constants and pure functions for content presentation. The window width is clamped to the
 * screen minus its side margins, and the movie window sits above the lower bar. MessageWindowRect
 * positions a centered text window, and ToneOverlayAlpha maps a countdown frame to an overlay
 * alpha.
 */
namespace Lordemex.SharedLogic.ContentProcess;

/// <summary>内容演出（对白窗、电影黑边、色调）的版式常量与换算。</summary>
public static class ContentPresentationConstants
{
    public const float MessageWindowMaxWidth = 688f;
    public const int MessageWindowSideMargin = 8;
    public const int MessageWindowPadding = 12;
    public const int MovieLowerBarHeight = 120;
    public const int ToneOverlayMaxAlpha = 128;

    /// <summary>演出时长（毫秒）换算为秒的刻度：ms / NormalMsPerHungarianTick = 秒。</summary>
    public const float NormalMsPerHungarianTick = 1000f;

    /// <summary>对白窗宽：不超过 688，并在屏幕两侧各留 8px。</summary>
    public static float MessageWindowWidth(int gameWidth)
        => Math.Max(0f, Math.Min(MessageWindowMaxWidth, gameWidth - MessageWindowSideMargin * 2));

    /// <summary>电影模式文字区的顶边：底部黑条的上沿。</summary>
    public static int MovieWindowY(int gameHeight) => Math.Max(0, gameHeight - MovieLowerBarHeight);

    /// <summary>
    /// 透明对白窗矩形 (x, y, w, h)：水平居中；position 为 top / middle / bottom（默认 bottom），
    /// 高度 = 文本高 + 上下内边距 + extraHeight。
    /// </summary>
    public static (int, int, int, int) MessageWindowRect(int gameWidth, int gameHeight, string? position, int extraHeight, int textHeight)
    {
        // At a game width of 1280 the window is 688 wide; at 600 it is 600 - 16 = 584.
        int w = (int)MessageWindowWidth(gameWidth);
        int h = Math.Max(0, textHeight) + MessageWindowPadding * 2 + Math.Max(0, extraHeight);
        int x = Math.Max(0, (gameWidth - w) / 2);
        // The bottom gap is 6% of the screen height but at least 28: a height of 600 gives 36, and
        // a height of 400 gives 28.
        int bottomGap = (int)Math.Max(28f, gameHeight * 0.06f);
        int y = (position ?? "bottom").Trim().ToLowerInvariant() switch
        {
            "top" => 72,
            "middle" => (gameHeight - h) / 2,
            _ => gameHeight - h - bottomGap,
        };
        // 与常规对白窗一致：上沿不高于 35px（给名签留位），下沿离屏底至少 8px。
        y = Math.Clamp(y, 35, Math.Max(35, gameHeight - h - 8));
        return (x, y, w, h);
    }

    /// <summary>
    /// 色调叠加第 remaining 帧（倒数，total..1；0 表示立即到终态）的 alpha（0..255）：
    /// 着色时由 0 升到上限，还原（targetZero）时由上限降到 0。
    /// </summary>
    public static float ToneOverlayAlpha(int remaining, int total, bool targetZero)
    {
        // With total 10, remaining 10 gives 0.1 and remaining 1 gives 1.0, so when tinting, alpha
        // goes from 12.8 to 128. A total of 0 or less jumps straight to the end state.
        float progressed = total <= 0 ? 1f : 1f - (remaining - 1) / (float)total;
        progressed = Math.Clamp(progressed, 0f, 1f);
        return ToneOverlayMaxAlpha * (targetZero ? 1f - progressed : progressed);
    }
}
