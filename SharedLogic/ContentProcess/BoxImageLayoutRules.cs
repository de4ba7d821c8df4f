namespace Lordemex.SharedLogic.ContentProcess;

public enum BoxImageLayoutRules
{
}
