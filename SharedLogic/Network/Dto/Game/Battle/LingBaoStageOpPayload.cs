namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>"lingbao_stage" op: a lingbao cast stage (pre / main / post) with its outcome and LingYuan change.</summary>
public class LingBaoStageOpPayload
{
    public int Unit { get; set; }
    public string Stage { get; set; } = "";
    public string? Outcome { get; set; }
    public int DurationTicks { get; set; }
    public int LingYuanDelta { get; set; }
    public string? AssetId { get; set; }
}
