/*
 * Emote actor categories; Person is 0 and the rest count up.
 */
namespace Lordemex.SharedLogic.MovieScript;

/// <summary>表情演员类别（决定表情 attr 的换算）。</summary>
public enum MovieEmoteActorKind
{
    Person = 0,
    Npc,
    GroupNpc,
    Char,
    Player,
}
