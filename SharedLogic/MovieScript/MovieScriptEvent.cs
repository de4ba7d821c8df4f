namespace Lordemex.SharedLogic.MovieScript;

public class MovieScriptEvent
{
}
