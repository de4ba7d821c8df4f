namespace Lordemex.SharedLogic.Presentation;

public class BattleAfterimageState
{
}
