using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedData.Database.Models;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Http;
using Lordemex.SharedLogic.Network.Packet.Pve;
using Lordemex.SharedLogic.Network.Packet.Runtime;

// First-commit version of three fields of DirectorStagePanel.cs with their own starting values (DirectorLaunchCatalog
// .DefaultBenchmarkLevelId/.DefaultBenchmarkTierKey, which exist nowhere; an empty status): DirectorStagePanel.SelectionFields.cs declares
// the same fields, and its versions are kept (109, "80_graduated", the ready message). Kept out of the build (see README).
public partial class DirectorStagePanel : BasePanel
{
    private int _selectedBenchmarkLevel = DirectorLaunchCatalog.DefaultBenchmarkLevelId;
    private string _selectedBenchmarkTier = DirectorLaunchCatalog.DefaultBenchmarkTierKey;
    private string _statusMessage = string.Empty;
}
