/*
 * Query reply with the hunt state, a pending ledger to open, and model bindings.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SilhouetteHuntQueryResponseDto
{
    public bool Success { get; set; }
    public SilhouetteHuntStatePushDto? State { get; set; }
    public YinYangLedgerOpenPushDto? PendingLedger { get; set; }
    public List<ModelBindingDto>? ModelBindings { get; set; }
}
