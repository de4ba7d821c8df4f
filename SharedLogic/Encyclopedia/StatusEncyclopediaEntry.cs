namespace Lordemex.SharedLogic.Encyclopedia;

public class StatusEncyclopediaEntry
{
}
