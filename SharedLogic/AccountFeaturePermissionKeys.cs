namespace Lordemex.SharedLogic;

public static class AccountFeaturePermissionKeys
{
}
