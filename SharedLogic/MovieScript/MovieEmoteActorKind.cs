namespace Lordemex.SharedLogic.MovieScript;

public class MovieEmoteActorKind
{
}
