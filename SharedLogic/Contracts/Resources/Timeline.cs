namespace Lordemex.Contracts.Resources;

/// <summary>Resource locations of battle timeline data (aliased as <c>Timeline</c> by the player).</summary>
public static class Timeline
{
    public const string ResourceFolder = "timeline";
}
