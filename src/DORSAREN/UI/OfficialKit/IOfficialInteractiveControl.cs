namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// A kit control that may take a right click itself; when BlocksRightClickClose is true the
/// panel under it does not close on that click.
/// </summary>
public interface IOfficialInteractiveControl
{
    bool BlocksRightClickClose { get; }
}
