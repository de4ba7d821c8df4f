namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SkillSkinSkillDto
{
    public string RuleSkillId { get; set; } = "";
    public string Name { get; set; } = "";
    public SkillSkinPreviewDto? Preview { get; set; }
}

/// <summary>The skinned skill effect: layers on a 60 Hz tick clock.</summary>
public class SkillSkinPreviewDto
{
    public int DurationTicks { get; set; }
    public string? SoundKey { get; set; }
    public List<SkillSkinPreviewLayerDto> Layers { get; set; } = new();
}

public class SkillSkinPreviewLayerDto
{
    public string? Sha256 { get; set; }
    public int Z { get; set; }
    public int StartTick { get; set; }
    public int EndTick { get; set; }
    /// <summary>Image index shown for each frame of the layer.</summary>
    public List<int> FrameIndices { get; set; } = new();
    public List<int> TrackX { get; set; } = new();
    public List<int> TrackY { get; set; } = new();
}
