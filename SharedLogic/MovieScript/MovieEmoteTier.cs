namespace Lordemex.SharedLogic.MovieScript;

public enum MovieEmoteTier
{
}
