/*
 * Pairs two string keys A and B that default to empty, with an optional Winner that may be null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ConflictPairDto
{
    public string A { get; set; } = "";
    public string B { get; set; } = "";
    public string? Winner { get; set; }
}
