/*
 * New board post whose Category and Content default to empty, while Severity, Repro and Env are
 * optional.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PostMessageRequestDto
{
    public string Category { get; set; } = "";
    public string Content { get; set; } = "";
    public int? Severity { get; set; }
    public string? Repro { get; set; }
    public List<string>? Env { get; set; }
}
