namespace Lordemex.SharedLogic.MovieScript;

public class MovieEmoteType
{
}
