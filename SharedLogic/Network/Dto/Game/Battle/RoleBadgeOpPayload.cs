namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>Payload of the <c>role_badge</c> op; Visible false hides the badge.</summary>
public class RoleBadgeOpPayload
{
    public int Unit { get; set; }
    public string? BadgeKey { get; set; }
    public string? Label { get; set; }
    public string? Slot { get; set; }
    public bool Visible { get; set; } = true;
}
