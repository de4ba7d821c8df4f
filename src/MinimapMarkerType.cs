/// <summary>
/// Kind of a minimap marker: Teleport markers draw the teleport texture.
/// </summary>
public enum MinimapMarkerType
{
    Npc,
    Teleport,
}
