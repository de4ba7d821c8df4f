/*
 * Holds one gauge's current state. SchoolQteSpeedupState stores it under a key made of Unit, Mode,
 * and the trimmed SchoolKey and ResourceId.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>单位门派资源/通用计量条的当前值（由 SchoolQteSpeedupState 维护）。</summary>
public sealed class SchoolGaugeEntry
{
    public int Unit { get; set; }
    public SchoolGaugeMode Mode { get; set; }
    public string? SchoolKey { get; set; }
    public string? ResourceId { get; set; }
    public string? Label { get; set; }
    public int Value { get; set; }
    public int MaxValue { get; set; }
    /// <summary>行动次数型计量的总次数；为空或 ≤0 时取 MaxValue。</summary>
    public int? SubValue { get; set; }
    /// <summary>
    /// False when the update cleared or hid the gauge, or when its Value was negative.
    /// </summary>
    public bool Visible { get; set; }
}
