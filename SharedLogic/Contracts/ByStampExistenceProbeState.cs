namespace Lordemex.Contracts;

/// <summary>
/// Accumulates a by-stamp probe over several candidate paths: whether any probe failed transiently
/// and the stamp of the first candidate that exists (the fallback when none matched exactly).
/// </summary>
public struct ByStampExistenceProbeState
{
    public bool anyTransient;
    public bool hasFallbackPresent;
    public long fallbackLen;
    public long fallbackTicks;

}
