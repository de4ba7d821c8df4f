namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>A body a summon can take at a star level; BodyKind "jinjie" is the advanced body.</summary>
public class SummonStarStageOptionDto
{
    public int StarLevel { get; set; }
    public string? BodyKind { get; set; }
    public int Shape { get; set; }
    public string[]? Actions { get; set; }
    public int?[]? ColorRecipes { get; set; }
}
