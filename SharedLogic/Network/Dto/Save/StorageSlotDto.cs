namespace Lordemex.SharedLogic.Network.Dto.Save;

public class StorageSlotDto
{
}
