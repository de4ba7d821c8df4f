namespace DORSAREN.Client.Services.Remote;

/// <summary>物品仓库服务（服务端权威）；具体请求由 DORSAREN.Net.ItemStorageOpsClient 发送。</summary>
public sealed class RemoteItemStorageService : IItemStorageService
{
}
