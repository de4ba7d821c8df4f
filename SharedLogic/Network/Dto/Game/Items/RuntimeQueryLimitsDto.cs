namespace Lordemex.SharedLogic.Network.Dto.Game;

public class RuntimeQueryLimitsDto
{
    public int MaxKeysPerRequest { get; set; }
    public int MaxActionsPerRequest { get; set; }
    public int ResolveMaxKeysPerMinute { get; set; }
    public Dictionary<string, int>? MaxKeysByKind { get; set; }
}
