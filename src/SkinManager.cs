/*
 * Holds the HUD skin as a scene-tree singleton and broadcasts it through the SkinChanged signal,
 * which carries the enum's integer value. Every entry point resolves to 经典: Parse and NameOf
 * return fixed values, InitFromStore only logs the stored account value, and SetSkin drops any
 * other skin before it would emit and report to the server.
 */
using Godot;
using DORSAREN.Autoload;

/// <summary>
/// 皮肤系统权威入口。
///
/// 职责：
///   - 维护当前选定皮肤 + 变更广播（订阅 SkinChanged 自行应用染色）
///   - 切换请求上报服务端
///
/// 当前仅保留经典皮肤，其余取值已停用。
/// </summary>
public partial class SkinManager : Node
{
    public enum HudSkin
    {
        经典 = 1,
        [System.Obsolete("PM 2026-11-15 永久裁决仅保留经典皮肤，已停止多皮肤切换。")]
        水晶 = 2,
        [System.Obsolete("PM 2026-11-15 永久裁决仅保留经典皮肤，已停止多皮肤切换。")]
        冷风 = 3,
        [System.Obsolete("PM 2026-11-15 永久裁决仅保留经典皮肤，已停止多皮肤切换。")]
        暖风 = 4,
        [System.Obsolete("PM 2026-11-15 永久裁决仅保留经典皮肤，已停止多皮肤切换。")]
        国韵 = 5,
        [System.Obsolete("PM 2026-11-15 永久裁决仅保留经典皮肤，已停止多皮肤切换。")]
        雅致 = 6,
    }

    public static SkinManager Instance { get; private set; }

    /// <summary>
    /// Instance is cleared on exit only if it still points to this node, so a replacement that
    /// already entered the tree is not wiped.
    /// </summary>
    public override void _EnterTree() => Instance = this;
    public override void _ExitTree() { if (Instance == this) Instance = null; }

    public HudSkin Current { get; private set; } = HudSkin.经典;
    /// <summary>可选皮肤列表：仅保留经典。</summary>
    public static readonly HudSkin[] All = new[] { HudSkin.经典 };

    [Signal] public delegate void SkinChangedEventHandler(int skin);

    /// <summary>
    /// The argument is never read, so any name, including null, yields 经典.
    /// </summary>
    public static HudSkin Parse(string name) => HudSkin.经典;

    public static string NameOf(HudSkin skin) => "经典";

    /// <summary>登录后读取账号皮肤字段；任何取值一律解为经典。</summary>
    public void InitFromStore()
    {
        var raw = ClientStore.Instance?.HudSkin;
        Current = HudSkin.经典;
        GameLog.D($"[SkinManager] InitFromStore · 账号皮肤='{raw}' → Current={Current}({(int)Current})");
        // Emits even though the value is fixed, so subscribers receive the initial value once
        // after login.
        EmitSignal(SignalName.SkinChanged, (int)Current);
    }

    /// <summary>
    /// 切换皮肤并上报服务端。仅接受经典皮肤；已是经典时不做任何变更。
    /// </summary>
    public void SetSkin(HudSkin skin)
    {
        // Other skins are logged and dropped, and a request equal to Current is skipped, so the
        // signal and server report only follow an actual change.
        if (skin != HudSkin.经典)
        {
            GameLog.D($"[SkinManager] SetSkin · 已锁定唯一经典皮肤，忽略切换请求 {skin}");
            return;
        }
        if (Current == HudSkin.经典)
        {
            GameLog.D($"[SkinManager] SetSkin · 已是 {Current} · 跳过");
            return;
        }
        Current = HudSkin.经典;
        GameLog.D($"[SkinManager] SetSkin · 锁定 {Current}({(int)Current}) · emit + 上报服务端");
        EmitSignal(SignalName.SkinChanged, (int)Current);
        DORSAREN.Net.CharacterOpsClient.SetHudSkinAsync(NameOf(HudSkin.经典));
    }
}
