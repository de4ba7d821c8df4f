/*
 * Shows a horizontal row of six speed tabs, centered across the game width, and writes the chosen
 * multiplier into the static BattleScene.全局速度倍率. _Ready builds and styles the tab group,
 * subscribes OnSpeedSelected, then writes the default entry; each later selection indexes the same
 * two parallel arrays to set the value and log it.
 */
using Godot;
using DORSAREN.UI.OfficialKit;

/// <summary>
/// 战斗倍速选择器：6 档（0.5 / 1 / 1.5 / 2 / 3 / 4）。
/// 默认 1×。
///
/// 本类只负责 *设置* BattleScene.全局速度倍率，
/// 战斗内公式逻辑完全由 BattleScene 接管。
///
/// 布局：横向 6 按钮，水平居中。
/// </summary>
public partial class BattleSpeedSelector : Control
{
    // 6 档速度
    private static readonly float[] SPEED_VALUES = { 0.5f, 1.0f, 1.5f, 2.0f, 3.0f, 4.0f };
    /// <summary>
    /// Parallel to SPEED_VALUES: label i names value i, so both arrays must keep the same length
    /// and order.
    /// </summary>
    private static readonly string[] SPEED_LABELS = { "0.5×", "1×", "1.5×", "2×", "3×", "4×" };

    /// <summary>横向 tab 组。</summary>
    private OfficialTabGroup _tabs;

    /// <summary>
    /// Index into both arrays; 1 picks 1.0f and seeds both the highlighted tab and the starting
    /// multiplier.
    /// </summary>
    private int _selectedIdx = 1;  // 默认 1×

    public override void _Ready()
    {
        Name = "BattleSpeedSelector";

        // 6 × 60 + 5 × 4 间距 = 380px 总宽，水平居中
        const float BTN_W = 60f, BTN_H = 28f, GAP = 4f;
        float totalW = SPEED_VALUES.Length * BTN_W + (SPEED_VALUES.Length - 1) * GAP;
        // Left edge is half the leftover width, e.g. (GAME_W − 380) / 2.
        float panelX = (UIManager.GAME_W - totalW) * 0.5f;
        const float PY = 12f;

        OfficialSkinPresets.ApplyBox(this, 0f, 0f, UIManager.GAME_W, PY + BTN_H + 2f);
        // Lets clicks on empty parts of this full-width strip pass to controls beneath it.
        MouseFilter = Control.MouseFilterEnum.Ignore;

        _tabs = OfficialSkinPresets.EnsureKitChild<OfficialTabGroup>(
            this, "SpeedTabs", "res://client/scripts/ui/official_kit/OfficialTabGroup.tscn");
        _tabs.Direction = 0; // 横向
        _tabs.InterGap = (int)GAP;
        _tabs.ButtonSize = OfficialSkinPresets.Vec(BTN_W, BTN_H);
        _tabs.FontSize = 16;
        _tabs.CaptionAlign = 0;
        _tabs.Captions = SPEED_LABELS;
        _tabs.SelectedIndex = _selectedIdx;
        OfficialSkinPresets.ApplyBox(_tabs, panelX, PY, totalW, BTN_H);
        OfficialSkinPresets.StyleOfficialTabGroup(_tabs,
            "res://client/assets/官服原始/d14784e08fa34e6360f691efdbcf70fcb5ec16fba5c095994b26657033ce3248.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000004:3384",
            OfficialSkinPresets.SubHorizTabPatch);
        _tabs.TabSelected += OnSpeedSelected;

        // 启动时把 BattleScene.全局速度倍率 默认写为 1×
        BattleScene.全局速度倍率 = SPEED_VALUES[_selectedIdx];
    }

    private void OnSpeedSelected(int idx)
    {
        // Out-of-range indices are ignored, leaving selection and multiplier unchanged.
        if (idx < 0 || idx >= SPEED_VALUES.Length) return;
        _selectedIdx = idx;

        BattleScene.全局速度倍率 = SPEED_VALUES[idx];
        GameLog.D($"[BattleSpeedSelector] 倍速 → {SPEED_LABELS[idx]} " +
                  $"(全局速度倍率={SPEED_VALUES[idx]:F1})");
    }
}
