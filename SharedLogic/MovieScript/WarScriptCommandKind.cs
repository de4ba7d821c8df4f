/*
 * Unknown is zero, the default for unresolved commands; later kinds number upward in declaration
 * order.
 */
namespace Lordemex.SharedLogic.MovieScript;

/// <summary>战中剧本指令类别。</summary>
public enum WarScriptCommandKind
{
    Unknown = 0,
    PlayWar,
    TeachWord,
    MakeSpriteAdd,
    ClrAllSprite,
    NextTurn,
    Attack,
    MagAttack,
    Warding,
    GuardFor,
    Escape,
    UseItem,
    Chat,
    LegacyTeamTalk,
    WaitTime,
    Change,
    SetStatus,
    IMoveSprite,
    ScreenCapEffect,
    End,
}
