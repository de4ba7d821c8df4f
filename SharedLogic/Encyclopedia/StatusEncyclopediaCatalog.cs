namespace Lordemex.SharedLogic.Encyclopedia;

public static class StatusEncyclopediaCatalog
{
}
