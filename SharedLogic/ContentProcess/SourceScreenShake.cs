namespace Lordemex.SharedLogic.ContentProcess;

public class SourceScreenShake
{
}
