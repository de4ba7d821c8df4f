/*
 * Shows a one-line banner near the top of the screen that plays queued messages one at a time.
 * Enqueue or the static Broadcast add entries to a bounded queue. When idle, ShowNext dequeues one
 * entry, turns its #-codes into color tags, restyles and repositions the shell, then runs a tween
 * that fades in, holds, fades out and calls ShowNext again. That self-chaining tween is the
 * playback loop, and it ends by hiding the shell once the queue is empty. BuildBanner in _Ready
 * must run before anything displays, so earlier messages wait in the queue.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DORSAREN.UI.OfficialKit;
using Godot;

public partial class OfficialTopRumorBanner : Control
{
    /// <summary>
    /// Two-character codes mapped to RGB for the dark shell, used when lightBackground is false; #W
    /// and #K give the same color.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> SysMsgTipsColorMap = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["#G"] = 0x6DF33A,
        ["#W"] = 0xFFFFFF,
        ["#K"] = 0xFFFFFF,
        ["#B"] = 0x72A3FF,
        ["#Y"] = 0xFFFF01,
        ["#R"] = 0xF81D1D,
    };

    /// <summary>
    /// Counterpart of the map above, used when lightBackground is true.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> SysMsgPcColorMap = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["#G"] = 0x008100,
        ["#W"] = 0x121423,
        ["#K"] = 0x121423,
        ["#B"] = 0x0000FF,
        ["#Y"] = 0xFFFF01,
        ["#R"] = 0xFF0000,
    };

    public readonly record struct RumorEntry(string RawText, bool LightBackground);

    public const float ShowTimeSec = 8f;
    public const float PerMinShowTimeSec = 3f;
    /// <summary>
    /// Read by Enqueue, which treats values below 1 as 1.
    /// </summary>
    public int MaxQueueCapacity { get; set; } = 20;
    public const int MaxQueueSize = 20;

    private const float FadeInSec = 0.2f;
    private const float FadeOutSec = 0.35f;

    private readonly Queue<RumorEntry> _queue = new();
    private OfficialNineSlice _shell;
    private OfficialRichText _label;
    private Tween _activeTween;
    private bool _showing;
    private string _currentRawText = string.Empty;
    private string _currentFormattedText = string.Empty;

    public static OfficialTopRumorBanner Instance { get; private set; }
    public int QueuedCount => _queue.Count;
    public bool IsShowing => _showing;
    public string CurrentRawText => _currentRawText;
    public string CurrentFormattedText => _currentFormattedText;

    /// <summary>
    /// Returns false when no banner instance is registered or when Enqueue rejects a blank message.
    /// </summary>
    public static bool Broadcast(string message, bool lightBackground = false)
        => Instance?.Enqueue(message, lightBackground) == true;

    /// <summary>
    /// Scans for '#' plus one character: "#Rhi#n ok" on a dark background becomes
    /// ColorTag(0xF81D1D) + "hi" + ColorTag(0xFFFFFF) + " ok". A trailing lone '#' is copied as is.
    /// </summary>
    public static string TranslateSysMsgColors(string rawText, bool lightBackground = false)
    {
        if (string.IsNullOrWhiteSpace(rawText))
            return string.Empty;

        var colorMap = lightBackground ? SysMsgPcColorMap : SysMsgTipsColorMap;
        var defaultColor = lightBackground ? 0x121423 : 0xFFFFFF;
        // CRLF is replaced before the single characters so it becomes one space, not two.
        var src = rawText.Trim().Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
        var sb = new StringBuilder(src.Length + 24);

        for (var i = 0; i < src.Length; i++)
        {
            if (src[i] != '#' || i + 1 >= src.Length)
            {
                sb.Append(src[i]);
                continue;
            }

            var code = src[i + 1];
            if (code == 'r')
            {
                sb.Append(' ');
                i++;
                continue;
            }

            // #n and #D reset to the default color for the chosen background instead of looking up
            // a map entry.
            if (code == 'n' || code == 'D')
            {
                sb.Append(OfficialSkinPresets.ColorTag(defaultColor));
                i++;
                continue;
            }

            var prefix = $"#{code}";
            if (colorMap.TryGetValue(prefix, out var rgb))
            {
                sb.Append(OfficialSkinPresets.ColorTag(rgb));
                i++;
                continue;
            }

            // For an unknown code only the '#' is copied here; the following character is copied
            // by the next iteration as ordinary text.
            sb.Append(src[i]);
        }

        return sb.ToString();
    }

    public override void _Ready()
    {
        // The most recently readied banner becomes the target of Broadcast.
        Instance = this;
        MouseFilter = MouseFilterEnum.Ignore;
        AnchorLeft = 0f;
        AnchorTop = 0f;
        AnchorRight = 1f;
        AnchorBottom = 1f;
        SetMeta("world_input_surface", true);
        SetMeta("show_in_battle", true);
        BuildBanner();
        // Starts playback of messages that were enqueued before the shell existed.
        if (_queue.Count > 0 && !_showing)
            ShowNext();
    }

    public override void _ExitTree()
    {
        KillActiveTween();
        // Clears the static reference only if it still points here, so a newer banner stays
        // registered.
        if (ReferenceEquals(Instance, this))
            Instance = null;
        base._ExitTree();
    }

    public void RepositionForViewport()
    {
        if (_shell == null || !GodotObject.IsInstanceValid(_shell))
            return;

        var width = ResolveBannerWidth();
        var height = 32f;
        // Centers the banner: with a GAME_W of 960, the width is 612 and x = round(348 * 0.5) =
        // 174.
        var x = Mathf.Round((UIManager.GAME_W - width) * 0.5f);
        var y = 6f;
        OfficialSkinPresets.ApplyBox(_shell, x, y, width, height);
        if (_label != null && GodotObject.IsInstanceValid(_label))
        {
            var padding = 24f;
            // Insets the label 24 px on each side but keeps it at least 120 px wide.
            OfficialSkinPresets.ApplyBox(_label, padding, 0f, MathF.Max(120f, width - padding * 2f), height);
            _label.BoundHeight = height;
            _label.RefreshText();
        }
    }

    public bool Enqueue(string rawMessage, bool lightBackground = false)
    {
        if (string.IsNullOrWhiteSpace(rawMessage))
            return false;

        var maxQueue = Math.Max(1, MaxQueueCapacity);
        // When the queue is full, the oldest entries are dropped: at capacity 20 with 20 queued,
        // one is dequeued before the new one is added.
        while (_queue.Count >= maxQueue)
            _queue.Dequeue();

        _queue.Enqueue(new RumorEntry(rawMessage.Trim(), lightBackground));
        // While a message is showing, the running tween chain picks up the new entry, so playback
        // is not restarted here.
        if (!_showing && _shell != null && GodotObject.IsInstanceValid(_shell))
            ShowNext();
        return true;
    }

    public void ClearQueue()
    {
        _queue.Clear();
        KillActiveTween();
        // After the tween is killed, no ShowNext callback will fire, so the state is reset by
        // hand.
        _showing = false;
        _currentRawText = string.Empty;
        _currentFormattedText = string.Empty;
        if (_shell != null && GodotObject.IsInstanceValid(_shell))
            _shell.Visible = false;
    }

    private void BuildBanner()
    {
        var width = ResolveBannerWidth();
        var height = 32f;
        var x = Mathf.Round((UIManager.GAME_W - width) * 0.5f);
        var y = 6f;
        // The shell starts hidden and is only shown by ShowNext.
        _shell = OfficialModalHelper.CreateSolidContainer(
            this,
            "RumorBannerShell",
            x,
            y,
            width,
            height,
            OfficialSolidContainerStyle.DarkDialog,
            false);
        _shell.SetMeta("world_input_surface", true);
        _shell.Visible = false;

        var padding = 24f;
        _label = OfficialModalHelper.CreateRichLabel(
            _shell,
            "RumorBannerText",
            padding,
            0f,
            MathF.Max(120f, width - padding * 2f),
            height,
            string.Empty,
            16,
            1,
            true,
            0xFFFFFF,
            1);
        _label.MouseFilter = MouseFilterEnum.Ignore;
    }

    private void ShowNext()
    {
        if (_shell == null || !GodotObject.IsInstanceValid(_shell))
            return;
        if (_queue.Count == 0)
        {
            _showing = false;
            _currentRawText = string.Empty;
            _currentFormattedText = string.Empty;
            _shell.Visible = false;
            return;
        }

        _showing = true;
        var entry = _queue.Dequeue();
        _currentRawText = entry.RawText;
        _currentFormattedText = TranslateSysMsgColors(entry.RawText, entry.LightBackground);
        ApplyShellTheme(entry.LightBackground);
        RepositionForViewport();

        if (_label != null && GodotObject.IsInstanceValid(_label))
        {
            // The light background uses dark text without an edge; the dark background uses white
            // text with an edge of 1.
            _label.DefaultColorRgb = entry.LightBackground ? 0x121423 : 0xFFFFFF;
            _label.EdgeLen = entry.LightBackground ? 0 : 1;
            _label.SetContent(_currentFormattedText);
        }

        // The count is checked after the dequeue, so the hold is 3 s when more messages are
        // waiting and 8 s otherwise, giving 3.55 s or 8.55 s on screen with the fades.
        var holdSec = _queue.Count > 0 ? PerMinShowTimeSec : ShowTimeSec;
        // Killing any previous tween keeps a second fade chain and its ShowNext callback from
        // running alongside this one.
        KillActiveTween();
        _shell.Visible = true;
        // Alpha starts at 0 so the first tween step fades in from invisible.
        _shell.Modulate = OfficialKitAssets.Rgb(0xFFFFFF, 0);
        _activeTween = CreateTween();
        _activeTween.TweenProperty(_shell, "modulate:a", 1f, FadeInSec);
        _activeTween.TweenInterval(holdSec);
        _activeTween.TweenProperty(_shell, "modulate:a", 0f, FadeOutSec);
        // Re-entering ShowNext either shows the next entry or hides the shell when the queue is
        // empty.
        _activeTween.TweenCallback(Callable.From(ShowNext));
    }

    private void ApplyShellTheme(bool lightBackground)
    {
        if (_shell == null || !GodotObject.IsInstanceValid(_shell))
            return;

        if (lightBackground)
        {
            _shell.FramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/f0ae16992ddcb6405dcd18e2fe585373e314a18b570629f554deb39202176505.tp@官服原始_20261027_f0:0x00001025:2084");
            _shell.PatchMargins = OfficialSkinPresets.LightPanelPatch;
        }
        else
        {
            _shell.FramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/经典风格/官服新版经典/dialog_hd19/img_对话框_bg2.tcp");
            _shell.PatchMargins = OfficialSkinPresets.SolidDarkDialogPatch;
        }

        // Forces the frame fully opaque; visibility fading is handled through Modulate instead.
        _shell.AlphaByte = 255;
        _shell.RefreshVisual();
    }

    private static float ResolveBannerWidth()
    {
        // Reserves 348 px of the screen width and clamps the result to 350–620, so a GAME_W of
        // 1280 gives 932, which is capped to 620.
        var available = UIManager.GAME_W - 300f - 48f;
        const float max = 620f;
        const float min = 350f;
        return Mathf.Clamp(available, min, max);
    }

    private void KillActiveTween()
    {
        if (_activeTween != null && GodotObject.IsInstanceValid(_activeTween))
            _activeTween.Kill();
        // Cleared even when the tween was already invalid, so later checks see no active tween.
        _activeTween = null;
    }
}
