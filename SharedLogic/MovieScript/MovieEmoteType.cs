/*
 * Story emotes; walk, hit, die, greet and happy are aliases of the capitalised values, so switches
 * and dictionary keys treat each pair as one.
 */
namespace Lordemex.SharedLogic.MovieScript;

/// <summary>
/// 剧情表情。首字母大写的是基础动作与演示表情；小写的是剧本表情字，
/// 与基础动作同义者（walk / hit / die / greet / happy）取同一个值。
/// </summary>
public enum MovieEmoteType
{
    Stand = 0,
    Walk,
    Hit,
    Die,
    Attack,
    Magic,
    Appear,
    Greet,
    Happy,
    Surprised,
    Laugh,
    Shake,
    bow,
    dance,
    kiss,
    cry,
    angry,
    curse,
    spell,
    shockwave,
    walk = Walk,
    hit = Hit,
    die = Die,
    greet = Greet,
    happy = Happy,
}
