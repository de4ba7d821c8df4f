/*
 * Binds a Godot host node to one panel's live source sync without touching gameplay data. The
 * constructor creates the controller, starts an OfficialSourceLiveSync whose element callback
 * records node paths, registers that sync in a shared registry under the panel id, then binds the
 * controls to the host. The nested lease ties the sync's lifetime to the host: BasePanel hosts
 * receive it through RegisterSyncLifecycle, and other nodes dispose it when they leave the tree.
 * Disposing the lease releases the controls and removes the registry entry.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Godot;

/// <summary>
/// 通用官方 UI 绑定；只处理视图和控件，不写业务数据。
/// </summary>
public partial class OfficialPanelView : GodotObject
{
    private readonly Node _host;
    private readonly ConcurrentDictionary<string, string> _paths = new();
    private readonly OfficialSourceLiveSync sync;

    public OfficialPanelController Controls { get; }
    public string PanelId { get; }
    public bool IsReady => sync.IsComplete;

    public OfficialPanelView(Node host, string panelId, System.Action closed, string path = null)
    {
        _host = host;
        PanelId = panelId;
        Controls = new OfficialPanelController(panelId);
        sync = new OfficialSourceLiveSync(new HostLease(host, this), panelId, closed,
            _ => { }, RegisterPath, null, path);
        MainCityModuleLiveSyncRegistry.Instance.Set(panelId, sync);
        Controls.Bind(host);
    }

    /// <summary>
    /// Names that were never registered yield an empty string rather than null.
    /// </summary>
    public string Path(string name) => _paths.TryGetValue(name, out var path) ? path : "";
    public System.Threading.Tasks.Task Ready => sync.Ready;

    public override void _Notification(int what)
    {
        // Releases the controls when the Godot object is about to be freed, separately from the
        // lease's own disposal.
        if (what == NotificationPredelete) Controls.Dispose();
    }

    private void RegisterPath(string name, JsonElement element)
    {
        // Only JSON objects that carry a "__nodePath" property are recorded, and a later element
        // with the same name overwrites the earlier path.
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty("__nodePath", out var path)) return;
        _paths[name] = path.GetString();
        Controls.RegisterPath(name, path.GetString());
    }

    private sealed class HostLease : ILiveSyncLifecycle
    {
        private readonly Node host;
        private readonly OfficialPanelView owner;
        public HostLease(Node host, OfficialPanelView owner)
        {
            this.host = host;
            this.owner = owner;
            // Panels manage the lease themselves, so the early return skips the TreeExiting hook.
            if (GodotObject.IsInstanceValid(host) && host is BasePanel panel)
            {
                panel.RegisterSyncLifecycle(this);
                return;
            }
            host.TreeExiting += Dispose;
        }
        /// <summary>
        /// A visible panel is required, so hiding a BasePanel host makes the lease invalid even
        /// while it stays in the tree.
        /// </summary>
        public bool IsValid => GodotObject.IsInstanceValid(host) && Godot.Node.IsInstanceValid(host)
            && host.IsInsideTree()
            && (host is not BasePanel panel || panel.Visible);
        public void Dispose()
        {
            // Undoes whichever registration the constructor chose for this host.
            if (host is BasePanel panel)
                panel.DisposeSyncLifecycle(this);
            else if (GodotObject.IsInstanceValid(host))
                host.TreeExiting -= Dispose;
            owner.Controls.Dispose();
            MainCityModuleLiveSyncRegistry.Instance.Remove(owner.PanelId, owner.sync);
        }
    }
}
