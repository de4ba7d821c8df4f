/*
 * Returns preview entries with Success, an IsUncertain flag and a QuerySeq matching the request
 * field of that name.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleActionBarPreviewResponseDto
{
    public bool Success { get; set; }
    public long QuerySeq { get; set; }
    public bool IsUncertain { get; set; }
    public List<BattleActionBarPreviewEntryDto>? Entries { get; set; }
}
