namespace DORSAREN.Client.Services;

/// <summary>
/// 物品仓库服务的注册键；仓库的查询/存取/整理/扩充由 <see cref="DORSAREN.Net.ItemStorageOpsClient"/> 直接发送。
/// </summary>
public interface IItemStorageService
{
}
