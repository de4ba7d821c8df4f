/*
 * Draws a scalable combo counter made of a rotated, looping backdrop animation, a group holding a
 * row of digit images and a combo-text image, and three one-shot spark animations. EnsureChildren
 * finds or creates every child node. RefreshCounter then lays them out in a fixed 450x200 design
 * space under StageRoot, and DisplayScale scales that space as a whole. Setting ComboCount or
 * DisplayScale redraws without effects. Configure with triggerEffect plays the backdrop loop, pops
 * the number group from 1.2 down to 1.0 in _Process, and fires the next spark pattern in turn.
 * ResetVisual returns everything to the resting look.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;

namespace DORSAREN.UI.OfficialKit;

[GlobalClass]
[ScriptPath("res://client/scripts/ui/official_kit/OfficialJiuLiComboCounter.cs")]
public partial class OfficialJiuLiComboCounter : Control
{
    /// <summary>
    /// Unscaled stage size. The control's own size is this times the display scale, so the default
    /// 0.5 gives 225x100.
    /// </summary>
    public const float DesignWidth = 450f;
    public const float DesignHeight = 200f;

    /// <summary>
    /// Top-left of the backdrop in stage units. Its pivot is zero, so the 5-degree rotation turns
    /// it about this corner.
    /// </summary>
    private const float BgPositionX = 37f;
    private const float BgPositionY = 33f;
    private const float BgRotationDegrees = 5f;
    private const float BgFps = 12f;
    private const float SparkFps = 18f;
    /// <summary>
    /// Length of the scale pop in seconds. _bounceElapsed equal to this value means no pop is
    /// running.
    /// </summary>
    private const float BounceDuration = 0.12f;
    /// <summary>
    /// Number of digit slices created up front. Longer counts grow the pool in EnsureDigitPool, and
    /// it never shrinks.
    /// </summary>
    private const int InitialDigitPoolSize = 4;

    private const string FramePlayerScenePath = "res://client/scripts/ui/official_kit/OfficialFramePlayer.tscn";
    private const string NineSliceScenePath = "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn";

    /// <summary>
    /// Kind picks the asset and fallback size: 0, 1, or any other value. X and Y are the sprite
    /// centre in stage units, and a negative scale mirrors the sprite on that axis.
    /// </summary>
    private readonly record struct SparkSpec(int Kind, float X, float Y, float RotDeg, float ScaleX, float ScaleY);

    /// <summary>
    /// Each group needs at least three entries, because TriggerSparkBurst reads pattern[i] for
    /// every one of the three spark players. The groups are used in rotation.
    /// </summary>
    private static readonly SparkSpec[][] SparkGroups =
    {
        new[]
        {
            new SparkSpec(1, 92f, 174f, -58f, 1f, 1f),
            new SparkSpec(1, 49f, 68f, 40f, 0.5f, 0.5f),
            new SparkSpec(1, 379f, 103f, -132f, 0.8f, 0.8f)
        },
        new[]
        {
            new SparkSpec(2, 53f, 171f, -42f, 1.5f, 1.5f),
            new SparkSpec(2, 360f, 105f, 141f, 1.5f, -1.5f),
            new SparkSpec(2, 368f, 169f, 233f, 2f, 2f)
        },
        new[]
        {
            new SparkSpec(0, 270f, 111f, 28f, 1f, 1f),
            new SparkSpec(1, 46f, 69f, 40f, 0.5f, 0.5f),
            new SparkSpec(2, 356f, 82f, 188f, 1.5f, -1.5f)
        },
        new[]
        {
            new SparkSpec(2, 330f, 162f, 158f, 1.5f, -1.5f),
            new SparkSpec(1, 382f, 110f, 22f, -1f, 1f),
            new SparkSpec(1, 38f, 114f, 21f, 1f, 1f)
        }
    };

    [Export]
    public int ComboCount
    {
        get => _comboCount;
        set
        {
            // Negative counts clamp to 0, and an unchanged value skips the redraw. Before the node
            // is ready the value is only stored, and _Ready draws it.
            int next = Math.Max(0, value);
            if (_comboCount == next)
                return;
            _comboCount = next;
            if (IsNodeReady() && !_inRefresh)
                RefreshCounter(triggerEffect: false);
        }
    }

    [Export(PropertyHint.Range, "0.25,1.5,0.01")]
    public float DisplayScale
    {
        get => _displayScale;
        set
        {
            // Out-of-range values are clamped rather than rejected. Equality is approximate, so
            // tiny float changes do not trigger a redraw.
            float next = Math.Clamp(value, 0.25f, 1.5f);
            if (Mathf.IsEqualApprox(_displayScale, next))
                return;
            _displayScale = next;
            if (IsNodeReady() && !_inRefresh)
                RefreshCounter(triggerEffect: false);
        }
    }

    private int _comboCount = 8;
    private float _displayScale = 0.5f;

    private Control _stageRoot;
    private OfficialFramePlayer _backdropPlayer;
    private Control _numberGroup;
    private OfficialNineSlice _comboTextSlice;
    private readonly List<OfficialNineSlice> _digitSlices = new List<OfficialNineSlice>();
    /// <summary>
    /// One player per SparkSpec in a group, so its length fixes how many entries a pattern must
    /// hold.
    /// </summary>
    private readonly OfficialFramePlayer[] _sparkPlayers = new OfficialFramePlayer[3];

    /// <summary>
    /// Set while RefreshCounter runs, so the property setters and a nested RefreshCounter call do
    /// nothing during a redraw.
    /// </summary>
    private bool _inRefresh;
    private double _bounceElapsed = BounceDuration;
    /// <summary>
    /// Starts at -1 so the first burst uses group 0.
    /// </summary>
    private int _sparkGroupIndex = -1;

    public OfficialFramePlayer BackdropPlayer => _backdropPlayer;
    public OfficialNineSlice ComboTextSlice => _comboTextSlice;

    /// <summary>
    /// Returns null for an out-of-range index. The pool includes hidden slices, so a non-null
    /// result can belong to an unused slot.
    /// </summary>
    public OfficialNineSlice GetDigitSlice(int index)
    {
        if (index < 0 || index >= _digitSlices.Count)
            return null;
        return _digitSlices[index];
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        EnsureChildren();
        RefreshCounter(triggerEffect: false);
        // Processing stays off until a bounce starts, so _Process costs nothing while idle.
        SetProcess(false);
    }

    public override void _Process(double delta)
    {
        if (_bounceElapsed < BounceDuration)
        {
            // Elapsed time is clamped so t ends at exactly 1 and the scale at exactly 1.0. For
            // example, 0.06 s gives t = 0.5 and a scale of 1.1. The next frame sees the pop as
            // finished and turns processing off.
            _bounceElapsed = Math.Min(BounceDuration, _bounceElapsed + delta);
            float t = (float)(_bounceElapsed / BounceDuration);
            float scale = Mathf.Lerp(1.2f, 1.0f, t);
            if (_numberGroup != null && GodotObject.IsInstanceValid(_numberGroup))
                _numberGroup.Scale = new Vector2(scale, scale);
        }
        else
        {
            SetProcess(false);
        }
    }

    /// <summary>
    /// Writes the field directly and skips the setter's equality check, so the same count redraws
    /// again and can replay the effect. Before the node is ready the value is only stored.
    /// </summary>
    public void Configure(int combo, bool triggerEffect = true)
    {
        _comboCount = Math.Max(0, combo);
        if (IsNodeReady())
            RefreshCounter(triggerEffect);
    }

    public void TriggerSparkBurst()
    {
        EnsureChildren();
        // Cycles 0, 1, 2, 3, then wraps back to 0.
        _sparkGroupIndex = (_sparkGroupIndex + 1) % SparkGroups.Length;
        SparkSpec[] pattern = SparkGroups[_sparkGroupIndex];

        for (int i = 0; i < _sparkPlayers.Length; i++)
        {
            SparkSpec spec = pattern[i];
            string path = ResolveSparkPath(spec.Kind);
            var (fallbackW, fallbackH) = ResolveSparkFallbackSize(spec.Kind);

            ImageTexture[] frames = OfficialKitAssets.GetFrames(OfficialSkinPresets.Frames(path));
            // Sizes come from the first frame, or from the kind's fallback when no frames are
            // available.
            float spriteW = frames.Length > 0 && frames[0] != null ? frames[0].GetWidth() : fallbackW;
            float spriteH = frames.Length > 0 && frames[0] != null ? frames[0].GetHeight() : fallbackH;

            OfficialFramePlayer player = _sparkPlayers[i];
            player.PlayerSize = OfficialSkinPresets.Vec(spriteW, spriteH);
            // The box's top-left is offset by half the sprite size so the spec point becomes the
            // centre. The pivot at the centre makes rotation and mirroring turn about that point.
            OfficialSkinPresets.ApplyBox(player, spec.X - spriteW * 0.5f, spec.Y - spriteH * 0.5f, spriteW, spriteH);
            player.PivotOffset = OfficialSkinPresets.Vec(spriteW * 0.5f, spriteH * 0.5f);
            player.RotationDegrees = spec.RotDeg;
            player.Scale = new Vector2(spec.ScaleX, spec.ScaleY);
            player.FitToBox = false;
            player.Fps = SparkFps;
            player.Loop = false;
            // Each spark plays once and then hides itself, so a burst needs no cleanup call.
            player.AutoHideOnFinish = true;
            player.Visible = true;
            player.PlayOnce(path);
        }
    }

    public void ResetVisual()
    {
        // EnsureChildren runs first so this can be called before any refresh.
        EnsureChildren();
        _bounceElapsed = BounceDuration;
        if (_numberGroup != null && GodotObject.IsInstanceValid(_numberGroup))
            _numberGroup.Scale = Vector2.One;
        SetProcess(false);

        for (int i = 0; i < _sparkPlayers.Length; i++)
        {
            OfficialFramePlayer player = _sparkPlayers[i];
            if (player != null && GodotObject.IsInstanceValid(player))
            {
                player.Stop(resetToFirstFrame: true);
                player.Visible = false;
            }
        }
        SetBackdropRestingFullFrame();
    }

    private void RefreshCounter(bool triggerEffect)
    {
        if (_inRefresh)
            return;
        _inRefresh = true;
        try
        {
        EnsureChildren();

        // All layout below is in design units. Only StageRoot carries the scale, and the control's
        // size is set to the scaled result.
        float scale = Math.Clamp(_displayScale, 0.25f, 1.5f);
        Vector2 viewSize = OfficialSkinPresets.Vec(DesignWidth * scale, DesignHeight * scale);
        CustomMinimumSize = viewSize;
        Size = viewSize;

        _stageRoot.PivotOffset = Vector2.Zero;
        _stageRoot.Position = Vector2.Zero;
        _stageRoot.Size = OfficialSkinPresets.Vec(DesignWidth, DesignHeight);
        _stageRoot.Scale = new Vector2(scale, scale);

        const string backdropPath = "res://client/assets/官服九黎连击/底板.was";
        ImageTexture[] backdropFrames = OfficialKitAssets.GetFrames(OfficialSkinPresets.Frames(backdropPath));
        // Fallback size when the backdrop has no frames.
        float bgW = backdropFrames.Length > 0 && backdropFrames[0] != null ? backdropFrames[0].GetWidth() : 392f;
        float bgH = backdropFrames.Length > 0 && backdropFrames[0] != null ? backdropFrames[0].GetHeight() : 110f;

        _backdropPlayer.PlayerSize = OfficialSkinPresets.Vec(bgW, bgH);
        OfficialSkinPresets.ApplyBox(_backdropPlayer, BgPositionX, BgPositionY, bgW, bgH);
        _backdropPlayer.PivotOffset = Vector2.Zero;
        _backdropPlayer.RotationDegrees = BgRotationDegrees;
        _backdropPlayer.FitToBox = false;
        _backdropPlayer.Fps = BgFps;
        _backdropPlayer.Loop = true;
        _backdropPlayer.AutoHideOnFinish = false;
        // The spec is reassigned only when it differs. When it is unchanged but no frames are
        // loaded, RefreshPlayer is called instead.
        if (string.Equals(_backdropPlayer.AnimSpec, backdropPath, StringComparison.Ordinal))
        {
            if (_backdropPlayer.FrameCount == 0)
                _backdropPlayer.RefreshPlayer();
        }
        else
        {
            _backdropPlayer.AnimSpec = backdropPath;
        }

        // With the effect the backdrop loops; without it the backdrop is parked on its last frame.
        if (triggerEffect)
            _backdropPlayer.PlayLoop(backdropPath);
        else
            SetBackdropRestingFullFrame();

        _numberGroup.PivotOffset = Vector2.Zero;
        // Puts the group origin at the stage centre (225, 100). Text and digit offsets are
        // relative to this point, and with a zero pivot the bounce scales around it.
        _numberGroup.Position = OfficialSkinPresets.Vec(225f, 100f);

        // The invariant culture gives plain digit characters, which PlaceDigitSlice turns into 0
        // to 9 through ch - '0'.
        string digits = Math.Max(0, _comboCount).ToString(CultureInfo.InvariantCulture);
        EnsureDigitPool(digits.Length);

        // Hides every slot first so digits left over from a longer earlier count disappear.
        for (int i = 0; i < _digitSlices.Count; i++)
            _digitSlices[i].Visible = false;

        // The text centre moves right as the digit count grows. Three or more digits start at -185
        // and step by 75, so three digits sit at -185, -110 and -35, with the text at 60.
        float textOffsetX = digits.Length == 1 ? 16f : (digits.Length == 2 ? 35f : 60f);
        PlaceTextSlice(textOffsetX, 0f);

        if (digits.Length == 1)
        {
            PlaceDigitSlice(0, digits[0], -91f, -2f);
        }
        else if (digits.Length == 2)
        {
            PlaceDigitSlice(0, digits[0], -145f, -2f);
            PlaceDigitSlice(1, digits[1], -66f, -2f);
        }
        else
        {
            float startX = -185f;
            for (int i = 0; i < digits.Length; i++)
                PlaceDigitSlice(i, digits[i], startX + i * 75f, -2f);
        }

        if (triggerEffect)
        {
            // Starts the pop at 1.2, and _Process eases it back to 1.0.
            _bounceElapsed = 0;
            _numberGroup.Scale = new Vector2(1.2f, 1.2f);
            SetProcess(true);
            TriggerSparkBurst();
        }
        else
        {
            _bounceElapsed = BounceDuration;
            _numberGroup.Scale = Vector2.One;
            SetProcess(false);
            // Without the effect, any running sparks are stopped and hidden, and the number group
            // rests at scale 1.
            for (int i = 0; i < _sparkPlayers.Length; i++)
            {
                _sparkPlayers[i].Stop(resetToFirstFrame: true);
                _sparkPlayers[i].Visible = false;
            }
        }
        }
        finally
        {
            _inRefresh = false;
        }
    }

    private void SetBackdropRestingFullFrame()
    {
        if (_backdropPlayer == null || !GodotObject.IsInstanceValid(_backdropPlayer))
            return;
        // Stops without rewinding, then shows the last frame on the VisualSlice child if one
        // exists. For example, 8 frames gives frame index 7. With no frames, only the stop
        // happens.
        _backdropPlayer.Stop(resetToFirstFrame: false);
        if (_backdropPlayer.FrameCount <= 0)
            return;
        var visualSlice = _backdropPlayer.GetNodeOrNull<OfficialNineSlice>("VisualSlice");
        if (visualSlice != null)
        {
            visualSlice.Visible = true;
            visualSlice.SetFrameIndex(_backdropPlayer.FrameCount - 1);
        }
    }

    private void PlaceTextSlice(float offsetX, float offsetY)
    {
        const string path = "res://client/assets/官服九黎连击/img_连击.was";
        ImageTexture tx = OfficialKitAssets.GetTexture(path);
        // The fallback size is used when the texture is missing. The box is centred on the offset,
        // as with the digits.
        float w = tx?.GetWidth() ?? 207f;
        float h = tx?.GetHeight() ?? 151f;

        _comboTextSlice.StretchFlag = OfficialNineSlice.Stretch.Normal;
        _comboTextSlice.FramePaths = OfficialSkinPresets.Frames(path);
        OfficialSkinPresets.ApplyBox(_comboTextSlice, offsetX - w * 0.5f, offsetY - h * 0.5f, w, h);
        _comboTextSlice.Visible = true;
        _comboTextSlice.RefreshVisual();
    }

    private void PlaceDigitSlice(int index, char ch, float offsetX, float offsetY)
    {
        // The character is assumed to be 0 to 9, which the invariant digit string from
        // RefreshCounter guarantees.
        string path = OfficialSkinPresets.JiuLiComboDigitPath(ch - '0');
        ImageTexture tx = OfficialKitAssets.GetTexture(path);
        // Fallback size for a missing digit texture.
        float w = tx?.GetWidth() ?? 250f;
        float h = tx?.GetHeight() ?? 250f;

        OfficialNineSlice slice = _digitSlices[index];
        slice.StretchFlag = OfficialNineSlice.Stretch.Normal;
        slice.FramePaths = OfficialSkinPresets.Frames(path);
        OfficialSkinPresets.ApplyBox(slice, offsetX - w * 0.5f, offsetY - h * 0.5f, w, h);
        slice.Visible = true;
        slice.RefreshVisual();
    }

    private void EnsureChildren()
    {
        // Each part is looked up by name before it is created, so nodes already in the scene are
        // reused. The cached fields make each lookup happen only once. The order matters:
        // StageRoot comes before its children, and NumberGroup comes before the digit pool and
        // text slice that are parented to it.
        if (_stageRoot == null)
        {
            _stageRoot = GetNodeOrNull<Control>("StageRoot");
            if (_stageRoot == null)
            {
                _stageRoot = new Control
                {
                    Name = "StageRoot",
                    MouseFilter = MouseFilterEnum.Ignore,
                    PivotOffset = Vector2.Zero
                };
                AddChild(_stageRoot);
            }
            // Applied to found nodes as well as new ones, so the counter never takes mouse input.
            _stageRoot.MouseFilter = MouseFilterEnum.Ignore;
        }

        if (_backdropPlayer == null)
        {
            _backdropPlayer = OfficialSkinPresets.EnsureKitChild<OfficialFramePlayer>(_stageRoot, "BackdropPlayer", FramePlayerScenePath);
            _backdropPlayer.MouseFilter = MouseFilterEnum.Ignore;
            _backdropPlayer.FitToBox = false;
            _backdropPlayer.Fps = BgFps;
            _backdropPlayer.Loop = true;
            _backdropPlayer.AutoHideOnFinish = false;
            _backdropPlayer.PivotOffset = Vector2.Zero;
            _backdropPlayer.RotationDegrees = BgRotationDegrees;
        }

        if (_numberGroup == null)
        {
            _numberGroup = _stageRoot.GetNodeOrNull<Control>("NumberGroup");
            if (_numberGroup == null)
            {
                _numberGroup = new Control
                {
                    Name = "NumberGroup",
                    MouseFilter = MouseFilterEnum.Ignore,
                    PivotOffset = Vector2.Zero
                };
                _stageRoot.AddChild(_numberGroup);
            }
            _numberGroup.MouseFilter = MouseFilterEnum.Ignore;
        }

        EnsureDigitPool(InitialDigitPoolSize);

        if (_comboTextSlice == null)
        {
            _comboTextSlice = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_numberGroup, "ComboTextSlice", NineSliceScenePath);
            _comboTextSlice.StretchFlag = OfficialNineSlice.Stretch.Normal;
            _comboTextSlice.MouseFilter = MouseFilterEnum.Ignore;
        }

        for (int i = 0; i < _sparkPlayers.Length; i++)
        {
            // Filled slots are skipped, so repeated calls keep the same three players.
            if (_sparkPlayers[i] != null)
                continue;

            OfficialFramePlayer player = OfficialSkinPresets.EnsureKitChild<OfficialFramePlayer>(_stageRoot, $"SparkPlayer{i}", FramePlayerScenePath);
            player.MouseFilter = MouseFilterEnum.Ignore;
            player.FitToBox = false;
            player.Fps = SparkFps;
            player.Loop = false;
            player.AutoHideOnFinish = true;
            player.Visible = false;
            _sparkPlayers[i] = player;
        }
    }

    private void EnsureDigitPool(int requiredCount)
    {
        // Never fewer than four slices. Only the missing indices are added, each named by its
        // index so every slot gets a distinct node name.
        int target = Math.Max(InitialDigitPoolSize, requiredCount);
        for (int i = _digitSlices.Count; i < target; i++)
        {
            OfficialNineSlice slice = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_numberGroup, $"ComboDigitSlice{i}", NineSliceScenePath);
            slice.StretchFlag = OfficialNineSlice.Stretch.Normal;
            slice.MouseFilter = MouseFilterEnum.Ignore;
            slice.Visible = false;
            _digitSlices.Add(slice);
        }
    }

    private static string ResolveSparkPath(int kind)
    {
        // Kind 0, kind 1 and any other value each map to their own spark asset.
        return kind switch
        {
            0 => "res://client/assets/官服九黎连击/火花粒子大.was",
            1 => "res://client/assets/官服九黎连击/火花粒子中.was",
            _ => "res://client/assets/官服九黎连击/火花粒子小.was"
        };
    }

    private static (float W, float H) ResolveSparkFallbackSize(int kind)
    {
        // Fallback sizes for when a spark asset has no frames. Kind 0 is the largest, and any kind
        // other than 0 or 1 gets the smallest.
        return kind switch
        {
            0 => (134f, 83f),
            1 => (44f, 38f),
            _ => (24f, 17f)
        };
    }
}
