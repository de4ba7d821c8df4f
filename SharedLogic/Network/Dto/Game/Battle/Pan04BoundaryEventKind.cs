namespace Lordemex.SharedLogic.Network.Dto.Game;

public enum Pan04BoundaryEventKind
{
}
