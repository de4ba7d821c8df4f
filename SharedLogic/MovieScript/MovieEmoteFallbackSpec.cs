namespace Lordemex.SharedLogic.MovieScript;

public class MovieEmoteFallbackSpec
{
}
