namespace Lordemex.SharedLogic.World;

public static class WorldMotionRules
{
}
