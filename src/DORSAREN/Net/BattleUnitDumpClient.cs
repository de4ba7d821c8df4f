/*
 * Requests a server dump of one battle unit by its number and returns the response DTO, or null
 * when no open connection is available.
 */
using System;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Net;

/// <summary>
/// V28 任务 4.12：战斗单位状态地图（唯一服务端权威）请求封装。
/// 打开悬浮窗时请求指定编号的 StateMap.Snapshot → JSON 枚举所有变量与值，
/// 调用方直接字符串输出渲染。
/// 失败或超时返回 null 由调用方本地兜底。
/// </summary>
public static class BattleUnitDumpClient
{
    private static NetworkAutoload Net()
    {
        NetworkAutoload net = NetworkAutoload.Instance;
        return (net != null && net.IsOpen) ? net : null;
    }

    public static async Task<BattleUnitDumpResponseDto> RequestAsync(int unitNumber)
    {
        NetworkAutoload net = Net();
        if (net == null)
        {
            return null;
        }

        // Uses a 5000 timeout, shorter than the sandbox requests; with no catch, exceptions from
        // SendRequestAsync propagate, and a null response is logged with zero fields.
        BattleUnitDumpResponseDto response = await net.SendRequestAsync<BattleUnitDumpRequestDto, BattleUnitDumpResponseDto>(
            "battle_unit_dump_request",
            new BattleUnitDumpRequestDto { UnitNumber = unitNumber },
            5000);

        GameLog.D($"[BattleUnitDump] 请求 #{unitNumber} → success={response?.Success} 字段{response?.Fields?.Count ?? 0} reason={response?.Reason}");
        return response;
    }
}
