namespace Lordemex.SharedLogic.OverworldStatus;

public static class OverworldStatusRegistry
{
}
