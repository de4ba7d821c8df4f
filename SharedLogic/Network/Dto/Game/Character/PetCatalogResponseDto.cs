/*
 * Pet catalog reply. It holds models, pets and codex as JSON strings, actor views keyed by string,
 * model bindings, skill icons and token maps. Hash, Count and an Unchanged flag sit beside the
 * request's ClientHash.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetCatalogResponseDto
{
    public string? SummonModelsJson { get; set; }
    public string? PetsJson { get; set; }
    public string? PetCodexJson { get; set; }
    public bool Success { get; set; }
    public string? Hash { get; set; }
    public IReadOnlyDictionary<string, ModelEntityViewDto>? ActorViews { get; set; }
    public List<ModelBindingDto>? ModelBindings { get; set; }
    public IReadOnlyDictionary<string, OfficialAssetRefDto>? SkillIcons { get; set; }
    public IReadOnlyDictionary<string, string>? CodexEntryTokens { get; set; }
    public IReadOnlyDictionary<string, string>? SkillIconTokens { get; set; }
    public bool Unchanged { get; set; }
    public int Count { get; set; }
    public string? Reason { get; set; }
}
