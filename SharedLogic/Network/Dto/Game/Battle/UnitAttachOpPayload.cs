namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>"unit_attach" op: the child unit stands at the host's anchor (or a pulse plays there); Clear removes it.</summary>
public record UnitAttachOpPayload
{
    public string? AttachId { get; set; }
    public int HostUnit { get; set; }
    public int ChildUnit { get; set; }
    public string? Anchor { get; set; }
    public float OffsetX { get; set; }
    public float OffsetY { get; set; }
    public bool Clear { get; set; }
}
