/*
 * Command categories; Unknown is 0 and stays when a command word resolves to nothing.
 */
namespace Lordemex.SharedLogic.MovieScript;

/// <summary>电影剧本指令类别（由指令字解析，见 <see cref="MovieScriptDslParser.TryResolveCommandKind"/>）。</summary>
public enum MovieScriptCommandKind
{
    Unknown = 0,
    ScriptStart,
    ScriptEnd,
    Wait,
    KeyWait,
    Hero,
    Char,
    Npc,
    Monster,
    Group,
    Word,
    Chat,
    Mask,
    Curtain,
    Camera,
    Map,
    Bgm,
    Sound,
    Video,
    Effect,
    Mouse,
    Ctrl,
}
