/*
 * None is zero, so a defaulted or absent tier value means no marker.
 */
namespace Lordemex.SharedLogic.Network.Dto.Quest;

/// <summary>NPC 头顶任务标记档位：叹号=可接/可交，问号=进行中；Gold/Yellow 为主线/支线配色。</summary>
public enum NpcQuestMarkerTier
{
    None = 0,
    BlueQuestion,
    YellowExclaim,
    YellowQuestionHidden,
    GoldExclaim,
    GoldQuestionHidden,
}
