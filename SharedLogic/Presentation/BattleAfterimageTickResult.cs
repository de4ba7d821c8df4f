namespace Lordemex.SharedLogic.Presentation;

public class BattleAfterimageTickResult
{
}
