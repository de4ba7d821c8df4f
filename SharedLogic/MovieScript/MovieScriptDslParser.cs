namespace Lordemex.SharedLogic.MovieScript;

public static class MovieScriptDslParser
{
}
