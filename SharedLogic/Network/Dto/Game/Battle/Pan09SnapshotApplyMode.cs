namespace Lordemex.SharedLogic.Network.Dto.Game;

public enum Pan09SnapshotApplyMode
{
}
