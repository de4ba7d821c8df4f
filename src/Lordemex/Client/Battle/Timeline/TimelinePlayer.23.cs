using Godot;

namespace Lordemex.Client.Battle.Timeline;

public partial class TimelinePlayer : Node
{
}
