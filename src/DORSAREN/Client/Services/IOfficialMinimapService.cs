using System.Threading.Tasks;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Client.Services;

/// <summary>官服小地图服务：拉取场景小地图视图，按官服坐标发起寻路。</summary>
public interface IOfficialMinimapService
{
    /// <summary>未连接或超时返回 null。</summary>
    Task<OfficialMinimapViewResponseDto?> GetViewAsync(int sceneId, int npcLayerMask);

    /// <summary>officialX/officialY 为官服格坐标（Y 自下而上），worldHeight 为目标场景像素高。</summary>
    void NavigateTo(int sceneId, double officialX, double officialY, int worldHeight);
}
