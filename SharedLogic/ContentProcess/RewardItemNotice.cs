namespace Lordemex.SharedLogic.ContentProcess;

public class RewardItemNotice
{
}
