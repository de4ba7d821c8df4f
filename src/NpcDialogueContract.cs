/// <summary>
/// Init-only records for NPC dialogue data: a request keyed by map, NPC id and tag; a response with
/// model, speaker name, text, option labels, option ids and node id; and a chosen event with an
/// untyped extra payload.
/// </summary>
public record NpcDialogueResponse
{
    public string Model { get; init; }
    public string Name { get; init; }
    public string Text { get; init; }
    public string[] Options { get; init; }
    public string[] OptionIds { get; init; }
    public string NodeId { get; init; }
}

public record NpcDialogueRequest
{
    public int MapId { get; init; }
    public int NpcId { get; init; }
    public string Tag { get; init; }
}

public record NpcDialogueChoice
{
    public string Event { get; init; }
    public int MapId { get; init; }
    public string NpcName { get; init; }
    public object Extra { get; init; }
}
