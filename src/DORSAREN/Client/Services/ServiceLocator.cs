/*
 * A Godot node serves as a static registry that maps each service interface type to one remote
 * implementation. Entering the tree publishes the instance, and _Ready fills the map. The static
 * Get looks services up by exact interface type. Calls made before _Ready, or after the node
 * leaves the tree, throw instead of returning null.
 */
using System;
using System.Collections.Generic;
using DORSAREN.Client.Services.Remote;

namespace DORSAREN.Client.Services;

/// <summary>
/// 服务定位器 · client/services/service_locator.gd 忠实移植 (fd6832ed)
///
/// 目的：把服务实现（连真服务端）与领域/场景代码解耦 + 为单测提供
/// 无网络的 peer（测试不注册对应服务即得到“离线 peer”，相应操作报错，杜绝静默成功）。
/// 现 7 服（战斗/角色/宠物仓库/物品仓库/装备架/官方小地图/意见反馈）全部由服务端权威（离线模式已移除）。
/// </summary>
public partial class ServiceLocator : Godot.Node
{
    public static ServiceLocator? Instance { get; private set; }

    private readonly Dictionary<Type, object> _services = new();

    public override void _EnterTree()
    {
        // Set before _Ready runs, so Get can throw for an unregistered type even while Instance is
        // non-null.
        Instance = this;
        // 离线模式已移除：服务端权威，无需暂停树供 UI 面板同步
        ProcessMode = Godot.Node.ProcessModeEnum.Always;
    }

    public override void _Ready()
    {
        RegisterServices();
        GameLog.D("[ServiceLocator] _Ready · 5 服务接口注册(全服务端权威实现)");
    }

    public override void _ExitTree()
    {
        if (Instance is null) return;
        // Only the live instance clears the static reference, so a second locator leaving the tree
        // does not orphan the active one.
        if (Instance == this) Instance = null;
        _services.Clear();
    }

    /// <summary>
    /// 全服务端权威：战斗/角色/宠物仓库/物品仓库/装备架/官方小地图/意见反馈 7 服 Remote* 注册
    /// （离线模式已移除，无本地回退）。
    /// </summary>
    private void RegisterServices()
    {
        // The indexer overwrites existing entries, so registering again replaces instances rather
        // than throwing.
        _services[typeof(IBattleService)] = new RemoteBattleService();
        _services[typeof(ICharacterService)] = new RemoteCharacterService();
        _services[typeof(IPetStorageService)] = new RemotePetStorageService();
        _services[typeof(IItemStorageService)] = new RemoteItemStorageService();
        _services[typeof(IEquipmentRackService)] = new RemoteEquipmentRackService();
        _services[typeof(IOfficialMinimapService)] = new RemoteOfficialMinimapService();
        _services[typeof(IFeedbackAnnouncementService)] = new RemoteFeedbackAnnouncementService();
    }

    /// <summary>
    /// Keys are exact interface types, so asking for a concrete class or another type fails to
    /// match.
    /// </summary>
    public static T Get<T>() where T : class
    {
        // No node in the tree, or one that has already exited.
        if (Instance is null)
            throw new InvalidOperationException("[ServiceLocator] Instance 未初始化 · 检查 project.godot autoload 注册");
        // The type was never registered here, or the map was cleared on exit.
        if (!Instance._services.TryGetValue(typeof(T), out var svc))
            throw new InvalidOperationException($"[ServiceLocator] 未注册接口 {typeof(T).Name} · 检查 RegisterServices");
        return (T)svc;
    }
}
