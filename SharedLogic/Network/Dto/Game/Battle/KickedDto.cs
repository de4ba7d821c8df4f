/*
 * Carries a single Reason string, which is empty unless set.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class KickedDto
{
    public string Reason { get; set; } = "";
}
