namespace Lordemex.SharedLogic.ContentProcess;

public class ContentHeadEffect
{
}
