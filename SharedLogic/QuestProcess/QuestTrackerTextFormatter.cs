namespace Lordemex.SharedLogic.QuestProcess;

public static class QuestTrackerTextFormatter
{
}
