namespace Lordemex.SharedLogic.Presentation;

public class BattleAfterimageStyle
{
}
