namespace Lordemex.SharedLogic.MovieScript;

public static class OfficialParticleCatalog
{
}
