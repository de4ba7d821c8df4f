namespace Lordemex.Contracts;

public static class MoviePlayerState
{
}
