namespace Lordemex.SharedLogic.Presentation;

public class Pan10Point
{
}
