namespace Lordemex.Contracts.Resources;

/// <summary>Battle timeline resources; the timeline player imports the name as the alias <c>Timeline</c>.</summary>
public static class Timeline
{
}
