using DORSAREN.UI.OfficialKit;
using Godot;

// First-commit version of the BattleActionBarPosition enum of OfficialBattleActionBar.Fields.cs (RightVertical,
// BottomHorizontal): inside Lordemex.Client.Battle.UI it would hide the kept enum, src/BattleActionBarPosition.cs (Top,
// Left, Bottom), which BattleBarSettings, SettingsPanel and the bar's layout use. Kept out of the build (see README).
namespace Lordemex.Client.Battle.UI
{
    /// <summary>战斗 ActionBar 的位置模式。</summary>
    public enum BattleActionBarPosition
    {
        /// <summary>垂直方向：齿轮条在右，行 = 单位（正顶行动，负底行动）。</summary>
        RightVertical = 0,
        /// <summary>水平方向：齿轮条在下，列 = 单位（正右行动，负左行动）。</summary>
        BottomHorizontal = 1,
    }
}
