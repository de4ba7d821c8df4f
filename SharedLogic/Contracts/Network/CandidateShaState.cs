namespace Lordemex.Contracts.Network;

public class CandidateShaState
{
}
