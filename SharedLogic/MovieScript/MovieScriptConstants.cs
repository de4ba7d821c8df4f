namespace Lordemex.SharedLogic.MovieScript;

public static class MovieScriptConstants
{
}
