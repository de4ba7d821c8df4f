/*
 * Carries a summon shape's sound data: voice lines grouped under scenario keys, sound bindings per
 * action key, and cue definitions under string keys. Lines and action bindings each name a cue
 * through CueId. A cue holds volume layers, and each layer has a selection mode and a list of
 * samples, each identified by a bank hash, a sample index and a weight.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>Voice lines, action sound bindings and sound cues of one summon shape.</summary>
public class SummonVoiceViewDto
{
    public int ShapeId { get; set; }
    public Dictionary<string, List<SummonVoiceLineDto>> Scenarios { get; set; } = new();
    public Dictionary<string, SummonActionSfxDto> ActionSfx { get; set; } = new();
    public Dictionary<string, SummonVoiceCueDto> Cues { get; set; } = new();
}

public class SummonVoiceLineDto
{
    public string Scenario { get; set; } = "";
    public string Slot { get; set; } = "";
    public string Text { get; set; } = "";
    public string CueId { get; set; } = "";
    public string? Label { get; set; }
    public string? Action { get; set; }
    public string? Unlock { get; set; }
}

public class SummonActionSfxDto
{
    public string ActionKey { get; set; } = "";
    public string CueId { get; set; } = "";
    /// <summary>
    /// Delay counted in frames, not ticks or seconds.
    /// </summary>
    public int DelayFrame { get; set; }
    public float Volume { get; set; }
}

public class SummonVoiceCueDto
{
    /// <summary>
    /// Caps how many instances of the cue the field name allows at once.
    /// </summary>
    public int MaxInstances { get; set; }
    public List<SummonVoiceCueLayerDto> Layers { get; set; } = new();
}

public class SummonVoiceCueLayerDto
{
    public float Volume { get; set; }
    public string Selection { get; set; } = "";
    public List<SummonVoiceSampleDto> Samples { get; set; } = new();
}

public class SummonVoiceSampleDto
{
    public string BankSha256 { get; set; } = "";
    public int SampleIndex { get; set; }
    public int Weight { get; set; }
}
