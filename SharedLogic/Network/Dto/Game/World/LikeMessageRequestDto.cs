/*
 * Like request for the message board entry with the id MessageId.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class LikeMessageRequestDto
{
    public long MessageId { get; set; }
}
