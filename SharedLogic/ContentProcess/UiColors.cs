namespace Lordemex.SharedLogic.ContentProcess;

public enum UiColors
{
}
