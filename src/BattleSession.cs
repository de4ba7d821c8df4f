using System.IO;
using System.Text.Json;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.BattleProcess.Stream;   // BattleSessionSnapshotDto.EventStreams 类型


/// <summary>
/// 战斗会话节点 —— 全局单例，暂停时也保持处理。
/// </summary>
public partial class BattleSession : Node
{
    /// <summary>
    /// The setter is private, so only _Ready assigns it, and the most recently readied node wins.
    /// </summary>
    public static BattleSession Instance { get; private set; }  // public 让 BattleScene 访问

    public override void _Ready()
    {
        Instance = this;
        // Always keeps this node processing while the scene tree is paused, so stream playback is
        // not halted by a pause.
        ProcessMode = ProcessModeEnum.Always;  // ⭐ 防 PoC stream 卡
    }
}
