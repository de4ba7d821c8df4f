namespace Lordemex.SharedLogic.QuestProcess;

public class QuestHotspotToken
{
}
