namespace Lordemex.SharedLogic.ContentProcess;

public static class OfficialDialogRules
{
}
