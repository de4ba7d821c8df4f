/*
 * Sends furniture place, move and remove requests over the shared NetworkAutoload connection and
 * returns the server's FurnitureOpResponseDto. Each public method first asks Net() for a usable
 * connection and returns null without sending anything when there is none. Callers must therefore
 * handle a null result as well as any response.
 */
#nullable disable
using System.Threading.Tasks; using Godot; using DORSAREN.Autoload; using Lordemex.SharedLogic.Network.Dto.Game;
namespace DORSAREN.Net;
/// <summary>
/// 家具编辑客户端：通过 NetworkAutoload 发送 place/move/remove_furniture_request，
/// 网络未就绪或未连接时返回 null。
/// </summary>
public static class FurnitureOpsClient
{
    /// <summary>
    /// Returns the shared connection only when it exists and is open; otherwise it logs which of
    /// the two checks failed and yields null, and each caller treats that as a reason not to send.
    /// </summary>
    private static NetworkAutoload Net()
    {
        var net = NetworkAutoload.Instance;
        if (net == null) { GameLog.E("[家具操作] NetworkAutoload 未就绪"); return null; }
        if (!net.IsOpen) { GameLog.E("[家具操作] 网络未连接"); return null; }
        return net;
    }

    /// <summary>放置新家具。</summary>
    public static async Task<FurnitureOpResponseDto> PlaceAsync(string name, string layer, int gx, int gy, int dir)
    {
        var net = Net();
        if (net == null) { return null; }
        // Grid position and direction go into the request unchanged, and the result is whatever
        // SendRequestAsync yields for this message name.
        return await net.SendRequestAsync<PlaceFurnitureRequestDto, FurnitureOpResponseDto>(
            "place_furniture_request",
            new PlaceFurnitureRequestDto { ItemName = name, Layer = layer, X = gx, Y = gy, Dir = dir },
            5000);
    }

    /// <summary>移动已有家具。</summary>
    public static async Task<FurnitureOpResponseDto> MoveAsync(int index, int gx, int gy, int dir)
    {
        var net = Net();
        if (net == null) { return null; }
        return await net.SendRequestAsync<MoveFurnitureRequestDto, FurnitureOpResponseDto>(
            "move_furniture_request",
            new MoveFurnitureRequestDto { Index = index, X = gx, Y = gy, Dir = dir },
            5000);
    }

    /// <summary>收回家具。</summary>
    public static async Task<FurnitureOpResponseDto> CollectAsync(int index)
    {
        var net = Net();
        if (net == null) { return null; }
        return await net.SendRequestAsync<RemoveFurnitureRequestDto, FurnitureOpResponseDto>(
            "remove_furniture_request",
            new RemoveFurnitureRequestDto { Index = index },
            5000);
    }
}
