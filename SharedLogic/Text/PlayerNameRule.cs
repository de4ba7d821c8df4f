namespace Lordemex.SharedLogic.Text;

public static class PlayerNameRule
{
}
