/*
 * Fetches a tooltip score for one item in a single request, with no caching or retry of its own.
 */
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Net;

/// <summary>
/// 装备悬停评分查询：按来源（Bag/Storage/Worn）、页、格与 Uid 向服务端取评分。
/// 悬停时后台调用，失败或未连线只返回 null，不打扰玩家。
/// </summary>
public static class ItemTooltipScoreClient
{
    public static async Task<ItemTooltipScoreResponseDto?> QueryAsync(string source, int page, int slot, long uid)
    {
        var net = NetworkAutoload.Instance;
        // A missing or closed connection returns null before any request is sent.
        if (net == null || !net.IsOpen) return null;
        return await net.SendRequestAsync<ItemTooltipScoreRequestDto, ItemTooltipScoreResponseDto>(
            "item_tooltip_score_request",
            new ItemTooltipScoreRequestDto { Source = source, Page = page, Slot = slot, Uid = uid });
    }
}
