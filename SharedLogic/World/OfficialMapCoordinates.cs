namespace Lordemex.SharedLogic.World;

public static class OfficialMapCoordinates
{
}
