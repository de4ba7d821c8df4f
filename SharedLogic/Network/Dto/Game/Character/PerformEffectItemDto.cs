/*
 * One cast or attack effect entry: its sid, base sid and child variant sids, and its texts. It
 * also has two icon hashes and three layer lists (general, allied-side and enemy-side), all
 * starting empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PerformEffectItemDto
{
    public int Sid { get; set; }
    /// <summary>变体所属的底款 sid。</summary>
    public int BaseSid { get; set; }
    public List<int> ChildrenSids { get; set; } = new();
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? DuoGroup { get; set; }
    public bool IsNew { get; set; }
    public string? Icon50Sha256 { get; set; }
    public string? Icon120Sha256 { get; set; }
    public List<PerformEffectLayerDto> Layers { get; set; } = new();
    public List<PerformEffectLayerDto> AlliedLayers { get; set; } = new();
    public List<PerformEffectLayerDto> EnemyLayers { get; set; } = new();
}
