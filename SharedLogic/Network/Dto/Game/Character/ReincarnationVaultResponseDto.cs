/*
 * Vault reply: success, optional vault state and reason, plus an optional bag state and toast
 * text.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ReincarnationVaultResponseDto
{
    public bool Success { get; set; }
    public ReincarnationVaultStateDto? State { get; set; }
    public string? Reason { get; set; }
    public ItemStorageStateDto? Bag { get; set; }
    public string? Toast { get; set; }
}
