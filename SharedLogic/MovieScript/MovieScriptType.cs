namespace Lordemex.SharedLogic.MovieScript;

public enum MovieScriptType
{
}
