/*
 * Dye request for one mount of a character; the dye travels as a JSON string, and a flag marks
 * ornament dyeing.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class DyeMountRequestDto
{
    public long CharacterId { get; set; }
    public long MountId { get; set; }
    public string DyeJson { get; set; } = "";
    public bool IsOrnamentDye { get; set; }
}
