using System.Threading.Tasks;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Client.Services;

/// <summary>装备方案（装备架）服务：查询/保存/切换均由服务端权威执行。</summary>
public interface IEquipmentRackService
{
    /// <summary>发送一次装备架请求；成功应用服务端状态后返回 true。</summary>
    Task<bool> ExecuteAsync(EquipmentRackRequestDto request);
}
