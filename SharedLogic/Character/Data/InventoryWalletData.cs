/*
 * Immutable wallet and stamina/vitality figures for the inventory view, with a shared all-zero
 * Empty instance.
 */
namespace Lordemex.SharedLogic.Character.Data;

public sealed record InventoryWalletData(long Silver, long Xianyu, int Stamina, int MaxStamina, int Vitality, int MaxVitality)
{
    public static InventoryWalletData Empty { get; } = new(0L, 0L, 0, 0, 0, 0);
}
