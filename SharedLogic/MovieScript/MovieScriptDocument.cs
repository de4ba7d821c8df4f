namespace Lordemex.SharedLogic.MovieScript;

public class MovieScriptDocument
{
}
