/*
 * Constants compile into each caller, so changing a value means rebuilding every side that uses
 * it.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>稀有缺陷复现开关的键（导演台单次覆写用，服务端同名识别）。</summary>
public static class RareBugRepository
{
    public const string SwitchA3w11b6LambBeam = "a3w11b6_lamb_beam";
    public const string SwitchA3w11b9Fear = "a3w11b9_fear";
}
