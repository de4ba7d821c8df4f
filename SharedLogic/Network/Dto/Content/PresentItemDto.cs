/*
 * Params defaults to an empty dictionary, so readers get an empty table when it is omitted.
 * CompanionBanter and MovieScript stay null unless the item carries them, and NodeId and
 * ActivationId are optional.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

/// <summary>一个表现项：Capability（say / screen / actor / wait / movie_script…）+ 参数表。</summary>
public class PresentItemDto
{
    public string? NodeId { get; set; }
    public string Capability { get; set; } = "";
    public string? ActivationId { get; set; }
    public Dictionary<string, string> Params { get; set; } = new();
    public List<ContentCompanionBanterDto>? CompanionBanter { get; set; }
    public ContentMovieScriptPayloadDto? MovieScript { get; set; }
}
