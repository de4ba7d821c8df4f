/*
 * Declares async furniture editing: place a named item on a layer at a grid position and
 * direction, or move or collect an existing one by index.
 */
using System.Threading.Tasks; using Lordemex.SharedLogic.Network.Dto.Game;
namespace DORSAREN.Client.Services;
/// <summary>家具编辑服务：放置/移动/收回。</summary>
public interface IFurnitureService
{
    Task<FurnitureOpResponseDto> PlaceAsync(string name, string layer, int gx, int gy, int dir);
    Task<FurnitureOpResponseDto> MoveAsync(int index, int gx, int gy, int dir);
    Task<FurnitureOpResponseDto> CollectAsync(int index);
}
