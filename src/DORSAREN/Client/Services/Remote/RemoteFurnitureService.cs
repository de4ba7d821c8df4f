/*
 * Implements the furniture service by forwarding each call unchanged to the static
 * FurnitureOpsClient, so its results pass straight through, including its null result when the
 * network is unavailable.
 */
using System.Threading.Tasks; using DORSAREN.Net; using Lordemex.SharedLogic.Network.Dto.Game;
namespace DORSAREN.Client.Services.Remote;
/// <summary>基于 NetworkAutoload 的远程实现。</summary>
public sealed class RemoteFurnitureService : IFurnitureService
{
    public Task<FurnitureOpResponseDto> PlaceAsync(string name, string layer, int gx, int gy, int dir) => FurnitureOpsClient.PlaceAsync(name, layer, gx, gy, dir);
    public Task<FurnitureOpResponseDto> MoveAsync(int index, int gx, int gy, int dir) => FurnitureOpsClient.MoveAsync(index, gx, gy, dir);
    public Task<FurnitureOpResponseDto> CollectAsync(int index) => FurnitureOpsClient.CollectAsync(index);
}
