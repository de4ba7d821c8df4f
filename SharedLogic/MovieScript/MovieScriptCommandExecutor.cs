namespace Lordemex.SharedLogic.MovieScript;

public class MovieScriptCommandExecutor
{
}
