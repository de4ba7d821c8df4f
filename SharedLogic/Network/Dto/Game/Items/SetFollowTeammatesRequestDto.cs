/*
 * Request carrying one flag: whether to follow teammates.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SetFollowTeammatesRequestDto
{
    public bool Follow { get; set; }
}
