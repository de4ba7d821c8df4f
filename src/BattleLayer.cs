/*
 * Hosts a battle on a canvas layer. On entering the tree it takes layer 8, registers itself as the
 * static active instance, adds a background host with a chosen backdrop style, then adds the
 * battle scene and notifies the narrative banner HUD. The style comes from a QA override when one
 * is set, otherwise from a random draw over the official styles. On exit it notifies the HUD,
 * resets the cursor manager and releases the static instance.
 */
using System;
using System.Threading.Tasks;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.Client.Battle.UI;
using DORSAREN;

/// <summary>
/// 战斗层：承载战斗背景宿主与战斗内容。
/// </summary>
// res://client/scripts/Battle/BattleLayer.cs
public partial class BattleLayer : CanvasLayer
{
    /// <summary>
    /// Set in _Ready, so a newer layer replaces an older one; cleared in _ExitTree.
    /// </summary>
    private static BattleLayer? _activeInstance;

    /// <summary>QA：截图前注入；留空则用随机数抽签。</summary>
    private static int? _qaStyleOverride;

    private BattleBackgroundHost? _backgroundHost;

    public static BattleLayer? ActiveInstance
    {
        get
        {
            // Yields null once the registered node has been freed, not a disposed object.
            if (!GodotObject.IsInstanceValid(_activeInstance))
            {
                return null;
            }

            return _activeInstance;
        }
    }

    /// <summary>Harness：在打开战斗前强制写入官方背景样式索引；传 null 恢复随机抽签。</summary>
    public static void SetStyleOverrideForQa(int? index)
    {
        // Clamped into the style array's range; with 5 styles, 9 becomes 4 and -2 becomes 0.
        _qaStyleOverride = index is null
            ? null
            : Math.Clamp(index.Value, 0, BattleBackgroundHost.OfficialBackdropStyles.Length - 1);
    }

    public static int? GetStyleOverrideForQa() => _qaStyleOverride;

    /// <summary>背景样式索引：未注入 QA 时按 RNG 抽，否则用注入值。</summary>
    public static int PickBackdropStyleIndex(Random? rng = null)
    {
        if (_qaStyleOverride is int o)
        {
            return Math.Clamp(o, 0, BattleBackgroundHost.OfficialBackdropStyles.Length - 1);
        }

        rng ??= Random.Shared;
        // Next(n) returns 0 to n-1, so every official style can be drawn.
        return rng.Next(BattleBackgroundHost.OfficialBackdropStyles.Length);
    }

    public BattleBackgroundHost? BackgroundHost => _backgroundHost;

    /// <summary>
    /// These fallbacks apply while no background host exists, such as before _Ready.
    /// </summary>
    public int ActiveBackdropStyleIndex => _backgroundHost?.ActiveStyleIndex ?? 0;

    public OfficialBattleBackdropStyle ActiveBackdropStyle =>
        _backgroundHost?.ActiveStyle ?? BattleBackgroundHost.OfficialBackdropStyles[0];

    public int EffectiveMaskAlpha => _backgroundHost?.EffectiveMaskAlpha ?? 180;

    public override void _Ready()
    {
        Layer = 8;
        _activeInstance = this;
        _backgroundHost = new BattleBackgroundHost { Name = "BattleBackgroundHost" };
        AddChild(_backgroundHost);
        _backgroundHost.ApplyStyle(PickBackdropStyleIndex());

        var battle = new BattleScene { Name = "BattleContent" };
        AddChild(battle);
        BattleNarrativeRuleBannerHud.OnBattleEnter(this);
    }

    public bool ApplyBackdropStyleByIndex(int index) => _backgroundHost?.ApplyStyle(index) ?? false;

    public void SetNarrativeOverlayArbitration(int externalTintAlpha, float gradeStrength)
    {
        _backgroundHost?.SetExternalOverlayArbitration(externalTintAlpha, gradeStrength);
    }

    public async Task FadeIn()
    {
        if (_backgroundHost?.Overlay is not { } ov)
        {
            return;
        }

        // Only the alpha of this colour is used, as the tween target for the overlay's modulate.
        var target = OfficialKitAssets.Rgb(0x04104A, EffectiveMaskAlpha);
        var tween = CreateTween();
        _ = tween.TweenProperty(ov, "modulate:a", target.A, 0.30f);
        // Completes when the tween finishes; both fades return at once if there is no overlay.
        await ToSignal(tween, Tween.SignalName.Finished);
    }

    public async Task FadeOut()
    {
        if (_backgroundHost?.Overlay is not { } ov)
        {
            return;
        }

        var tween = CreateTween();
        _ = tween.TweenProperty(ov, "modulate:a", 0f, 0.25f);
        await ToSignal(tween, Tween.SignalName.Finished);
    }

    public override void _ExitTree()
    {
        BattleNarrativeRuleBannerHud.OnBattleExit();
        BattleCursorManager.Instance?.Reset();
        // Keeps an older layer that exits late from clearing a newer registered layer.
        if (ReferenceEquals(_activeInstance, this))
        {
            _activeInstance = null;
        }
    }
}
