namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>"flash_move" op: vanish, strike at (ToX, ToY), vanish back.</summary>
public class FlashMoveOpPayload
{
    public int Unit { get; set; }
    public double ToX { get; set; }
    public double ToY { get; set; }
    public int HideTicks { get; set; }
    public int StrikeTicks { get; set; }
    public int BackHideTicks { get; set; }
    public string? AfterimageAssetId { get; set; }
}
