/*
 * Prepares a travel for a run and activation, with an optional TransitionRef and a WorldPose.
 */
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentTravelPrepareDto
{
    public string RunId { get; set; } = "";
    public string ActivationId { get; set; } = "";
    public string? TransitionRef { get; set; }
    public WorldPoseDto WorldPose { get; set; }
}
