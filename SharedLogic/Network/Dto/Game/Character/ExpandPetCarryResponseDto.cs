/*
 * Carry expansion result with storage state, wallet, character, CarryLimit and its maximum. Reason
 * starts as an empty string instead of being nullable.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ExpandPetCarryResponseDto
{
    public bool Success { get; set; }
    public PetStorageStateDto? State { get; set; }
    public WalletDto? Wallet { get; set; }
    public CharacterDto? Character { get; set; }
    public string Reason { get; set; } = "";
    public int CarryLimit { get; set; }
    public int MaxCarryLimit { get; set; }
}
