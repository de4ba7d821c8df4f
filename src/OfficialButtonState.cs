/// <summary>
/// Visual state of an official button; OfficialButtonFrames picks the frame for it.
/// </summary>
public enum OfficialButtonState
{
    Normal = 0,
    Hover = 1,
    Pressed = 2,
    Disabled = 3,
    Hovered = Hover,
}
