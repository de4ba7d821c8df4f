namespace Lordemex.Contracts;

public class ByStampExistenceProbeState
{
}
