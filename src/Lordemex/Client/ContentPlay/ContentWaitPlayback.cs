/*
 * Holds an async content wait step open for a computed number of seconds, counted frame by frame
 * on the host's scene tree, then returns "completed".
 */
using Godot;
using System.Globalization;
using System.Threading.Tasks;
using Lordemex.SharedLogic.Network.Dto.Content;

namespace Lordemex.Client.ContentPlay;

public static class ContentWaitPlayback
{
    /// <summary>
    /// 按 frames / frame_rate 算出秒数，每帧以 <paramref name="host"/> 的 delta 递减。
    /// 未指定 <paramref name="battleId"/> 且 UIManager.IsInBattleForUi 时，该帧不计时。
    /// </summary>
    public static async Task<string> Play(Node host, PresentItemDto item, string? battleId = null)
    {
        // Parsing uses the invariant culture and throws on non-numeric text.
        var frames = int.Parse(item.Params["frames"], System.Globalization.CultureInfo.InvariantCulture);
        var frameRate = int.Parse(item.Params["frame_rate"], System.Globalization.CultureInfo.InvariantCulture);
        // Casting before dividing keeps fractions: 45 frames at 30 yields 1.5 seconds, not 1.
        var totalSeconds = (double)frames / frameRate;

        GameLog.D($"[ContentPlayer·wait] 开始 activation={item.ActivationId} frames={frames} frame_rate={frameRate} seconds={totalSeconds:R}");

        var remaining = totalSeconds;
        // If frames is 0 or negative, the method returns without waiting a frame.
        while (remaining > 0)
        {
            await host.ToSignal(host.GetTree(), SceneTree.SignalName.ProcessFrame);
            // These frames are skipped, so time spent in battle UI pauses the countdown.
            if (battleId is null && UIManager.Instance?.IsInBattleForUi() == true)
                continue;

            // The last delta can push remaining below zero; the wait ends on that frame.
            remaining -= host.GetProcessDeltaTime();
        }

        GameLog.D($"[ContentPlayer·wait] 完成 activation={item.ActivationId}");
        return "completed";
    }
}
