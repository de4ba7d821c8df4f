/*
 * Push payload of two longs, without the success and reason fields the replies here carry.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>hun_yu_granted_push：发放的魂玉数量与发放后的余额。</summary>
public class HunYuGrantedPushDto
{
    public long Amount { get; set; }
    public long HunYu { get; set; }
}
