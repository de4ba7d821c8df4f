using Godot;
using Lordemex.Client.UI;
using Lordemex.SharedLogic;
using Lordemex.SharedLogic.Network.Dto.Dialogue;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// SceneManager - 地图场景管理器（完全对齐 Lua 客户端）
/// 对应实际场景管理
/// </summary>
public partial class SceneManager : Node
{
    /// <summary>
    /// v0.95.0 · 战斗面板 `HideWorld` 用的缓存结构 — 进战时隐藏世界层的可视/处理状态，
    /// 还原时按 Active 标志复原；防止 LIFO 重叠战斗把原始状态抹掉。
    /// </summary>
    private struct BattleWorldFreezeSnapshot
    {
        /// <summary>
        /// Set only while a snapshot is held; the Orig fields are meaningful only when this is
        /// true, so restoring must check it before writing state back.
        /// </summary>
        public bool Active;
        public bool OrigYSortVisible;
        public bool OrigShadowVisible;
        public bool OrigMapEnvProcess;
        public bool OrigMapEnvTopVisible;
    }

    /// <summary>
    /// Raised once battle exit has finished, so listeners can resume world work after the battle
    /// panel is gone.
    /// </summary>
    [Signal]
    public delegate void BattleExitCompletedEventHandler();
    /// <summary>地图加载完成信号(LOADSCREEN_REWORK: mrg recv 7001/7002 后发出, Main 消费以关闭 LoadingOverlay)</summary>
    [Signal]
    public delegate void MapReadyEventHandler();

    /// <summary>
    /// Carries the id of the scene being switched to.
    /// </summary>
    [Signal]
    public delegate void SceneChangedEventHandler(int newSceneId);
}
