namespace Lordemex.SharedLogic.Network.Dto.Dialogue;

public static class TeleportQueueResolution
{
}
