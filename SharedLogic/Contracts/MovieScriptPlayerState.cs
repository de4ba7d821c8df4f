namespace Lordemex.Contracts;

public enum MovieScriptPlayerState
{
}
