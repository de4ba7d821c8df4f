/*
 * One status entry: a uint EntryUid, a pack name and optional name, shield, stack and turn counts,
 * plus optional Py and Accel and a Cp flag.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class StatusVisualSliceItemDto
{
    public uint EntryUid { get; set; }
    public string PackName { get; set; } = "";
    public string? Name { get; set; }
    public int[]? Py { get; set; }
    public float? Accel { get; set; }
    public bool Cp { get; set; }
    public int Shield { get; set; }
    public int Stacks { get; set; }
    public int Turns { get; set; }
}
