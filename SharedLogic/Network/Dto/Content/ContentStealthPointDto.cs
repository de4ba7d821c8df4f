namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentStealthPointDto
{
}
