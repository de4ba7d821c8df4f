/*
 * Requests minimap view data and turns official coordinates into grid coordinates for
 * NavPathClient. GetViewAsync returns null when the connection is not open. Otherwise it returns
 * whatever the request returns.
 */
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Net;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Client.Services.Remote;

/// <summary>官服小地图视图请求。</summary>
public sealed class OfficialMinimapViewRequestDto
{
    public int SceneId { get; set; }
    public int NpcLayerMask { get; set; }
}

/// <summary>基于 NetworkAutoload 的官服小地图服务；寻路交给 NavPathClient。</summary>
public sealed class RemoteOfficialMinimapService : IOfficialMinimapService
{
    public async Task<OfficialMinimapViewResponseDto?> GetViewAsync(int sceneId, int npcLayerMask)
    {
        var net = NetworkAutoload.Instance;
        if (net?.IsOpen != true)
            return null;
        return await net.SendRequestAsync<OfficialMinimapViewRequestDto, OfficialMinimapViewResponseDto>(
            "official_minimap_view_request",
            new OfficialMinimapViewRequestDto { SceneId = sceneId, NpcLayerMask = npcLayerMask });
    }

    /// <summary>
    /// 官服坐标 Y 自下而上：格坐标 gy = worldHeight/20 - officialY - 1，gx = officialX。
    /// 本图目标只在当前图内规划，跨图交给服务端门图寻路。
    /// </summary>
    public void NavigateTo(int sceneId, double officialX, double officialY, int worldHeight)
    {
        float gx = (float)officialX;
        // A world height of 2000 gives 100 rows, so official Y 10 becomes gy = 100 - 10 - 1 = 89.
        // A height that is not a multiple of 20 gives a fractional row.
        float gy = (float)(worldHeight / 20.0 - officialY - 1.0);
        // Counts as a different scene when there is no SceneManager.
        bool sameScene = SceneManager.Instance != null && SceneManager.Instance.CurrentSceneId == sceneId;
        NavPathClient.GoTo(sceneId, gx, gy, "", sameScene);
    }
}
