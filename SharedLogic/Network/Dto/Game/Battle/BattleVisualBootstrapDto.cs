namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>Battle-scoped visuals sent with a battle start or action.</summary>
public class BattleVisualBootstrapDto
{
    /// <summary>Actor clip per unit number.</summary>
    public Dictionary<int, BattleActorClipViewDto?>? ActorClips { get; set; }
    public Dictionary<string, ResolvedSoundClipDto?>? Sounds { get; set; }
    public Dictionary<string, BuffVisualViewDto?>? BuffVisuals { get; set; }
    public BattleCommonVisualDto? Common { get; set; }
    public string? JiuLiSanLianJson { get; set; }
    public BattleVisualSnapshotDto? InitialVisualSnapshot { get; set; }
}
