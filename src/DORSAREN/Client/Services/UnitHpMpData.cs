namespace DORSAREN.Client.Services;

/// <summary>
/// 战斗单位的气血 / 魔法 / 怒气数据。
/// </summary>
public sealed record UnitHpMpData(int CurrentHp, int MaxHp, int CurrentMp, int MaxMp, int CurrentRage, int TrueMaxHp = 0);
