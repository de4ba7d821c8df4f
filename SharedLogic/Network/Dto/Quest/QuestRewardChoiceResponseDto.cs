/*
 * Result of a reward choice: success and already-completed flags, an error, optional wallet and
 * inventory, a pet-refresh flag, the quest snapshot, and a flag with options for when a further
 * choice is required.
 */
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.SharedLogic.Network.Dto.Quest;

public class QuestRewardChoiceResponseDto
{
    public bool Success { get; set; }
    public bool AlreadyCompleted { get; set; }
    public string? ErrorMessage { get; set; }
    public WalletDto? Wallet { get; set; }
    public InventoryDto? Inventory { get; set; }
    public bool RefreshPets { get; set; }
    public QuestSyncDto? Sync { get; set; }
    public bool RequiresRewardChoice { get; set; }
    public List<QuestRewardChoiceOptionDto>? RewardChoices { get; set; }
}
