namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>Groups of the extended timeline ops (beyond the base anim/move/fx/... set).</summary>
public static class TimelineOpNames
{
    private static readonly HashSet<string> Pan01Extended = new(StringComparer.Ordinal)
    {
        "battle_bubble", "buff_layer_badge", "unit_tint", "unit_pose", "unit_scale", "battle_link",
        "unit_attach", "role_badge", "tactics_mark", "intent_telegraph", "foot_indicator", "battle_env",
        "phase_step", "hp_bar_style", "camera_cue",
    };

    private static readonly HashSet<string> Pan04 = new(StringComparer.Ordinal)
    {
        "lingbao_stage", "jump_attack", "flash_move", "force_move", "action_fail",
    };

    private static readonly HashSet<string> Pan08 = new(StringComparer.Ordinal)
    {
        "battle_music", "battle_voice",
    };

    private static readonly HashSet<string> Wave9A = new(StringComparer.Ordinal)
    {
        "school_gauge", "qte_prompt", "war_anim_speedup", "huanmo", "com_warride", "war_avatar_effect",
    };

    public static bool IsPan01ExtendedOp(string? op) => op != null && Pan01Extended.Contains(op);
    public static bool IsPan04Op(string? op) => op != null && Pan04.Contains(op);
    public static bool IsPan08Op(string? op) => op != null && Pan08.Contains(op);
    public static bool IsWave9AOp(string? op) => op != null && Wave9A.Contains(op);

    public static bool IsExtendedOp(string? op) =>
        IsPan01ExtendedOp(op) || IsPan04Op(op) || IsPan08Op(op) || IsWave9AOp(op);
}
