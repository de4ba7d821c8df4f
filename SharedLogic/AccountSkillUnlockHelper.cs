namespace Lordemex.SharedLogic;

public static class AccountSkillUnlockHelper
{
}
