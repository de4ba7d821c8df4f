/*
 * Carries the whole result of one battle in a single object. It holds the outcome flags and the
 * experience and silver totals. It also holds the penalty or exemption text, and one list each for
 * loot, captured pets, member, pet and durability changes. The revive fields hold the prompt text,
 * the choices and the chosen destination for a party that must pick where to revive.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>Post-battle settlement. SettlementStatus 2 = waiting for a revive choice, 3 = acknowledged.</summary>
public class BattleSettlementSummaryDto
{
    public string? BattleId { get; set; }
    public int BattleType { get; set; }
    public int SettlementStatus { get; set; }
    public bool Acked { get; set; }
    public bool IsVictory { get; set; }
    public bool IsWipe { get; set; }
    public string? Outcome { get; set; }
    public string? EndReason { get; set; }
    public long TotalExp { get; set; }
    public long TotalSilver { get; set; }
    /// <summary>
    /// Kept apart from TotalSilver, so one settlement can report both silver gained and silver
    /// lost.
    /// </summary>
    public long SilverLostTotal { get; set; }
    public bool IsExemptPenalty { get; set; }
    public string? ExemptReason { get; set; }
    public List<string>? PenaltyMessages { get; set; }
    public List<BattleSettlementLootItemDto>? LootItems { get; set; }
    public List<BattleSettlementCapturedPetDto>? CapturedPets { get; set; }
    public List<BattleSettlementMemberChangeDto>? MemberChanges { get; set; }
    public List<BattleSettlementPetChangeDto>? PetChanges { get; set; }
    public List<BattleSettlementDurabilityDto>? DurabilityChanges { get; set; }
    public bool NeedsRevivePrompt { get; set; }
    public bool ReviveConfirmed { get; set; }
    public string? RevivePromptTitle { get; set; }
    public string? RevivePromptMessage { get; set; }
    public List<BattleSettlementReviveOptionDto>? ReviveOptions { get; set; }
    /// <summary>
    /// This destination sits outside the ReviveOptions list and is a single scene with coordinates,
    /// apart from each option's own target.
    /// </summary>
    public int ReviveTargetSceneId { get; set; }
    public int ReviveTargetX { get; set; }
    public int ReviveTargetY { get; set; }
}
