/*
 * Holds the per-instance state of a partial Node2D actor. This includes component sprite views,
 * component playback that is prepared or still loading for each action and direction pair, and
 * lookup key lists. It also holds display and wardrobe properties that only this class can set,
 * plus movement and fade values. The static helpers build trimmed, deduplicated key lists and
 * choose which action and direction slice to request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;

public partial class MovieActorNode : Node2D
{
    /// <summary>
    /// Keys are compared ordinally, so names that differ only in case stay separate entries.
    /// </summary>
    private readonly Dictionary<string, (Sprite2D Sprite, OfficialWardrobeLibrary.Frame Frame, bool)> _componentViews = new(StringComparer.Ordinal);
    private readonly Dictionary<(string Action, int Direction), WasReader.ComponentPlayback> _preparedComponents = new();
    /// <summary>
    /// Slices whose load has started are tracked apart from the finished ones in
    /// _preparedComponents.
    /// </summary>
    private readonly HashSet<(string Action, int Direction)> _loadingComponentSlices = new();
    private OfficialWardrobeLibrary.ActionChoice[] _componentMapActions = Array.Empty<OfficialWardrobeLibrary.ActionChoice>();
    private int _componentLoadedDirection = -1;
    private string[] _baseCandidateKeys = Array.Empty<string>();

    public string ActorId { get; private set; } = string.Empty;
    public string DisplayName { get; private set; } = string.Empty;
    public string DisplayTitle { get; private set; } = string.Empty;
    public string WardrobeJson { get; private set; } = "{}";
    public int DirectionVersion { get; private set; } = 1;
    public string LastSpokenBubbleText { get; private set; } = string.Empty;
    public Lordemex.SharedLogic.Wardrobe.OfficialBubbleFrameSelection.Choice LastBubbleFrameChoice { get; private set; } = Lordemex.SharedLogic.Wardrobe.OfficialBubbleFrameSelection.Empty;
    /// <summary>
    /// Seven slots are allocated, and all start at zero.
    /// </summary>
    public int[] AvatarSlots { get; private set; } = new int[7];
    public int LastOfficialEmoteAttr { get; private set; } = 10;

    public string LastEmoteBubbleText { get; private set; } = string.Empty;
    private string[] _candidateKeys = Array.Empty<string>();
    private bool _allowPlaceholder = true;
    private int _officialEmoteAttr = 10;

    private string[] _initialCandidateKeys = Array.Empty<string>();
    private string _initialDisplayName = string.Empty;
    private string _initialDisplayTitle = string.Empty;
    private string _initialWardrobeJson = "{}";

    private readonly List<Vector2> _movePath = new();
    private float _moveSpeedPxPerSec = 140f;
    private int _pendingMoveEndDirectionVersion = 1;
    private float _alphaStart = 1f;
    private float _alphaTarget = 1f;

    private static void AddNeededActionSlice(string actionId, IEnumerable<OfficialWardrobeLibrary.ActionChoice> actions, int preferredDir, List<(string, int, bool)> neededList)
    {
        // Actions with an empty Directions array are skipped, so the Directions[0] fallback below
        // cannot index an empty array.
        var choice = actions.FirstOrDefault(candidate => candidate.Id == actionId && candidate.Directions.Length != 0);
        if (choice is null) return;
        // Falls back to the first listed direction. For example, a preferred direction of 3 with
        // Directions [0, 2, 4] yields 0.
        int direction = choice.Directions.Contains(preferredDir) ? preferredDir : choice.Directions[0];
        var slice = (choice.Id, direction, true);
        // Tuples compare by value, so the same action, direction and flag triple is added only
        // once.
        if (!neededList.Contains(slice))
            neededList.Add(slice);
    }

    private static void AddUniqueTrimmedKey(string key, List<string> list)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        string trimmed = key.Trim();
        if (!list.Contains(trimmed, StringComparer.Ordinal))
            list.Add(trimmed);
    }

    /// <summary>
    /// Uses the same trim-and-dedupe logic as AddUniqueTrimmedKey. Null or whitespace keys are
    /// dropped.
    /// </summary>
    private static void AddCandidateKey(string key, List<string> list)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        string trimmed = key.Trim();
        if (!list.Contains(trimmed, StringComparer.Ordinal))
            list.Add(trimmed);
    }

    private static void AddShapeCandidateKeys(int sid, List<string> list)
    {
        // Zero or negative ids add no keys.
        if (sid <= 0) return;
        // Keys are appended in this order, so earlier forms come first in the list. D4 pads with
        // zeros, so sid 7 gives both "0007" and "7". For sid 12345 the padded and plain forms
        // match, and the duplicate is dropped.
        AddCandidateKey($"mount:{sid}", list);
        AddCandidateKey($"npc:{sid}", list);
        AddCandidateKey($"npc:{sid:D4}", list);
        AddCandidateKey($"shape:{sid}", list);
        AddCandidateKey($"npc_shape_{sid}", list);
        AddCandidateKey($"官服造型_{sid}", list);
        AddCandidateKey($"官服NPC_造型_{sid}", list);
        AddCandidateKey($"{sid:D4}", list);
        AddCandidateKey(sid.ToString(CultureInfo.InvariantCulture), list);
    }
}
