/*
 * Settings for a bubble-popping mini game, given as an immutable record with defaults.
 */
using Godot;

// 戳泡泡小游戏的配置项。
public sealed record OfficialBubbleGameOptions
{
    public int TargetClicks { get; init; } = 10;
    public int TotalFrames { get; init; } = 150;
    public bool CanSkip { get; init; } = true;
    public string Title { get; init; } = "戳泡泡小游戏";
    /// <summary>
    /// The hint text is fixed: 150 frames in 5 seconds means 30 per second, and changing
    /// TargetClicks or TotalFrames does not update this text.
    /// </summary>
    public string Hint { get; init; } = "在 5 秒（150 帧）内连续戳破 10 次泡泡即可通关！";
    public string BallWdfKey { get; init; } = "wdf/补充资源/电影UI/wzife/minigame/ball/00010.tcp";
}
