/*
 * Adds a private, immutable key-and-caption pair type to DirectorStagePanel.
 */
using Godot;

public partial class DirectorStagePanel : BasePanel
{
    /// <summary>
    /// Being a record, instances with equal Key and Caption compare equal.
    /// </summary>
    private sealed record SubCategoryDef(string Key, string Caption);
}
