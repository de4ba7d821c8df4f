/*
 * Give result: success and message, optional bubble text, matched route and follow-up NPC key, the
 * target's type, id and name as nullable strings, and optional inventory and wallet snapshots.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GiveItemResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? BubbleText { get; set; }
    public string? MatchedRoute { get; set; }
    public string? FollowupNpcKey { get; set; }
    public string? TargetType { get; set; }
    public string? TargetId { get; set; }
    public string? TargetName { get; set; }
    public InventoryDto? Inventory { get; set; }
    public WalletDto? Wallet { get; set; }
}
