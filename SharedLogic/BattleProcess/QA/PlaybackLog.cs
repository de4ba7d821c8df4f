namespace Lordemex.SharedLogic.BattleProcess.QA;

/// <summary>Process-wide record of battle playback lines, cleared before each test battle.</summary>
public class PlaybackLog
{
    public static PlaybackLog Instance { get; } = new();

    private readonly object _gate = new();
    private readonly List<string> _lines = new();

    public void Clear()
    {
        lock (_gate) _lines.Clear();
    }
}
