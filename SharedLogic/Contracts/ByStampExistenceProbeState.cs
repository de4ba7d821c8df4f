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

    public void RecordTransient() => anyTransient = true;

    /// <summary>Keeps only the first present candidate's stamp.</summary>
    public void RecordPresent(long length, long lastWriteUtcTicks)
    {
        if (hasFallbackPresent) return;
        hasFallbackPresent = true;
        fallbackLen = length;
        fallbackTicks = lastWriteUtcTicks;
    }
}
