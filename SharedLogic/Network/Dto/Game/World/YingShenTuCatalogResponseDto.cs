/*
 * Carries the catalog entries with total and unlocked counts, a JingAnEligible flag, an optional
 * message and optional model bindings.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>影神图目录（全部或单卷）。</summary>
public class YingShenTuCatalogResponseDto
{
    public bool Success { get; set; }
    public List<YingShenTuEntryDto> Entries { get; set; } = new();
    public int TotalCount { get; set; }
    public int UnlockedCount { get; set; }
    public bool JingAnEligible { get; set; }
    public string? Message { get; set; }
    public List<ModelBindingDto>? ModelBindings { get; set; }
}
