/*
 * Tracks the battle cursor as a small enum and forwards each change to an OfficialCursorManager,
 * converting between the two id sets. _Ready registers the singleton, reuses the shared official
 * manager or adds its own child one, and starts at Normal. Later calls look the official manager
 * up again if the held one is no longer valid.
 */
using Godot;

public partial class BattleCursorManager : Node
{
    public enum CursorType
    {
        Normal,
        Attack,
        Item,
        Protect,
        Capture
    }

    private OfficialCursorManager? _official;
    private CursorType _current = CursorType.Normal;

    public static BattleCursorManager? Instance { get; private set; }
    public CursorType Current => _current;
    /// <summary>
    /// With no official manager held, the id is derived from the enum, e.g. Capture gives Catch.
    /// </summary>
    public OfficialCursorId CurrentOfficial => _official?.Current ?? ToOfficialCursorId(_current);

    public static OfficialCursorId ToOfficialCursorId(CursorType type)
    {
        return type switch
        {
            CursorType.Attack => OfficialCursorId.Attack,
            CursorType.Item => OfficialCursorId.Item,
            CursorType.Protect => OfficialCursorId.Protect,
            CursorType.Capture => OfficialCursorId.Catch,
            _ => OfficialCursorId.Normal
        };
    }

    public static CursorType FromOfficialCursorId(OfficialCursorId id)
    {
        // Magic and Item both map to Item, so ApplyOfficial(Magic) leaves Current as Item.
        return id switch
        {
            OfficialCursorId.Attack => CursorType.Attack,
            OfficialCursorId.Magic or OfficialCursorId.Item => CursorType.Item,
            OfficialCursorId.Protect => CursorType.Protect,
            OfficialCursorId.Catch => CursorType.Capture,
            _ => CursorType.Normal
        };
    }

    public override void _Ready()
    {
        Instance = this;
        _official = OfficialCursorManager.Instance;
        if (_official == null || !GodotObject.IsInstanceValid(_official))
        {
            _official = new OfficialCursorManager { Name = "OfficialCursorManager" };
            AddChild(_official);
        }
        Apply(CursorType.Normal);
    }

    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
        // Resets the official cursor even when it is the shared instance rather than a child.
        _official?.Reset();
    }

    public void Apply(CursorType type)
    {
        _current = type;
        EnsureOfficial()?.Apply(ToOfficialCursorId(type));
    }

    public void ApplyOfficial(OfficialCursorId id)
    {
        EnsureOfficial()?.Apply(id);
        _current = FromOfficialCursorId(id);
    }

    public void Reset() => Apply(CursorType.Normal);

    private OfficialCursorManager? EnsureOfficial()
    {
        if (_official != null && GodotObject.IsInstanceValid(_official)) return _official;
        // May still be null; callers then skip the official apply, but _current is updated anyway.
        _official = OfficialCursorManager.Instance;
        return _official;
    }
}
