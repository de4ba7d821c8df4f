/*
 * Describes one battle action clip: an asset reference, End, Directions and AttackSpace integers,
 * and lists of frames, layers and sounds that default to empty. Each frame has At, Image, Wait and
 * Attributes integers. Each layer has its own asset reference, direction count and Z. Each sound
 * names an ImageFrame, a SoundKey and a float Volume.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleActorActionClipViewDto
{
    public OfficialAssetRefDto? AssetRef { get; set; }
    public int End { get; set; }
    public int Directions { get; set; }
    public int AttackSpace { get; set; }
    public List<BattleActorActionFrameDto> Frames { get; set; } = new();
    public List<BattleActorActionLayerDto> Layers { get; set; } = new();
    public List<BattleActorActionSoundDto> Sounds { get; set; } = new();
}

public class BattleActorActionFrameDto
{
    public int At { get; set; }
    public int Image { get; set; }
    public int Wait { get; set; }
    public int Attributes { get; set; }
}

public class BattleActorActionLayerDto
{
    public OfficialAssetRefDto? AssetRef { get; set; }
    public int Directions { get; set; }
    public int Z { get; set; }
}

public class BattleActorActionSoundDto
{
    public int ImageFrame { get; set; }
    public string SoundKey { get; set; } = "";
    public float Volume { get; set; }
}
