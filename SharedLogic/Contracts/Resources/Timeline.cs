namespace Lordemex.Contracts.Resources;

public class Timeline
{
}
