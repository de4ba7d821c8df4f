/*
 * Pairs an alias key with an actor view key; both may be null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentMovieScriptAliasDto
{
    public string? Key { get; set; }
    public string? ActorViewKey { get; set; }
}
