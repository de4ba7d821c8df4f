/*
 * Mutable snapshot of one role's atlas unlock, recruitment and party placement; it holds data
 * only, with no validation or behaviour of its own.
 */
namespace Lordemex.SharedLogic.ProgressionProcess;

/// <summary>角色图鉴中一名角色的招募/出战状态快照。</summary>
public class RoleAtlasSlotState
{
    public string RoleId { get; set; } = "";
    public int RoleNumber { get; set; }
    public string NameZh { get; set; } = "";
    public int CharacterLevel { get; set; }
    public bool IsUnlockedInAtlas { get; set; }
    public bool IsRecruitedInCurrentLife { get; set; }
    public bool IsActiveInParty { get; set; }
    public int PartyOrderIndex { get; set; }
    public int RecruitSlotIndex { get; set; }
}
