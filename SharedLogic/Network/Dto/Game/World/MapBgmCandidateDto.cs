/*
 * One background music option, made of a resource pack, an entry uid and a sample index.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MapBgmCandidateDto
{
    public string PackName { get; set; } = "";
    public uint EntryUid { get; set; }
    public int SampleIndex { get; set; }
}
