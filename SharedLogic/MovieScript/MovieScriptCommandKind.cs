namespace Lordemex.SharedLogic.MovieScript;

public enum MovieScriptCommandKind
{
}
