namespace Lordemex.Contracts.Network;

/// <summary>Candidate SHA-256 hashes collected for one file, trimmed, lower-case and unique.</summary>
public struct CandidateShaState
{
    public List<string> candidateShas;

    public CandidateShaState() => candidateShas = new List<string>();
}
