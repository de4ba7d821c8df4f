/*
 * Shows one combo counter on its own canvas layer, created on demand under the scene root by the
 * static Show and SetValueImmediate entry points and tracked in a static field that _ExitTree
 * clears. Show goes through Apply, which moves the panel, lays out the digits, restarts the bounce
 * and starts the next spark group. SetValueImmediate goes through ApplyImmediate, which changes
 * the number without bounce or sparks. _Process then advances the background loop, the bounce
 * scale, the one-shot spark clips and, after a zero combo, a fade that ends in ResetHidden.
 */
using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// 九黎城血战官服连击 UI — BG/数字位图动画.
/// BG: 12fps 鼓点, 数字: 弹跳(1.2→1.0, 0.12s), 火花散落(18fps), 淡出(0.2s).
/// </summary>
public partial class JiuLiComboDisplay : CanvasLayer
{
    /// <summary>
    /// The single live display; when null or freed, the next Show or SetValueImmediate builds a
    /// fresh instance.
    /// </summary>
    private static JiuLiComboDisplay _current;

    /// <summary>当前连击数(未弹出时为 0)。</summary>
    public static int CurrentCombo => _current != null && GodotObject.IsInstanceValid(_current) ? _current._currentCombo : 0;

    /// <summary>连击 UI 是否正在显示.</summary>
    public static bool IsShowing => _current != null && GodotObject.IsInstanceValid(_current) && _current.Visible;

    /// <summary>展示 combo UI;目标节点须在同一场景树.</summary>
    public static void Show(Node anyInTree, int combo)
    {
        // GetTree is only usable on a node inside the tree, so any other node makes the call do
        // nothing.
        if (anyInTree == null || !GodotObject.IsInstanceValid(anyInTree) || !anyInTree.IsInsideTree())
            return;

        if (_current == null || !GodotObject.IsInstanceValid(_current))
        {
            _current = new JiuLiComboDisplay();
            // Adding to a node already inside the tree runs _Ready during AddChild, so the panel
            // sprites exist before Apply uses them on the next line.
            anyInTree.GetTree().Root.AddChild(_current);
        }

        _current.Apply(combo);
    }

    /// <summary>状态扩展 UI 等同步入口：可见且 count&gt;0 时展示，否则隐藏.</summary>
    public static void SetValueImmediate(int count, bool visible)
        => SetValueImmediate(null, count, visible);

    /// <summary>
    /// Unlike Show, this accepts a null or detached node and falls back to the main loop's root;
    /// hiding needs no node at all.
    /// </summary>
    public static void SetValueImmediate(Node anyInTree, int count, bool visible)
    {
        // This path hides at once, without the fade that Apply plays for a zero combo.
        if (!visible || count <= 0)
        {
            HideNow();
            return;
        }
        if (_current == null || !GodotObject.IsInstanceValid(_current))
        {
            Node root = ResolveSceneRoot(anyInTree);
            if (root == null) return;
            _current = new JiuLiComboDisplay();
            root.AddChild(_current);
        }
        _current.ApplyImmediate(count, true);
    }

    public static void HideNow()
    {
        if (_current != null && GodotObject.IsInstanceValid(_current))
            _current.ResetHidden();
    }

    public override void _ExitTree()
    {
        // Only the registered instance clears the field, so a stale instance leaving the tree
        // cannot drop a newer one.
        if (_current == this)
            _current = null;
    }

    /// <summary>
    /// Returns the given node's tree root first, then the running SceneTree's root, or null when
    /// neither is available.
    /// </summary>
    private static Node ResolveSceneRoot(Node anyInTree)
    {
        if (anyInTree != null && GodotObject.IsInstanceValid(anyInTree) && anyInTree.IsInsideTree())
            return anyInTree.GetTree().Root;
        if (Engine.GetMainLoop() is SceneTree st && st.Root != null && GodotObject.IsInstanceValid(st.Root))
            return st.Root;
        return null;
    }

    // ── UI placement ─────────────────────────────
    private const int ComboLayer = 58;

    /// <summary>
    /// Panel coordinates below are in this unscaled 450x200 space; the whole panel is drawn at half
    /// size through PanelScale.
    /// </summary>
    private const float PanelWidth = 450f;
    private const float PanelHeight = 200f;
    private const float PanelScale = 0.5f;
    private const float TopOffset = 80f;
    private const float RightMargin = 20f;

    private Node2D _panel;
    private Sprite2D _bg;
    private Node2D _numberGroup;
    private Sprite2D _textSprite;
    private readonly List<Sprite2D> _digitSprites = new List<Sprite2D>();
    /// <summary>
    /// One sprite per spec; every SparkGroups entry holds exactly three specs so index i lines up
    /// with these sprites.
    /// </summary>
    private readonly Sprite2D[] _sparkSprites = new Sprite2D[3];

    // ── assets ────────────────────────────────
    private static Texture2D[] _bgFrames = Array.Empty<Texture2D>();
    private static Texture2D _textTex;
    private static readonly Texture2D[] _digitTex = new Texture2D[10];
    /// <summary>
    /// Row index is SparkSpec.Kind (0..2); a row stays empty when its asset failed to load.
    /// </summary>
    private static readonly Texture2D[][] _sparkFrames = new Texture2D[3][];
    /// <summary>
    /// Set before loading starts, so failed assets are not retried on later calls.
    /// </summary>
    private static bool _loaded;

    // ── state ───────────────────────────────────
    private double _bgElapsed;
    private double _sparkElapsed;
    private double _bounceElapsed;
    private double _fadeElapsed;
    private bool _sparkActive;
    private bool _fading;
    private int _currentCombo;
    /// <summary>
    /// Starting at -1 makes the first Apply advance to group 0.
    /// </summary>
    private int _sparkGroupIndex = -1;
    private int _activeSparkGroup;

    private const float BgFps = 12f;
    private const float SparkFps = 18f;
    private const float BounceDuration = 0.12f;
    private const float FadeDuration = 0.20f;

    /// <summary>
    /// Kind picks the _sparkFrames row, X and Y are in panel space, and a negative scale mirrors
    /// that axis.
    /// </summary>
    private readonly record struct SparkSpec(
        int Kind,    // 0=大 1=中 2=小
        float X,
        float Y,
        float RotDeg,
        float ScaleX,
        float ScaleY);

    /// <summary>
    /// Four groups used in turn by Apply; each must keep three entries, since both Apply and
    /// _Process index specs[i] for every spark sprite.
    /// </summary>
    private static readonly SparkSpec[][] SparkGroups = new[]
    {
        new[]
        {
            new SparkSpec { Kind = 1, X = 92, Y = 174, RotDeg = -58, ScaleX = 1f, ScaleY = 1f },
            new SparkSpec { Kind = 1, X = 49, Y = 68, RotDeg = 40, ScaleX = 0.5f, ScaleY = 0.5f },
            new SparkSpec { Kind = 1, X = 379, Y = 103, RotDeg = -132, ScaleX = 0.8f, ScaleY = 0.8f },
        },
        new[]
        {
            new SparkSpec { Kind = 2, X = 53, Y = 171, RotDeg = -42, ScaleX = 1.5f, ScaleY = 1.5f },
            new SparkSpec { Kind = 2, X = 360, Y = 105, RotDeg = 141, ScaleX = 1.5f, ScaleY = -1.5f },
            new SparkSpec { Kind = 2, X = 368, Y = 169, RotDeg = 233, ScaleX = 2f, ScaleY = 2f },
        },
        new[]
        {
            new SparkSpec { Kind = 0, X = 270, Y = 111, RotDeg = 28, ScaleX = 1f, ScaleY = 1f },
            new SparkSpec { Kind = 1, X = 46, Y = 69, RotDeg = 40, ScaleX = 0.5f, ScaleY = 0.5f },
            new SparkSpec { Kind = 2, X = 356, Y = 82, RotDeg = 188, ScaleX = 1.5f, ScaleY = -1.5f },
        },
        new[]
        {
            new SparkSpec { Kind = 2, X = 330, Y = 162, RotDeg = 158, ScaleX = 1.5f, ScaleY = -1.5f },
            new SparkSpec { Kind = 1, X = 382, Y = 110, RotDeg = 22, ScaleX = -1f, ScaleY = 1f },
            new SparkSpec { Kind = 1, X = 38, Y = 114, RotDeg = 21, ScaleX = 1f, ScaleY = 1f },
        },
    };

    /// <summary>
    /// Builds the node tree in code; the number group sits at (225, 100), the centre of the 450x200
    /// panel, so digits scale about that point during the bounce.
    /// </summary>
    public override void _Ready()
    {
        Layer = ComboLayer;

        _panel = new Node2D { Scale = new Vector2(PanelScale, PanelScale) };
        AddChild(_panel);

        _bg = new Sprite2D { Centered = false, Position = new Vector2(37f, 33f), RotationDegrees = 5f };
        _panel.AddChild(_bg);

        _numberGroup = new Node2D { Position = new Vector2(225f, 100f) };
        _panel.AddChild(_numberGroup);

        _textSprite = new Sprite2D { Centered = true };
        _numberGroup.AddChild(_textSprite);

        for (int i = 0; i < _sparkSprites.Length; i++)
        {
            _sparkSprites[i] = new Sprite2D { Centered = true, Visible = false };
            _panel.AddChild(_sparkSprites[i]);
        }

        EnsureLoaded();
        if (_textTex != null)
            _textSprite.Texture = _textTex;
        if (_bgFrames.Length > 0)
            _bg.Texture = _bgFrames[0];

        // Stays hidden until the first Apply or ApplyImmediate with a positive count.
        Visible = false;
    }

    public override void _Process(double delta)
    {
        // Every timer freezes while hidden; ResetHidden and Apply reset them before the next
        // showing.
        if (!Visible)
            return;

        // BG drum animation (12fps), cycles all frames.
        if (_bgFrames.Length > 1)
        {
            _bgElapsed += delta;
            // The frame comes from total elapsed time, not from per-frame steps: after 0.5 s at 12
            // fps that is frame 6, wrapped to 2 for a four-frame loop.
            int i = (int)(_bgElapsed * BgFps) % _bgFrames.Length;
            _bg.Texture = _bgFrames[i];
        }

        // Number bounce: scale 1.2 → 1.0 over 0.12s
        if (_bounceElapsed < BounceDuration)
        {
            // Clamping lets t reach exactly 1, so the scale lands on 1.0; at 0.06 s, t is 0.5 and
            // the scale is 1.1.
            _bounceElapsed = Math.Min(BounceDuration, _bounceElapsed + delta);
            float t = (float)(_bounceElapsed / BounceDuration);
            float s = Mathf.Lerp(1.2f, 1.0f, t);
            _numberGroup.Scale = new Vector2(s, s);
        }

        // Spark scattering animation (18fps, plays once)
        if (_sparkActive)
        {
            _sparkElapsed += delta;
            var specs = SparkGroups[_activeSparkGroup];
            bool any = false;
            for (int i = 0; i < _sparkSprites.Length; i++)
            {
                var spec = specs[i];
                var frames = _sparkFrames[spec.Kind];
                // All three sprites share one frame index, so a sprite whose clip has fewer frames
                // hides first while the others keep playing.
                int fi = (int)(_sparkElapsed * SparkFps);
                if (frames.Length > 0 && fi < frames.Length)
                {
                    _sparkSprites[i].Texture = frames[fi];
                    _sparkSprites[i].Visible = true;
                    any = true;
                }
                else
                {
                    _sparkSprites[i].Visible = false;
                }
            }
            // The spark animation stops once every sprite has run past its clip.
            _sparkActive = any;
        }

        // Fade-out at combo end
        if (_fading)
        {
            _fadeElapsed += delta;
            // Alpha falls linearly, 0.5 at 0.1 s; the clamp keeps a large delta from pushing it
            // below zero before ResetHidden runs.
            float alpha = Mathf.Clamp(1f - (float)(_fadeElapsed / FadeDuration), 0f, 1f);
            _panel.Modulate = new Color(1f, 1f, 1f, alpha);
            if (_fadeElapsed >= FadeDuration)
                ResetHidden();
        }
    }

    /// <summary>
    /// Returns to the idle state; the validity checks let this run even after child nodes were
    /// freed.
    /// </summary>
    private void ResetHidden()
    {
        _currentCombo = 0;
        _fading = false;
        _fadeElapsed = 0;
        _sparkActive = false;
        _sparkElapsed = 0;
        // A bounce timer already at its end makes _Process skip the bounce branch.
        _bounceElapsed = BounceDuration; // skip bounce on hide
        if (IsInstanceValid(_numberGroup))
            _numberGroup.Scale = Vector2.One;
        for (int i = 0; i < _sparkSprites.Length; i++)
        {
            if (IsInstanceValid(_sparkSprites[i]))
                _sparkSprites[i].Visible = false;
        }
        foreach (var sp in _digitSprites)
        {
            if (IsInstanceValid(sp))
                sp.Visible = false;
        }
        if (IsInstanceValid(_panel))
            _panel.Modulate = Colors.White;
        Visible = false;
    }

    private void UpdatePanelPosition()
    {
        // A missing viewport gives 0 here, which selects the fallback width below.
        float vpW = GetViewport()?.GetVisibleRect().Size.X ?? 0f;
        // Use GAME_W as fallback so the UI never pops to left when viewport is unavailable.
        float vw = vpW > 1f
            ? (UIManager.GAME_W > 0 ? MathF.Min(UIManager.GAME_W, vpW) : vpW)
            : UIManager.GAME_W;

        // Uses the texture's unscaled width against the scaled panel; with vw 1280 and width 225
        // the x is 1280 - 225 - 20 = 1035, never less than 8.
        float panelW = _bg?.Texture != null ? _bg.Texture.GetWidth() : 225f;
        _panel.Position = new Vector2(MathF.Max(8f, vw - panelW - RightMargin), TopOffset);
    }

    /// <summary>
    /// A positive combo shows the panel and replays bounce and sparks; zero or less starts the fade
    /// when visible, or resets when hidden.
    /// </summary>
    private void Apply(int combo)
    {
        EnsureLoaded();
        if (combo <= 0)
        {
            _currentCombo = 0;
            // combo=0: finish the fade-out instead of hiding immediately.
            if (Visible && !_fading)
            {
                // The !_fading check above keeps repeated zero calls from restarting a fade
                // already in progress.
                _fading = true;
                _fadeElapsed = 0;
            }
            else if (!Visible)
            {
                ResetHidden();
            }
            return;
        }

        UpdatePanelPosition();
        _currentCombo = combo;
        // A new hit during a fade cancels it and restores full opacity.
        _fading = false;
        _fadeElapsed = 0;
        _panel.Modulate = Colors.White;

        // The drum loop restarts only when the panel appears, so consecutive hits keep its timing
        // running.
        if (!Visible)
            _bgElapsed = 0;
        Visible = true;
        if (_bgFrames.Length > 0)
            _bg.Texture = _bgFrames[0];

        _textSprite.Texture = _textTex;
        LayoutDigits(combo);

        _bounceElapsed = 0;
        _numberGroup.Scale = new Vector2(1.2f, 1.2f);

        // Spark group rotates on each update (0→1→2→3)
        _sparkGroupIndex = (_sparkGroupIndex + 1) % SparkGroups.Length;
        // _Process reads _activeSparkGroup, so it keeps the group chosen here while
        // _sparkGroupIndex moves on.
        _activeSparkGroup = _sparkGroupIndex;
        _sparkElapsed = 0;
        _sparkActive = true;
        var specs = SparkGroups[_activeSparkGroup];
        for (int i = 0; i < 3; i++)
        {
            var spec = specs[i];
            var frames = _sparkFrames[spec.Kind];
            _sparkSprites[i].Position = new Vector2(spec.X, spec.Y);
            _sparkSprites[i].RotationDegrees = spec.RotDeg;
            _sparkSprites[i].Scale = new Vector2(spec.ScaleX, spec.ScaleY);
            // A spark kind with no loaded frames stays hidden here and in _Process.
            _sparkSprites[i].Texture = frames.Length > 0 ? frames[0] : null;
            _sparkSprites[i].Visible = frames.Length > 0;
        }
    }

    /// <summary>无弹跳/火花重播 — 用于能量变更时刷新数值.</summary>
    private void ApplyImmediate(int count, bool visible)
    {
        EnsureLoaded();
        if (!visible || count <= 0) { ResetHidden(); return; }

        // Mirrors Apply, but ends with the bounce finished and sparks off so a value refresh does
        // not replay effects.
        UpdatePanelPosition();
        _currentCombo = count;
        _fading = false;
        _fadeElapsed = 0;
        _panel.Modulate = Colors.White;

        if (!Visible) _bgElapsed = 0;
        Visible = true;
        if (_bgFrames.Length > 0)
            _bg.Texture = _bgFrames[0];

        _textSprite.Texture = _textTex;
        LayoutDigits(count);

        _bounceElapsed = BounceDuration;          // skip bounce
        _numberGroup.Scale = Vector2.One;

        // Skip spark replay — force inactive
        _sparkActive = false;
        _sparkElapsed = 0;
        for (int i = 0; i < _sparkSprites.Length; i++)
        {
            if (IsInstanceValid(_sparkSprites[i]))
                _sparkSprites[i].Visible = false;
        }
    }

    /// <summary>
    /// Digit sprites are created on demand and never removed; all are hidden first so a shorter
    /// number leaves no old digits visible.
    /// </summary>
    private void LayoutDigits(int combo)
    {
        string str = combo.ToString();

        while (_digitSprites.Count < str.Length)
        {
            var sp = new Sprite2D { Centered = true, Visible = false };
            _numberGroup.AddChild(sp);
            _digitSprites.Add(sp);
        }
        foreach (var sp in _digitSprites)
            sp.Visible = false;

        // One and two digits use fixed offsets; longer numbers step 75 apart from -185, so 123
        // puts digits at -185, -110 and -35.
        if (str.Length == 1)
        {
            _textSprite.Position = new Vector2(16f, 0f);
            PlaceDigit(0, str[0], -91f, -2f);
        }
        else if (str.Length == 2)
        {
            _textSprite.Position = new Vector2(35f, 0f);
            PlaceDigit(0, str[0], -145f, -2f);
            PlaceDigit(1, str[1], -66f, -2f);
        }
        else
        {
            _textSprite.Position = new Vector2(60f, 0f);
            float start = -185f;
            for (int i = 0; i < str.Length; i++)
                PlaceDigit(i, str[i], start + (i * 75f), -2f);
        }
    }

    private void PlaceDigit(int index, char ch, float x, float y)
    {
        // A character outside 0..9, or a digit whose texture failed to load, leaves its slot
        // hidden.
        int v = ch - '0';
        Texture2D tex = (v >= 0 && v <= 9) ? _digitTex[v] : null;
        if (tex == null) return;
        var sp = _digitSprites[index];
        sp.Texture = tex;
        sp.Position = new Vector2(x, y);
        sp.Visible = true;
    }

    /// <summary>
    /// Loads once per process into static arrays shared by every instance.
    /// </summary>
    private static void EnsureLoaded()
    {
        if (_loaded)
            return;
        _loaded = true;

        _bgFrames = LoadClipTextures("官服九黎连击/底板.was");
        _textTex = FirstFrame(LoadClipTextures("官服九黎连击/img_连击.was"));
        for (int i = 0; i < 10; i++)
            _digitTex[i] = FirstFrame(LoadClipTextures($"官服九黎连击/img_{i}.was"));
        _sparkFrames[0] = LoadClipTextures("官服九黎连击/火花粒子大.was");
        _sparkFrames[1] = LoadClipTextures("官服九黎连击/火花粒子中.was");
        _sparkFrames[2] = LoadClipTextures("官服九黎连击/火花粒子小.was");
    }

    private static Texture2D FirstFrame(Texture2D[] frames) =>
        frames.Length > 0 ? frames[0] : null;

    /// <summary>
    /// Missing pack bytes log an error and yield an empty array; frames with no size or no pixels
    /// are skipped, so the result can be shorter than the clip.
    /// </summary>
    private static Texture2D[] LoadClipTextures(string key)
    {
        byte[] bytes = OfficialUiTextureLoader.ReadClassicPackBytes(key);
        if (bytes == null)
        {
            GameLog.E($"[连击UI] ClassicUI 包缺官服资源: {key}");
            return Array.Empty<Texture2D>();
        }

        WasReader.SpriteClip clip = WasReader.DecodeSourceClip(bytes, key);
        var textures = new List<Texture2D>(clip.Frames.Length);
        foreach (WasReader.SpriteFrame frame in clip.Frames)
        {
            if (frame.Width <= 0 || frame.Height <= 0 || frame.Pixels.Length == 0)
                continue;
            // Frame pixels are passed straight through as RGBA8 data with no mipmaps.
            var img = Godot.Image.CreateFromData(frame.Width, frame.Height, false, Godot.Image.Format.Rgba8, frame.Pixels);
            textures.Add(ImageTexture.CreateFromImage(img));
        }

        return textures.ToArray();
    }
}
