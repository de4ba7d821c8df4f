/*
 * Hunt progress shown to the player, covering the stage, clues, timer, battle count, pity
 * threshold and boss location.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>剪影追凶状态。</summary>
public class SilhouetteHuntStatePushDto
{
    public bool Active { get; set; }
    public bool AutoOpenScroll { get; set; }
    public string? HuntId { get; set; }
    /// <summary>
    /// Defaults to "none", so a new state has a stage that is not null.
    /// </summary>
    public string Stage { get; set; } = "none";
    public string? SealTitleZh { get; set; }
    public string? TerrainClueZh { get; set; }
    public string? StatusNoticeZh { get; set; }
    public string? TargetModelKey { get; set; }
    public int RemainingSeconds { get; set; }
    /// <summary>
    /// Read against PityThreshold; for example, values of 4 and 6 show the battles so far and their
    /// threshold.
    /// </summary>
    public int DarkMineBattleCount { get; set; }
    public int PityThreshold { get; set; }
    public string? BossMapNameZh { get; set; }
    /// <summary>
    /// BossMapNameZh, BossX and BossY together place the boss.
    /// </summary>
    public int BossX { get; set; }
    public int BossY { get; set; }
    public ModelEntityViewDto? ModelView { get; set; }
    public List<ModelBindingDto>? ModelBindings { get; set; }
}
