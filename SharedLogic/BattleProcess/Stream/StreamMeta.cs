namespace Lordemex.SharedLogic.BattleProcess.Stream;

public class StreamMeta
{
    public string? Note { get; set; }
    /// <summary>Version of the result-context declarations below; null when the stream carries none.</summary>
    public int? ResultContextVersion { get; set; }
    public string? ResultStreamId { get; set; }
    public List<BattleActionDeclaration>? ResultActions { get; set; }
    public List<BattleEffectBatchDeclaration>? ResultBatches { get; set; }
}
