/*
 * Previews one unit's action bar: current and predicted ratios, the predicted change percent and
 * an optional immunity reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleActionBarPreviewEntryDto
{
    public int UnitNumber { get; set; }
    public float CurrentRatio { get; set; }
    public float PredictedRatio { get; set; }
    public float PredictedDeltaPct { get; set; }
    public string? ImmuneReason { get; set; }
}
