namespace Lordemex.Contracts;

public enum RpgMessageKind
{
}
