namespace Lordemex.SharedLogic.Contracts;

public class LinkContract
{
}
