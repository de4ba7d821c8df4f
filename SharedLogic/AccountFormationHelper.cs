namespace Lordemex.SharedLogic;

public static class AccountFormationHelper
{
}
