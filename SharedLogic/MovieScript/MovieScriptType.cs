/*
 * Presentation kinds of a movie script, numbered zero to six, each with a fixed explicit value.
 */
namespace Lordemex.SharedLogic.MovieScript;

/// <summary>
/// 剧本演出类型（线上为整数）。FullStage = 0：独占舞台；其余值（含未知）由调用方按大地图内演出处理。
/// </summary>
public enum MovieScriptType
{
    FullStage = 0,
    Tiny = 1,
    Normal = 2,
    InWorld = 3,
    TheaterPlay = 4,
    WorldMap = 5,
    SpriteOnly = 6,
}
