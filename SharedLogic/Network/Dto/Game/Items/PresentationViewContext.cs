namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>The battle view as the client lays it out, sent with battle requests.</summary>
public class PresentationViewContext
{
    public int Width { get; set; }
    public int Height { get; set; }
    public double FormationScale { get; set; }
    /// <summary>Home position of each unit, by unit number.</summary>
    public Dictionary<int, PresentationPoint> Homes { get; set; } = new();
    public Dictionary<int, string> ActorDefinitions { get; set; } = new();
    public Dictionary<int, string> ActorDefinitionErrors { get; set; } = new();
}
