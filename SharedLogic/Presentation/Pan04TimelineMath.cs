namespace Lordemex.SharedLogic.Presentation;

public static class Pan04TimelineMath
{
}
