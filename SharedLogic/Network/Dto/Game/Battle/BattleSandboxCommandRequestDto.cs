/*
 * Names a session and an Action string and picks units by number or instance id. It carries
 * optional stat values, a resource name and value, a skill or status with a turn count, and an
 * optional presentation view.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>A GM sandbox command; stat fields left null are not changed.</summary>
public class BattleSandboxCommandRequestDto
{
    public string SessionId { get; set; } = "";
    public string Action { get; set; } = "";
    public int UnitNumber { get; set; }
    public string? UnitInstanceId { get; set; }
    public int TargetUnitNumber { get; set; }
    public string? QuickMode { get; set; }
    public int? Hp { get; set; }
    public int? MaxHp { get; set; }
    public int? TrueMaxHp { get; set; }
    public int? Mp { get; set; }
    public int? MaxMp { get; set; }
    public int? Rage { get; set; }
    public string? ResourceName { get; set; }
    /// <summary>
    /// Not nullable and 0 by default, so unlike the stat fields it cannot mark a value as
    /// unchanged.
    /// </summary>
    public int ResourceValue { get; set; }
    public string? SkillId { get; set; }
    public string? StatusName { get; set; }
    public int DurationTurns { get; set; }
    public PresentationViewContext? PresentationView { get; set; }
}
