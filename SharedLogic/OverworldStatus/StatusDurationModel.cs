namespace Lordemex.SharedLogic.OverworldStatus;

public enum StatusDurationModel
{
}
