/// <summary>
/// How StatTableRenderer draws a StatField row.
/// </summary>
public enum StatFieldKind
{
    ReadOnly,
    Stepper,
    Editable,
    Button,
}
