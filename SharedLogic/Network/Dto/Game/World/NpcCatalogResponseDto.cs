/*
 * NPC catalog reply with raw JSON for NPCs and coordinates, actor views keyed by string, and model
 * and content bindings.
 */
using Lordemex.SharedLogic.Network.Dto.Content;

namespace Lordemex.SharedLogic.Network.Dto.Game;

public class NpcCatalogResponseDto
{
    public bool Success { get; set; }
    public string? Hash { get; set; }
    public string? NpcsJson { get; set; }
    public string? CoordJson { get; set; }
    public Dictionary<string, ModelEntityViewDto>? ActorViews { get; set; }
    public List<ModelBindingDto>? ModelBindings { get; set; }
    public List<ContentNpcBindingTargetDto>? ContentBindings { get; set; }
    /// <summary>
    /// Unchanged and Hash pair with the request's ClientHash, and Count gives the number of
    /// entries.
    /// </summary>
    public bool Unchanged { get; set; }
    public int Count { get; set; }
    public string? Reason { get; set; }
}
