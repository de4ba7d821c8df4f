/*
 * Full panel snapshot with player resources, the active contract, wipe and dispatch policy texts,
 * and four optional lists.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>救援契约与外派办差状态。</summary>
public class RescueDispatchStatePushDto
{
    public bool AutoOpenPanel { get; set; }
    public int ActiveTab { get; set; }
    public int PlayerLevel { get; set; }
    /// <summary>
    /// Currency amounts come as formatted text, not as numbers.
    /// </summary>
    public string? PlayerSilverTextZh { get; set; }
    public string? PlayerXianyuTextZh { get; set; }
    public int PatrolTokenCount { get; set; }
    public int DispatchNoteCount { get; set; }
    public bool HasActiveContract { get; set; }
    public string? ActiveContractHeroNameZh { get; set; }
    /// <summary>
    /// Meaningful alongside HasActiveContract; for example, a value of 3 means three uses remain.
    /// </summary>
    public int ActiveContractRemainingUses { get; set; }
    public string? ActiveContractDetailZh { get; set; }
    public bool IsBeginnerExempt { get; set; }
    /// <summary>
    /// Read alongside PlayerLevel and IsBeginnerExempt; for example, at level 20 with a value of 30
    /// the player is below this level.
    /// </summary>
    public int WipePenaltyMinLevel { get; set; }
    public string? WipePolicyBannerZh { get; set; }
    public string? LastWipeOrRescueNoticeZh { get; set; }
    public string? DispatchPolicyBannerZh { get; set; }
    public List<RescueContractOfferDto>? ContractOffers { get; set; }
    public List<SubstitutePartnerOptionDto>? SubstitutePartners { get; set; }
    public List<DispatchHistoryRowDto>? RecentDispatches { get; set; }
    public List<SweepGameplayTargetDto>? SweepTargets { get; set; }
}
