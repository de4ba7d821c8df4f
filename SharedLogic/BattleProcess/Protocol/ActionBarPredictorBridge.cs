/*
 * Keeps a per-unit progress value that OnSnapshot replaces wholesale and Tick advances locally,
 * using speeds from OnSpeedChanged. Speeds survive snapshots. Reset clears both maps and the
 * snapshot flag, so Tick does nothing until the next snapshot arrives.
 */
namespace Lordemex.SharedLogic.BattleProcess.Protocol;

/// <summary>
/// Client-side action-bar progress between server snapshots: a snapshot sets each unit's
/// progress; a unit with a known speed then fills at speed percent per second, capped at 1.
/// </summary>
public class ActionBarPredictorBridge
{
    private readonly Dictionary<int, float> _progress = new();
    private readonly Dictionary<int, int> _speeds = new();

    public bool HasReceivedSnapshot { get; private set; }

    public IReadOnlyCollection<int> AllActiveUnitNumbers => _progress.Keys;

    public void OnSnapshot(ActionBarSnapshot snapshot, long nowMs)
    {
        // Units missing from the new snapshot drop out of prediction entirely.
        _progress.Clear();
        foreach (var (unit, value) in snapshot.AllUnitsProgress)
            _progress[unit] = Math.Clamp(value, 0f, 1f);
        HasReceivedSnapshot = true;
    }

    public void OnSpeedChanged(int unitNumber, int newSpeed) => _speeds[unitNumber] = Math.Max(0, newSpeed);

    public void Tick(long deltaMs)
    {
        if (deltaMs <= 0 || !HasReceivedSnapshot) return;
        foreach (var unit in _progress.Keys.ToList())
        {
            if (!_speeds.TryGetValue(unit, out var speed) || speed <= 0) continue;
            // Speed is in percent per second: speed 50 over a 200 ms tick adds 0.5 × 0.2 = 0.1,
            // and the total is capped at 1.
            _progress[unit] = Math.Min(1f, _progress[unit] + speed / 100f * (deltaMs / 1000f));
        }
    }

    public float GetProgress(int unitNumber) => _progress.TryGetValue(unitNumber, out var p) ? p : 0f;

    public void ResetProgress(int unitNumber)
    {
        // A unit not yet seen in any snapshot is left absent rather than added.
        if (_progress.ContainsKey(unitNumber)) _progress[unitNumber] = 0f;
    }

    public void Reset()
    {
        _progress.Clear();
        _speeds.Clear();
        HasReceivedSnapshot = false;
    }
}
