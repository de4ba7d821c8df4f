using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using DORSAREN.UI.OfficialKit;
using DORSAREN.Net;

// First-commit version of the field block of InventoryPanel.MountBagActions.cs (_mountList = null!, _xiangruiInfoCache without the Ordinal
// comparer): it declares again fields that InventoryPanel.UiFields.cs (_currentTab, _mountSelectedIdx, _mountActionInFlight) and
// InventoryPanel.CacheFields.cs (_mountList, the xiangrui caches) keep. Kept out of the build (see README).
public partial class InventoryPanel : DataBoundPanel, IPanelView<InventoryViewModel>
{
    private int _currentTab;
    private int _mountSelectedIdx;
    private bool _mountActionInFlight;
    private List<Lordemex.SharedLogic.Network.Dto.Game.MountInfoDto> _mountList = null!;
    private static readonly Dictionary<int, OfficialWardrobeLibrary> _xiangruiLibCache = new();
    private static readonly Dictionary<string, XiangruiCachedInfo> _xiangruiInfoCache = new();
}
