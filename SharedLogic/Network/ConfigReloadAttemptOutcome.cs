namespace Lordemex.SharedLogic.Network;

public enum ConfigReloadAttemptOutcome
{
}
