/*
 * Asks for one visual variant of an entity. Each nullable field left null leaves that aspect
 * unspecified. IsAdvanced and IsMutated are plain bools that default to false.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ModelVariantRequestDto
{
    public string? EntityToken { get; set; }
    public int? StarLevel { get; set; }
    public string? BodyKind { get; set; }
    public int? ShapeOverride { get; set; }
    public int? ColorScheme { get; set; }
    public bool IsAdvanced { get; set; }
    public bool IsMutated { get; set; }
    public bool? HasAccessory { get; set; }
    public int? AccessoryColor { get; set; }
    public int? MengyingThemeId { get; set; }
    public int? ChildJinyiShape { get; set; }
}
