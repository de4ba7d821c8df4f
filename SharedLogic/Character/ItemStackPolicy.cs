namespace Lordemex.SharedLogic.Character;

public static class ItemStackPolicy
{
    /// <summary>Stack limit when a stackable catalog row gives none.</summary>
    public const int DefaultStackLimit = 99;

    /// <summary>
    /// Effective stack limit of a catalog row; above 1 means stackable. Equipment categories
    /// (2 gear, 112, 149 pet ornaments) never stack, whatever the row says.
    /// </summary>
    public static int LimitRule(bool stackable, int category, int stackLimit)
    {
        if (!stackable || category is 2 or 112 or 149) return 1;
        return stackLimit > 0 ? stackLimit : DefaultStackLimit;
    }
}
