namespace Lordemex.SharedLogic.Network.Dto.Game;

public class Pan07EnvResetResult
{
}
