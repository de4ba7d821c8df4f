namespace Lordemex.SharedLogic.Network.Dto.Dialogue;

public class DialogueShowDto
{
}
