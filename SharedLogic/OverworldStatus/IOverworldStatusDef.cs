namespace Lordemex.SharedLogic.OverworldStatus;

public interface IOverworldStatusDef
{
}
