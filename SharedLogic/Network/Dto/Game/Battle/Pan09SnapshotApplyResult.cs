namespace Lordemex.SharedLogic.Network.Dto.Game;

public class Pan09SnapshotApplyResult
{
}
