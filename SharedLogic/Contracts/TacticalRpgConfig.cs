namespace Lordemex.Contracts;

public enum TacticalRpgConfig
{
}
