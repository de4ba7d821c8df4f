using Godot;

namespace Lordemex.Client.Battle.Timeline;

// First-commit version of IsPlaying/CurrentTick from TimelinePlayer.HpFeedbackAudio.cs: `{ get; }` with no setter, so IsPlaying is
// always false and CurrentTick always 0, and it clashes with the computed pair. The kept pair (IsPlaying => _completion
// != null, CurrentTick => _cursor?.Tick ?? 0) is in TimelinePlayer.StateAndLifecycle.cs. Kept out of the build (see README).
public partial class TimelinePlayer : Node
{
    public bool IsPlaying { get; }
    public int CurrentTick { get; }
}
