using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using DORSAREN.UI.OfficialKit;
using DORSAREN.Net;

// First-commit version of the XiangruiCachedInfo record of InventoryPanel.MountBagActions.cs (DisplayName, Image): a second declaration
// of the record. The kept one is InventoryPanel.Lifecycle.cs's (Name, Icon), which InventoryPanel.MountBagActions.cs builds. Kept out of the build
// (see README).
public partial class InventoryPanel : DataBoundPanel, IPanelView<InventoryViewModel>
{
    private record XiangruiCachedInfo(string MountId, string DisplayName, bool Flying, ImageTexture? Image);
}
