namespace Lordemex.Contracts;

/// <summary>A movie script player's current run; Status is one of the Status* names.</summary>
public class MovieScriptPlayerState
{
    public const string StatusRunning = "running";
    public const string StatusSuspended = "suspended";

    public string Status { get; set; } = "";
    public string? ScriptId { get; set; }
    public string? Source { get; set; }
}
