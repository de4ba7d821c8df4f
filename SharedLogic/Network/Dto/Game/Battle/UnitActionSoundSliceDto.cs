namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>Sound hash per action name for one model key.</summary>
public class UnitActionSoundSliceDto
{
    public string? ModelKey { get; set; }
    public Dictionary<string, uint>? ActionHashes { get; set; }
}
