/*
 * Binding lookup reply: success, an optional ErrorCode instead of a reason, a bindings list and an
 * optional token-keyed view map.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ResolveModelBindingsResponseDto
{
    public bool Success { get; set; }
    public string? ErrorCode { get; set; }
    public List<ModelBindingDto> Bindings { get; set; } = new();
    /// <summary>实体令牌 → 视图。</summary>
    public Dictionary<string, ModelEntityViewDto>? Views { get; set; }
}
