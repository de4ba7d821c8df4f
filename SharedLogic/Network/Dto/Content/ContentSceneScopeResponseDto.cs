namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentSceneScopeResponseDto
{
    public bool Ok { get; set; }
    public string? ScopeToken { get; set; }
    public string? Error { get; set; }
}
