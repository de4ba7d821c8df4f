/*
 * One layer sample: a weight, a bank hash and a sample index.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ResolvedSoundSampleDto
{
    public int Weight { get; set; }
    public string? BankSha256 { get; set; }
    public int SampleIndex { get; set; }
}
