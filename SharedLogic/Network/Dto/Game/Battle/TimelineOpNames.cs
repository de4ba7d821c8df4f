/*
 * Classifies timeline op names into four fixed groups by exact, case-sensitive match; IsExtendedOp
 * is true when a name falls in any one of them. A null name belongs to no group.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>Groups of the extended timeline ops (beyond the base anim/move/fx/... set).</summary>
public static class TimelineOpNames
{
    /// <summary>
    /// The ordinal comparer makes matching case-sensitive, so "Unit_Tint" is not a presentation op.
    /// </summary>
    private static readonly HashSet<string> PresentationOps = new(StringComparer.Ordinal)
    {
        "battle_bubble", "buff_layer_badge", "unit_tint", "unit_pose", "unit_scale", "battle_link",
        "unit_attach", "role_badge", "tactics_mark", "intent_telegraph", "foot_indicator", "battle_env",
        "phase_step", "hp_bar_style", "camera_cue",
    };

    private static readonly HashSet<string> TrackOps = new(StringComparer.Ordinal)
    {
        "lingbao_stage", "jump_attack", "flash_move", "force_move", "action_fail",
    };

    private static readonly HashSet<string> AudioOps = new(StringComparer.Ordinal)
    {
        "battle_music", "battle_voice",
    };

    private static readonly HashSet<string> Wave9A = new(StringComparer.Ordinal)
    {
        "school_gauge", "qte_prompt", "war_anim_speedup", "huanmo", "com_warride", "war_avatar_effect",
    };

    public static bool IsPresentationOp(string? op) => op != null && PresentationOps.Contains(op);
    public static bool IsTrackOp(string? op) => op != null && TrackOps.Contains(op);
    public static bool IsAudioOp(string? op) => op != null && AudioOps.Contains(op);
    public static bool IsWave9AOp(string? op) => op != null && Wave9A.Contains(op);

    /// <summary>
    /// Checks the groups in turn. Example: "battle_voice" fails the presentation and track checks,
    /// then passes IsAudioOp.
    /// </summary>
    public static bool IsExtendedOp(string? op) =>
        IsPresentationOp(op) || IsTrackOp(op) || IsAudioOp(op) || IsWave9AOp(op);
}
