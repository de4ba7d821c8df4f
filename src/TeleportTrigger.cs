/*
 * Triggers a map transition when the party leader steps onto a trigger cell listed in the teleport
 * table for the current scene and nav layer. RefreshForScene rebuilds that cell set and starts a
 * cooldown. _PhysicsProcess maps the leader's position to 20-pixel cells and sends at most one
 * request at a time.
 */
using Godot;
using System.Collections.Generic;

// Official SCE_JUMP rows are the only legal map/layer/cell transition source.
public partial class TeleportTrigger : Node2D
{
    private readonly HashSet<Vector2I> _officialCells = new();
    private PartyLeader _player;
    /// <summary>
    /// Sentinel meaning no cell is pending. It resets when the leader leaves trigger cells, so
    /// walking back onto the same cell fires again.
    /// </summary>
    private Vector2I _lastSubmittedCell = new(int.MinValue, int.MinValue);
    private bool _inFlight;
    private float _cooldown;
    private const float CooldownTime = 1.5f;

    public override async void _Ready()
    {
        // Waits one frame before reading PartyLeader.Instance, so nodes readied later in the same
        // frame have set it.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        _player = PartyLeader.Instance;
        RefreshForScene(SceneManager.Instance.CurrentSceneId);
    }

    public void RefreshForScene(int sceneId)
    {
        _officialCells.Clear();
        _lastSubmittedCell = new Vector2I(int.MinValue, int.MinValue);
        // During the cooldown, the cell the leader arrives on is marked as submitted, so standing
        // on a destination trigger does not fire.
        _cooldown = CooldownTime;
        var sm = SceneManager.Instance;
        foreach (var tp in GameData.Instance.TeleportPoints)
        {
            // Only rows matching both the scene and the current nav layer count, and each cell
            // array is read as [x, y].
            if (tp.FromScene != sceneId || tp.FromLayer != sm.CurrentNavLayer) continue;
            foreach (var cell in tp.TriggerCells)
                _officialCells.Add(new Vector2I(cell[0], cell[1]));
        }
        sm.MapParser.ApplyPortalCells(_officialCells);
        GameLog.D($"[TeleportTrigger·Official] map={sceneId} layer={sm.CurrentNavLayer} " +
                  $"trigger_cells={_officialCells.Count} visual=ESPR-only");
    }

    public override void _PhysicsProcess(double delta)
    {
        var sm = SceneManager.Instance;
        if (_player == null || sm == null || sm.IsSwitching || sm.IsInBattle || _inFlight) return;
        if (NavPlanExecutor.IsActive) return;
        var pos  = _player.GlobalPosition;
        // FloorToInt rounds toward negative infinity, so position (45, -5) gives cell (2, -1).
        var cell = new Vector2I(Mathf.FloorToInt(pos.X / 20.0f), Mathf.FloorToInt(pos.Y / 20.0f));
        // While cooling down, the cell the player stands on counts as already submitted.
        if (_cooldown > 0f) { _cooldown -= (float)delta; _lastSubmittedCell = cell; return; }
        if (_officialCells.Contains(cell))
        {
            // Only a change of cell submits, so standing still on a trigger cell sends one
            // request.
            if (cell != _lastSubmittedCell)
            {
                _lastSubmittedCell = cell;
                _ = SubmitOfficialCell();
            }
        }
        else
        {
            _lastSubmittedCell = new Vector2I(int.MinValue, int.MinValue);
        }
    }

    private async System.Threading.Tasks.Task SubmitOfficialCell()
    {
        _inFlight = true;
        // The finally block clears the flag even if the request throws. Without it,
        // _PhysicsProcess would stop checking.
        try { await SceneManager.Instance.RequestMapTransitionAsync(); }
        finally { _inFlight = false; }
    }
}
