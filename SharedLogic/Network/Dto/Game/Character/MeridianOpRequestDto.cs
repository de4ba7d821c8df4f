/*
 * Meridian operation request: Op names the action on CharacterId and the other fields are its
 * arguments, sent with RequestId and ExpectedDanIndex.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MeridianOpRequestDto
{
    public long CharacterId { get; set; }
    public string Op { get; set; } = "";
    public string? StreamName { get; set; }
    public List<string>? Nodes { get; set; } = new();
    public int SchemeSlot { get; set; }
    public string? SchemeName { get; set; }
    public string RequestId { get; set; } = "";
    public int? ExpectedDanIndex { get; set; }
}
