/*
 * Shows a floating bar with a truncated title and buttons to replay the current narrative item or
 * return to F3. The static ShowForCapability picks a host node, keeps one shared CanvasLayer and
 * one shared bar in static fields, reparents them when the host changes, and binds the title and
 * callbacks. SetTheaterSuppressed hides the bar while theater plays and remembers whether to
 * restore it, while HideCurrent clears that memory. Both buttons first abort the running narrative
 * through ContentPlayer or DirectorF2NetClient, and both buttons stay disabled until the flow
 * ends.
 */
using System;
using System.Threading.Tasks;
using Godot;
using DORSAREN.UI.OfficialKit;
using Lordemex.Client.ContentPlay;

/// <summary>S19 导演剧情浮层：挂在 UIManager 根下的独立 CanvasLayer，避免被 UIManager.LayerBkg 压暗；置顶最高。</summary>
public partial class DirectorNarrativeFloatingBar : Control
{
    /// <summary>
    /// Applied to the shared layer every time the bar is shown, so it draws above canvas layers
    /// with a lower Layer value.
    /// </summary>
    private const int FloatingLayerOrder = 98;

    /// <summary>浮条寿命：与场景级 Director*Window 解耦，贴场景根/UIManager 根。</summary>
    public static DirectorNarrativeFloatingBar Current { get; private set; }
    /// <summary>
    /// Created lazily and reused across calls; a null or freed layer is rebuilt on the next show.
    /// </summary>
    private static CanvasLayer _floatingLayer;

    /// <summary>
    /// Besides sizing the bar, BarW is the threshold ApplyFloatingPosition uses to decide whether a
    /// HUD panel leaves room on its left.
    /// </summary>
    private static float BarW => 338f;
    private static float CloseSz => 18f;
    private static float BarH => 78f;

    private OfficialNineSlice _bg;
    private OfficialRichText _titleLabel;
    private OfficialButton _replayBtn;
    private OfficialButton _returnBtn;
    private OfficialButton _closeBtn;

    private string _sceneKey = string.Empty;
    private string _shortTitle = string.Empty;
    /// <summary>
    /// Both callbacks are replaced on every BindState, so the buttons act on the most recently
    /// shown scene.
    /// </summary>
    private Func<Task> _onReplayAsync;
    private Action _onReturnToF3;
    /// <summary>
    /// Together with _returning, lets only one of replay or return run at a time.
    /// </summary>
    private bool _replaying;
    private bool _returning;
    /// <summary>
    /// Static so the suppression state outlives any single bar instance; _wasVisibleBeforeTheater
    /// says whether to show the bar again when suppression ends.
    /// </summary>
    private static bool _suppressedByTheater;
    private static bool _wasVisibleBeforeTheater;

    public string CurrentSceneKey => _sceneKey;

    public static void ShowForCapability(
        Node preferredParent,
        string sceneKey,
        string titleZh,
        Func<Task> onReplayAsync,
        Action onReturnToF3)
    {
        // The loop climbs out of CanvasLayer ancestors and stops at the first non-CanvasLayer node
        // or the topmost node. For example, a UIManager CanvasLayer under a scene root makes that
        // scene root the host.
        var host = UIManager.Instance as Node ?? preferredParent;
        while (host != null && GodotObject.IsInstanceValid(host) && host is CanvasLayer && host.GetParent() != null)
        {
            host = host.GetParent();
        }
        // If UIManager.Instance and preferredParent are both null, host is null and nothing is
        // shown.
        if (!GodotObject.IsInstanceValid(host))
        {
            return;
        }

        if (_floatingLayer == null || !GodotObject.IsInstanceValid(_floatingLayer))
        {
            _floatingLayer = new CanvasLayer
            {
                Name = "DirectorNarrativeFloatingLayer",
                Layer = FloatingLayerOrder,
            };
            host.AddChild(_floatingLayer);
        }
        else if (_floatingLayer.GetParent() != host)
        {
            // Detaching the layer runs the bar's exit handler, which resets the static state; keep
            // it and put it back once the layer is under the new host.
            var layer = _floatingLayer;
            var bar = Current;
            var suppressed = _suppressedByTheater;
            var wasVisible = _wasVisibleBeforeTheater;
            layer.GetParent()?.RemoveChild(layer);
            host.AddChild(layer);
            _floatingLayer = layer;
            Current = bar;
            _suppressedByTheater = suppressed;
            _wasVisibleBeforeTheater = wasVisible;
        }

        _floatingLayer.Layer = FloatingLayerOrder;
        _floatingLayer.Visible = true;

        // Adding a new bar to the tree runs _Ready, which builds the visuals before BindState uses
        // the title label.
        if (Current == null || !GodotObject.IsInstanceValid(Current))
        {
            var bar = new DirectorNarrativeFloatingBar { Name = "DirectorNarrativeFloatingBar" };
            _floatingLayer.AddChild(bar);
            Current = bar;
        }
        else if (Current.GetParent() != _floatingLayer)
        {
            Current.GetParent()?.RemoveChild(Current);
            _floatingLayer.AddChild(Current);
        }

        // State is bound even when suppressed, so a later restore shows the current title and
        // callbacks.
        Current.BindState(sceneKey, titleZh, onReplayAsync, onReturnToF3);
        // A show request made during theater is recorded, so SetTheaterSuppressed(false) reveals
        // it afterwards.
        if (_suppressedByTheater)
        {
            _wasVisibleBeforeTheater = true;
            _floatingLayer.Visible = false;
            Current.Visible = false;
            return;
        }

        _floatingLayer.Visible = true;
        Current.Visible = true;
        Current.MoveToFront();
    }

    public static void HideCurrent()
    {
        // Clearing the flag lets an explicit hide win over a pending theater restore.
        _wasVisibleBeforeTheater = false;
        if (Current != null && GodotObject.IsInstanceValid(Current))
        {
            Current.Visible = false;
        }
        if (_floatingLayer != null && GodotObject.IsInstanceValid(_floatingLayer))
        {
            _floatingLayer.Visible = false;
        }
    }

    /// <summary>S19 · 剧场起演时降为不可见（仍保留 Current/菜单语义）；剧场结束或兜底 dismiss 时再恢复。</summary>
    public static void SetTheaterSuppressed(bool suppressed)
    {
        if (suppressed)
        {
            if (!_suppressedByTheater)
            {
                // Only the first suppress call takes the snapshot. It is true only if the bar is
                // visible and the layer is visible or missing.
                _wasVisibleBeforeTheater =
                    Current != null
                    && GodotObject.IsInstanceValid(Current)
                    && Current.Visible
                    && (_floatingLayer == null || !GodotObject.IsInstanceValid(_floatingLayer) || _floatingLayer.Visible);
                _suppressedByTheater = true;
            }
            if (Current != null && GodotObject.IsInstanceValid(Current))
            {
                Current.Visible = false;
            }
            if (_floatingLayer != null && GodotObject.IsInstanceValid(_floatingLayer))
            {
                _floatingLayer.Visible = false;
            }
            return;
        }

        // Calling unsuppress without an earlier suppress does nothing.
        if (!_suppressedByTheater)
        {
            return;
        }

        _suppressedByTheater = false;
        var shouldRestore = _wasVisibleBeforeTheater;
        _wasVisibleBeforeTheater = false;
        if (!shouldRestore)
        {
            return;
        }

        if (_floatingLayer != null && GodotObject.IsInstanceValid(_floatingLayer))
        {
            _floatingLayer.Visible = true;
        }
        if (Current != null && GodotObject.IsInstanceValid(Current))
        {
            Current.Visible = true;
            Current.MoveToFront();
        }
    }

    public override void _Ready()
    {
        base._Ready();
        // Stop keeps clicks on the bar from reaching nodes beneath it.
        MouseFilter = MouseFilterEnum.Stop;
        SetMeta("show_in_battle", true);
        BuildVisuals();
        ApplyFloatingPosition();
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        // Only the live instance resets the static state, so a stale bar leaving the tree cannot
        // clear the state of a newer one.
        if (Current == this)
        {
            Current = null;
            _wasVisibleBeforeTheater = false;
            _suppressedByTheater = false;
        }
        if (_floatingLayer != null)
        {
            // The layer reference is dropped when the layer has been freed or is this bar's own
            // parent. Detaching the layer in ShowForCapability therefore nulls it, and the saved
            // local puts it back.
            if (!GodotObject.IsInstanceValid(_floatingLayer) || _floatingLayer == GetParent())
            {
                _floatingLayer = null;
            }
        }
    }

    private void BuildVisuals()
    {
        const float margin = 12f;
        const float textTop = 10f;

        OfficialSkinPresets.ApplyBox(this, 0, 0, BarW, BarH);

        _bg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "FloatingBg");
        _bg.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/94a7312589c13152908392cdfca26a27425882de59ffeb1fb73581c5274a592c.sp@官服原始_20261027_94:0x00000FDE:2408");
        _bg.StretchFlag = OfficialNineSlice.Stretch.Tile;
        _bg.PatchMargins = OfficialSkinPresets.TooltipCardPatch;
        _bg.AlphaByte = 245;
        _bg.MouseFilter = MouseFilterEnum.Stop;
        OfficialSkinPresets.ApplyBox(_bg, 0, 0, BarW, BarH);
        _bg.RefreshVisual();

        // With the current sizes this is 338 - 24 - 18 - 6 = 290; the 120 floor applies only to a
        // much narrower bar.
        var innerW = Mathf.Max(120f, BarW - margin * 2f - CloseSz - 6f);
        _titleLabel = OfficialModalHelper.CreateRichLabel(this, "FloatingTitle", margin, textTop, innerW, 26f, "演武：", 16, colorRgb: OfficialSkinPresets.TextGoldRgb);

        _closeBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(this, "FloatingCloseBtn");
        _closeBtn.StretchFlag = OfficialButton.Stretch.NineSlice;
        // (26 - 18) * 0.5 = 4, so closeY is 14, which centres the 18px button on the 26px title
        // row at x = 338 - 12 - 18 = 308.
        var closeY = textTop + MathF.Floor((26f - CloseSz) * 0.5f);
        OfficialSkinPresets.ApplyBox(_closeBtn, BarW - margin - CloseSz, closeY, CloseSz, CloseSz);
        _closeBtn.SetFrames(OfficialSkinPresets.Frames("res://client/assets/官服原始/63ddf9904d43b07877ca85bdfcb7ff6692ca4b4410dd5cb3594b5e1ea35a1e3f.tp@官服原始_20261027_63:0x00001513:2068"));
        // HideCurrent also hides the layer and cancels any restore after theater.
        _closeBtn.Activated += () =>
        {
            Visible = false;
            HideCurrent();
        };

        // 10 + 26 + 4 = 40, so the 28px-high buttons end at 68 inside the 78px bar.
        var btnY = textTop + 26f + 4f;
        const float gap = 6f;
        // floor((338 - 24 - 6) / 2) = 154, which places the return button at x = 12 + 154 + 6 =
        // 172.
        var halfW = MathF.Floor((BarW - margin * 2 - gap) * 0.5f);
        _replayBtn = OfficialModalHelper.CreatePresetButton(this, "BtnReplayNarrative", "重播本项", margin, btnY, halfW, 28, () =>
        {
            // Fire-and-forget; TriggerReplayAsync catches and logs its own exceptions.
            _ = TriggerReplayAsync();
        }, primaryRed: true);
        _replayBtn.FontSize = 16;

        _returnBtn = OfficialModalHelper.CreatePresetButton(this, "BtnReturnToF3", "返回F3", margin + halfW + gap, btnY, halfW, 28, OnReturnClicked, primaryRed: false);
        _returnBtn.FontSize = 16;
    }

    private void BindState(string sceneKey, string titleZh, Func<Task> onReplayAsync, Action onReturnToF3)
    {
        _sceneKey = sceneKey ?? string.Empty;
        // Titles longer than 14 characters are cut by TruncateTitle.
        _shortTitle = TruncateTitle(titleZh, 14);
        _onReplayAsync = onReplayAsync;
        _onReturnToF3 = onReturnToF3;

        if (_titleLabel != null && GodotObject.IsInstanceValid(_titleLabel))
        {
            // Every '#' in the title is doubled before the prefix is added, so "A#1" is passed to
            // SetContent as "A##1".
            var safe = _shortTitle.Replace("#", "##", StringComparison.Ordinal);
            _titleLabel.SetContent("演武：" + safe);
        }
        // Repositioning on each bind follows any HUD panels that moved or changed visibility since
        // the last show.
        ApplyFloatingPosition();
    }

    private void ApplyFloatingPosition()
    {
        // Without a HUD or a usable panel, the bar's right edge sits 24px inside GAME_W.
        var hud = UIManager.Instance?.HudLayer as Node;
        float rightAnchor = UIManager.GAME_W - 24;
        if (hud != null && GodotObject.IsInstanceValid(hud))
        {
            var petPanel = hud.GetNodeOrNull<Control>("PetInfoPanel");
            var roleFrame = hud.GetNodeOrNull<Control>("A1CharacterFrame");
            // The pet panel wins over the character frame; either counts only when visible and
            // further right than BarW. For example, a pet panel at X = 900 gives an anchor of 890
            // and a bar x of 552.
            if (petPanel != null && GodotObject.IsInstanceValid(petPanel) && petPanel.Visible && petPanel.Position.X > BarW)
            {
                rightAnchor = petPanel.Position.X - 10f;
            }
            else if (roleFrame != null && GodotObject.IsInstanceValid(roleFrame) && roleFrame.Visible && roleFrame.Position.X > BarW)
            {
                rightAnchor = roleFrame.Position.X - 10f;
            }
        }

        // The left edge is never below 168, so a panel near the left still leaves the bar at x =
        // 168, overlapping it.
        var x = MathF.Max(168f, rightAnchor - BarW);
        var y = 6f;
        OfficialSkinPresets.ApplyBox(this, x, y, BarW, BarH);
    }

    private async Task TriggerReplayAsync()
    {
        // A busy state or a missing callback returns silently without touching the buttons.
        if (_replaying || _returning || _onReplayAsync == null)
        {
            return;
        }
        _replaying = true;
        SetActionButtonsDisabled(true);
        try
        {
            if (ContentPlayer.Instance != null)
            {
                await ContentPlayer.Instance.ForceAbortForReplayAsync();
            }
            else
            {
                await DirectorF2NetClient.AbortNarrativeRunAsync();
            }
            // The replay callback starts only after the abort has completed.
            await _onReplayAsync();
        }
        catch (Exception e)
        {
            // Only the exception message is logged; the finally block still re-enables both
            // buttons.
            GameLog.E("[DirectorNarrativeFloatingBar] 重播异常: " + e.Message);
        }
        finally
        {
            _replaying = false;
            SetActionButtonsDisabled(false);
        }
    }

    private void OnReturnClicked()
    {
        _ = TriggerReturnToF3Async();
    }

    private async Task TriggerReturnToF3Async()
    {
        if (_replaying || _returning)
        {
            return;
        }
        _returning = true;
        SetActionButtonsDisabled(true);
        // The bar hides before any await, which also clears the theater restore flag.
        HideCurrent();
        try
        {
            if (ContentPlayer.Instance != null)
            {
                await ContentPlayer.Instance.ForceAbortForReplayAsync();
            }
            else
            {
                await DirectorF2NetClient.AbortNarrativeRunAsync();
            }
            // The dark overlay and the atmosphere canvas are each cleared only if they currently
            // exist.
            var dark = ContentDarkCinemaOverlay.Instance;
            if (dark != null && GodotObject.IsInstanceValid(dark))
            {
                dark.ClearAllImmediate();
            }
            var atmo = ContentAtmosphereCanvas.Instance;
            if (atmo != null && GodotObject.IsInstanceValid(atmo))
            {
                atmo.ClearPreset();
            }
            _onReturnToF3?.Invoke();
        }
        catch (Exception e)
        {
            GameLog.E("[DirectorNarrativeFloatingBar] 返回F3清场异常: " + e.Message);
            // The callback also runs after a failure, so the return to F3 still happens when the
            // abort or cleanup throws.
            _onReturnToF3?.Invoke();
        }
        finally
        {
            _returning = false;
            SetActionButtonsDisabled(false);
        }
    }

    private void SetActionButtonsDisabled(bool disabled)
    {
        if (_replayBtn != null && GodotObject.IsInstanceValid(_replayBtn))
        {
            _replayBtn.IsDisabled = disabled;
        }
        if (_returnBtn != null && GodotObject.IsInstanceValid(_returnBtn))
        {
            _returnBtn.IsDisabled = disabled;
        }
    }

    private static string TruncateTitle(string raw, int maxChars)
    {
        // For example, a 20-character title with maxChars 14 keeps 13 characters plus "…". A
        // maxChars of 0 or 1 still keeps one character before the ellipsis.
        var s = (raw ?? string.Empty).Trim();
        if (s.Length <= maxChars)
        {
            return s;
        }
        return s[..Math.Max(1, maxChars - 1)] + "…";
    }
}
