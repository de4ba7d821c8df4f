using System;
using System.Collections.Generic;
using Godot;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Game;

public partial class DirectorStagePanel : BasePanel
{
    // ─── 状态 ───
    /// <summary>
    /// Default benchmark level, tier and lineup selected before the director picks any.
    /// </summary>
    private int _selectedBenchmarkLevel = 109;
    private string _selectedBenchmarkTier = "80_graduated";
    private string _selectedLineupKey = "L01_balanced_5sect";
    private string _narrativeB17ForcedId = string.Empty;
    private string _branchInputText = string.Empty;
    private string _statusMessage = "就绪：已按「官服原生 / 画迹迁移 / 项目自建 / 导演工具」四模块严格分治，点击任意卡片即刻实景体验。";
    /// <summary>
    /// Keys compare with ordinal case-insensitive matching, so override names differing only in
    /// letter case share one entry.
    /// </summary>
    private readonly Dictionary<string, bool> _activeOverrides = new(StringComparer.OrdinalIgnoreCase);
}
