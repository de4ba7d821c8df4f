/*
 * Asks to grant equipment of one template and level through a channel string, with a count, a
 * target account, and max and current durability.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GrantEquipmentRequestDto
{
    public int TemplateId { get; set; }
    public int Level { get; set; }
    public string Channel { get; set; } = "";
    public int Count { get; set; }
    public long TargetAccountId { get; set; }
    public int DurabilityMax { get; set; }
    public int DurabilityCurrent { get; set; }
}
