/// <summary>战斗 QTE 判定结果。</summary>
public enum WarQteJudgment
{
    None,
    Perfect,
    Good,
    Miss,
    Timeout,
    Cancelled,
}
