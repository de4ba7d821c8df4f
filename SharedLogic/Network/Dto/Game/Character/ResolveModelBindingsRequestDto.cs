/*
 * Asks for model bindings for lists of keys, actions and variant requests, each starting empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ResolveModelBindingsRequestDto
{
    public List<string> Keys { get; set; } = new();
    public List<string> Actions { get; set; } = new();
    public List<ModelVariantRequestDto> Variants { get; set; } = new();
}
