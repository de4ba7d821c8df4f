/*
 * Describes a pet as a summon candidate: id, kind, level, HP, lifespan, appearance fields with an
 * optional model view, an AuthCode, and CanSummon beside RejectReasons.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SummonablePetDto
{
    /// <summary>
    /// Starts empty rather than null; the other reference fields are nullable.
    /// </summary>
    public List<string> RejectReasons { get; set; } = new();
    public string? Name { get; set; }
    public bool CanSummon { get; set; }
    public string? Model { get; set; }
    public bool IsMutated { get; set; }
    public string? AuthCode { get; set; }
    public int VariantColorIndex { get; set; }
    public int MengyingThemeId { get; set; }
    public int ChildJinyiShapeId { get; set; }
    public bool IsAdvanced { get; set; }
    public int Level { get; set; }
    public long PetId { get; set; }
    public int MaxHp { get; set; }
    public int Hp { get; set; }
    public int Lifespan { get; set; }
    public string? Kind { get; set; }
    public ModelEntityViewDto? ModelView { get; set; }
}
