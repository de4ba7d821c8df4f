/*
 * One visual effect entry: an entry uid within a named pack, an optional name, color and class, a
 * float-text flag and an X/Y offset.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class EffectVisualSliceItemDto
{
    public string? Name { get; set; }
    public string PackName { get; set; } = "";
    public uint EntryUid { get; set; }
    public bool FloatText { get; set; }
    public string? Color { get; set; }
    public int OffsetX { get; set; }
    public int OffsetY { get; set; }
    public string? Class { get; set; }
}
