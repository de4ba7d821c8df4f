/*
 * Immutable records that only carry settings: a control target with optional numeric bounds, a
 * list layout built on that target, and small specs for disabled tabs, categories and worn parts.
 */
namespace DORSAREN.UI.OfficialKit
{
    /// <summary>
    /// MinVal and MaxVal default to 0 and 100 when a caller omits them.
    /// </summary>
    public sealed record OfficialKitTargetSpec(string ControlName, int GroupIndex, int PageIndex, bool ForceRoot, double MinVal = 0, double MaxVal = 100);

    public sealed record OfficialKitFieldPairSpec(string Key, string PartName);

    /// <summary>
    /// Record equality compares the array fields by reference, so two specs holding separate arrays
    /// with equal contents are not equal.
    /// </summary>
    public sealed record OfficialKitListSpec(
        OfficialKitTargetSpec Target,
        string TemplateName,
        OfficialKitFieldPairSpec[] Fields,
        string SelectedPart,
        string HoverPart,
        string AutoHeightPart,
        string BottomPart,
        string[] HiddenParts,
        int Columns,
        float GapY,
        bool StretchHighlight);

    public sealed record OfficialKitDisabledTabSpec(OfficialKitTargetSpec Target, int[] Indices);

    public sealed record OfficialKitCategorySpec(string Name, int Group, int Order);

    public sealed record OfficialKitWornPartSpec(int SourceSlot, int PartId, string Label);
}
