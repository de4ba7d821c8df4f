namespace Lordemex.SharedLogic.Presentation;

public class BattleDashTrailSession
{
}
