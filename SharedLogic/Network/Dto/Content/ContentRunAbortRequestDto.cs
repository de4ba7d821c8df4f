/*
 * Names a run to abort by RunId and carries an AbortAllActive flag.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentRunAbortRequestDto
{
    public string? RunId { get; set; }
    public bool AbortAllActive { get; set; }
}
