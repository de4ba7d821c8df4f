namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SkillCatalogRequestDto
{
    /// <summary>Hash of the cached catalog; the server may answer "unchanged" for it.</summary>
    public string? ClientHash { get; set; }
}
