/*
 * Id and Name default to empty and ItemId is nullable; item and pet fields share this one shape,
 * so fields that do not apply to a type stay unset.
 */
namespace Lordemex.SharedLogic.Network.Dto.Quest;

/// <summary>任务奖励候选项；Type 为 item / pet 等。</summary>
public class QuestRewardChoiceOptionDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Type { get; set; }
    public int? ItemId { get; set; }
    public int Count { get; set; }
    public string? Icon { get; set; }
    public string? Desc { get; set; }
    public string? PetModel { get; set; }
    public bool IsMutated { get; set; }
}
