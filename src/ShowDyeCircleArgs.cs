using System.Collections.Generic;
using System.Threading;

/// <summary>What a pending dye request captured, to tell later whether it still applies.</summary>
internal struct ShowDyeCircleArgs
{
    public CancellationToken token;
    public Dictionary<string, string> selected;
    public int capturedSwitchSeq;
    public long capturedWearerId;
}
