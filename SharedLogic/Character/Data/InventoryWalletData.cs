namespace Lordemex.SharedLogic.Character.Data;

public class InventoryWalletData
{
}
