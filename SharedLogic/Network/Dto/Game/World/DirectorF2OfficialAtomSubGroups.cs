namespace Lordemex.SharedLogic.Network.Dto.Game;

public static class DirectorF2OfficialAtomSubGroups
{
}
