/*
 * Manifest reply: a string-to-string file map, nullable but initialised empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class OfficialRuntimeDataManifestResponseDto
{
    public Dictionary<string, string>? Files { get; set; } = new();
}
