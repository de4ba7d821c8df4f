namespace Lordemex.SharedLogic.ContentProcess;

public class DialogueBacklogEntry
{
}
