using System;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Data;
using DORSAREN.Net;
using DORSAREN.Network.Protocol;
using DORSAREN.UI.OfficialKit;
using Godot;

// First-commit version of StatusAnimStage of EncyclopediaPanel.cs: an Idle/Loading/Preview state enum. The kept
// StatusAnimStage is the status preview stage control of EncyclopediaPanel.StatusPreviewStage.cs, which _statusStage now holds.
// Kept out of the build (see README).
public partial class EncyclopediaPanel : BasePanel
{
    /// <summary>预览区状态机：Idle=未查看（提示） / Loading=Loading动画 / Preview=预览</summary>
    private enum StatusAnimStage { Idle, Loading, Preview }
}
