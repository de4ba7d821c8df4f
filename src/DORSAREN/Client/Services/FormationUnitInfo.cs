namespace DORSAREN.Client.Services;

/// <summary>
/// 战斗单位的阵型信息。
/// </summary>
public sealed record FormationUnitInfo(int Side, int Position, string Name, string Formation);
