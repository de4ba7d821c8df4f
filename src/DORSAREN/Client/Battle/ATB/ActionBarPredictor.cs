/*
 * Filters hidden units out of server action-bar snapshots before handing them to an
 * ActionBarPredictorBridge, which does the progress tracking. The latest unfiltered snapshot and
 * its time are kept, so that a visibility change can resend a filtered copy stamped with the
 * original time. Ticks, speed changes, progress queries and per-unit resets pass straight through
 * to the bridge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lordemex.SharedLogic.BattleProcess.Protocol;

namespace DORSAREN.Client.Battle.ATB;

public sealed class ActionBarPredictor
{
    private readonly ActionBarPredictorBridge _bridge = new();
    /// <summary>
    /// Hidden units stay hidden across later snapshots until they are unhidden or Reset clears the
    /// set.
    /// </summary>
    private readonly HashSet<int> _hiddenUnits = new();

    private ActionBarSnapshot? _snapshot;
    private long _snapshotTimeMs;

    public void Tick(long deltaMs)
    {
        _bridge.Tick(deltaMs);
    }

    public void OnSnapshot(ActionBarSnapshot snapshot, long nowMs)
    {
        _snapshot = snapshot;
        _snapshotTimeMs = nowMs;
        ApplyVisibleSnapshot();
    }

    public void SetHidden(int unitNumber, bool hidden)
    {
        if (hidden)
            _hiddenUnits.Add(unitNumber);
        else
            _hiddenUnits.Remove(unitNumber);

        // Before the first snapshot only the set changes, and the next OnSnapshot applies it.
        if (_snapshot != null)
            ApplyVisibleSnapshot();
    }

    private void ApplyVisibleSnapshot()
    {
        // A fresh dictionary is built each time, so the stored snapshot keeps hidden units and
        // unhiding one restores its entry; for example, units {1,2,3} with 2 hidden send {1,3}.
        _bridge.OnSnapshot(new ActionBarSnapshot
        {
            AllUnitsProgress = _snapshot!.AllUnitsProgress
                .Where(pair => !_hiddenUnits.Contains(pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value)
        }, _snapshotTimeMs);
    }

    public void OnSpeedChanged(int unitNumber, int newSpeed)
    {
        _bridge.OnSpeedChanged(unitNumber, newSpeed);
    }

    public float GetProgress(int unitNumber)
    {
        return _bridge.GetProgress(unitNumber);
    }

    public void ResetProgress(int unitNumber)
    {
        _bridge.ResetProgress(unitNumber);
    }

    public void Reset()
    {
        _bridge.Reset();
        _hiddenUnits.Clear();
        _snapshot = null;
        _snapshotTimeMs = 0;
    }

    public IReadOnlyCollection<int> AllActiveUnitNumbers => _bridge.AllActiveUnitNumbers;
    public bool HasReceivedSnapshot => _bridge.HasReceivedSnapshot;
}
