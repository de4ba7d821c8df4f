namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentStealthCoverDto
{
    public double X { get; set; }
    public double Y { get; set; }
}
