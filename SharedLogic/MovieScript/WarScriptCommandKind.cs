namespace Lordemex.SharedLogic.MovieScript;

public enum WarScriptCommandKind
{
}
