namespace Lordemex.SharedLogic.MovieScript;

public class MovieMagicAssetEntry
{
}
