/*
 * Plays a frame-by-frame texture animation inside a fixed-size box, advanced from Godot's
 * per-frame _Process callback. Frames come from one of two sources: paths taken from FramePaths or
 * expanded from the AnimSpec string, drawn through a nine-slice child, or textures handed in
 * through SetRuntimeFrames, drawn through an item-slot child. _useRuntimeFrames decides which
 * source is active and which child may be visible. RefreshPlayer, PlayOnce, PlayLoop and
 * SetRuntimeFrames all create missing children first, then rewind the frame index and timer.
 * _inRefresh stops property setters from starting a nested refresh while one is running.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace DORSAREN.UI.OfficialKit
{
    [GlobalClass]
    public partial class OfficialFramePlayer : Control
    {
        public const string ScenePath = "res://client/scripts/ui/official_kit/OfficialFramePlayer.tscn";

        /// <summary>
        /// Raised when a non-looping run reaches its last frame. PlayOnce also raises it straight
        /// away when there are zero or one frames.
        /// </summary>
        [Signal] public delegate void AnimationFinishedEventHandler();

        private string _animSpec = "res://client/assets/官服原始/befcfe18b9ee03dc5fe911bf4f64a9c8b0b30e60ec2be66b73eb5f43a52566cf.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000002F6:182716";
        private string[] _framePaths = Array.Empty<string>();
        private float _fps = 12f;
        private bool _loop = true;
        private bool _autoHideOnFinish = true;
        private bool _additiveBlend;
        private bool _fitToBox = true;
        /// <summary>
        /// Requested box size; every place that uses it first raises each side to at least 16.
        /// </summary>
        private Vector2 _boxExtent = OfficialSkinPresets.Vec(96, 96);
        private OfficialNineSlice _visualSlice;
        private OfficialItemSlot _runtimeSlot;
        /// <summary>
        /// When true, _frames holds textures from SetRuntimeFrames, and ReloadFrames leaves them
        /// alone instead of loading from paths or the spec.
        /// </summary>
        private bool _useRuntimeFrames;
        private readonly List<Texture2D> _frames = new List<Texture2D>();
        private int _frameIndex;
        private float _frameTimer;
        private bool _isPlaying;
        /// <summary>
        /// Set while RefreshPlayer runs, so setters and SetRuntimeFrames called during it do not
        /// start a second refresh.
        /// </summary>
        private bool _inRefresh;

        [Export]
        public string AnimSpec
        {
            get => _animSpec;
            set
            {
                var normalized = value ?? string.Empty;
                // Returns early only when the spec is unchanged and already in use; if runtime
                // frames are active, assigning the same spec still switches back to spec frames.
                if (string.Equals(_animSpec, normalized, StringComparison.Ordinal) && !_useRuntimeFrames) return;
                _animSpec = normalized;
                _useRuntimeFrames = false;
                if (IsNodeReady() && !_inRefresh) RefreshPlayer();
            }
        }

        [Export]
        public string[] FramePaths
        {
            get => _framePaths;
            set
            {
                // Null becomes an empty array, and an empty array makes ReloadFrames fall back to
                // AnimSpec.
                _framePaths = value ?? Array.Empty<string>();
                _useRuntimeFrames = false;
                if (IsNodeReady() && !_inRefresh) RefreshPlayer();
            }
        }

        [Export]
        public float Fps
        {
            get => _fps;
            // Clamped to 1..60, so a frame in _Process lasts between about 16.7 ms and 1 s. The
            // new rate takes effect on the next tick without restarting playback.
            set => _fps = Math.Clamp(value, 1f, 60f);
        }

        [Export]
        public bool Loop
        {
            get => _loop;
            set
            {
                if (_loop == value) return;
                _loop = value;
                // Turning looping on restarts a stopped multi-frame animation from frame 0 through
                // PlayLoop, which reloads frames. Turning it off lets a running animation play on
                // to its last frame and stop there.
                if (_loop && IsNodeReady() && _frames.Count > 1 && !_isPlaying)
                    PlayLoop();
            }
        }

        [Export]
        public bool AutoHideOnFinish
        {
            get => _autoHideOnFinish;
            // Only read when a run ends, so changing it has no immediate effect.
            set => _autoHideOnFinish = value;
        }

        [Export]
        public bool AdditiveBlend
        {
            get => _additiveBlend;
            set
            {
                if (_additiveBlend == value) return;
                _additiveBlend = value;
                // Reapplies blending only; frames and playback state are left unchanged.
                if (IsNodeReady() && !_inRefresh) ApplyVisualOptions();
            }
        }

        [Export]
        public bool FitToBox
        {
            get => _fitToBox;
            set
            {
                if (_fitToBox == value) return;
                _fitToBox = value;
                if (IsNodeReady() && !_inRefresh) RefreshPlayer();
            }
        }

        [Export]
        public Vector2 PlayerSize
        {
            get => _boxExtent;
            set
            {
                // Each axis is raised to at least 16 before the comparison, so (8, 200) is stored
                // as (16, 200).
                var normalized = OfficialSkinPresets.Vec(Math.Max(16f, value.X), Math.Max(16f, value.Y));
                if (_boxExtent == normalized) return;
                _boxExtent = normalized;
                if (IsNodeReady() && !_inRefresh) RefreshPlayer();
            }
        }

        public bool IsPlaying => _isPlaying;
        public int FrameCount => _frames.Count;
        public int CurrentFrame => _frameIndex;

        public override void _Ready()
        {
            // The player never takes mouse input; EnsureChildren sets the same on both children.
            MouseFilter = MouseFilterEnum.Ignore;
            EnsureChildren();
            RefreshPlayer();
        }

        public override void _Process(double delta)
        {
            // An empty list or a single frame never advances.
            if (!_isPlaying || _frames.Count <= 1) return;
            _frameTimer += (float)delta;
            var frameLen = 1f / Math.Max(1f, _fps);
            if (_frameTimer < frameLen) return;
            // Catches up after slow ticks: at 12 fps a frame lasts about 0.0833 s, so a timer of
            // 0.2 s gives step 2 and keeps about 0.033 s for the next tick.
            var step = (int)(_frameTimer / frameLen);
            _frameTimer -= step * frameLen;
            var next = _frameIndex + step;
            if (next >= _frames.Count)
            {
                if (_loop)
                {
                    // Wraps with modulo: with 5 frames, index 4 and step 3, next is 7 and the
                    // index becomes 2.
                    _frameIndex = next % _frames.Count;
                    PresentCurrentFrame();
                    return;
                }
                // Without looping, the last frame stays shown, ticking stops, the visual is hidden
                // if AutoHideOnFinish is set, and then the signal fires.
                _frameIndex = _frames.Count - 1;
                PresentCurrentFrame();
                _isPlaying = false;
                SetProcess(false);
                if (_autoHideOnFinish) SetVisualVisible(false);
                EmitSignal(SignalName.AnimationFinished);
                return;
            }
            _frameIndex = next;
            PresentCurrentFrame();
        }

        public void SetRuntimeFrames(ImageTexture[] frames)
        {
            EnsureChildren();
            _frames.Clear();
            if (frames != null)
            {
                for (int i = 0; i < frames.Length; i++)
                {
                    // Null entries are dropped, so an array holding only nulls counts as empty.
                    if (frames[i] != null) _frames.Add(frames[i]);
                }
            }
            // Empty or null input turns runtime mode off, and the else branch goes back to path or
            // spec frames.
            _useRuntimeFrames = _frames.Count > 0;
            _frameIndex = 0;
            _frameTimer = 0f;
            _isPlaying = false;
            SetProcess(false);
            if (_useRuntimeFrames)
            {
                var box = OfficialSkinPresets.Vec(Math.Max(16f, _boxExtent.X), Math.Max(16f, _boxExtent.Y));
                CustomMinimumSize = box;
                Size = box;
                ApplyVisualOptions();
                SetVisualVisible(true);
                PresentCurrentFrame();
                // Only loop mode starts ticking here; with Loop off, the first frame is shown and
                // stays. Before the node is ready, the refresh in _Ready starts playback instead.
                if (_loop && _frames.Count > 1 && IsNodeReady())
                {
                    _isPlaying = true;
                    SetProcess(true);
                }
            }
            else
            {
                SetVisualVisible(false);
                if (_runtimeSlot != null) _runtimeSlot.SetRuntimeTexture(null);
                // Reloads spec frames only once the node is ready and no refresh is already
                // running.
                if (IsNodeReady() && !_inRefresh) RefreshPlayer();
            }
        }

        public void PlayOnce(string animSpec = null)
        {
            EnsureChildren();
            // A null or blank argument keeps the current spec and any runtime frames; a non-blank
            // one replaces the spec and leaves runtime mode.
            if (!string.IsNullOrWhiteSpace(animSpec))
            {
                _animSpec = animSpec;
                _useRuntimeFrames = false;
            }
            // Writes the field directly, bypassing the Loop setter and its call to PlayLoop.
            _loop = false;
            ReloadFrames();
            ApplyVisualOptions();
            _frameIndex = 0;
            _frameTimer = 0f;
            SetVisualVisible(_frames.Count > 0);
            if (_frames.Count > 0) PresentCurrentFrame();
            _isPlaying = _frames.Count > 1;
            SetProcess(_isPlaying);
            // With zero or one frame there is nothing to animate, so the finish is reported at
            // once, after hiding if AutoHideOnFinish is set.
            if (_frames.Count <= 1)
            {
                if (_autoHideOnFinish) SetVisualVisible(false);
                EmitSignal(SignalName.AnimationFinished);
            }
        }

        public void PlayLoop(string animSpec = null)
        {
            EnsureChildren();
            if (!string.IsNullOrWhiteSpace(animSpec))
            {
                _animSpec = animSpec;
                _useRuntimeFrames = false;
            }
            // Writes the field directly, bypassing the Loop setter.
            _loop = true;
            ReloadFrames();
            ApplyVisualOptions();
            _frameIndex = 0;
            _frameTimer = 0f;
            SetVisualVisible(_frames.Count > 0);
            if (_frames.Count > 0) PresentCurrentFrame();
            _isPlaying = _frames.Count > 1;
            SetProcess(_isPlaying);
        }

        /// <summary>
        /// Stop keeps the current frame and index unless resetToFirstFrame rewinds to frame 0. By
        /// default the shown frame stays on screen.
        /// </summary>
        public void Stop(bool hideVisual = false, bool resetToFirstFrame = false)
        {
            _isPlaying = false;
            _frameTimer = 0f;
            SetProcess(false);
            if (resetToFirstFrame)
            {
                _frameIndex = 0;
                // The first frame is redrawn only when frames exist; Stop never raises
                // AnimationFinished.
                if (_frames.Count > 0) PresentCurrentFrame();
            }
            if (hideVisual)
            {
                // Hides both children directly rather than through SetVisualVisible, so it does
                // not depend on which source is active.
                if (_visualSlice != null) _visualSlice.Visible = false;
                if (_runtimeSlot != null) _runtimeSlot.Visible = false;
            }
        }

        public void RefreshPlayer()
        {
            // A call made during a refresh returns at once.
            if (_inRefresh) return;
            _inRefresh = true;
            try
            {
                EnsureChildren();
                // The control is resized to the box before frames load, so the layout helpers read
                // the new Size.
                var box = OfficialSkinPresets.Vec(Math.Max(16f, _boxExtent.X), Math.Max(16f, _boxExtent.Y));
                CustomMinimumSize = box;
                Size = box;
                ApplyVisualOptions();
                ReloadFrames();
                _frameIndex = 0;
                _frameTimer = 0f;
                if (_frames.Count > 0)
                {
                    SetVisualVisible(true);
                    PresentCurrentFrame();
                    // After a refresh, playback resumes only in loop mode; a one-shot run has to
                    // be started again with PlayOnce.
                    _isPlaying = _loop && _frames.Count > 1;
                    SetProcess(_isPlaying);
                }
                else
                {
                    SetVisualVisible(false);
                    _isPlaying = false;
                    SetProcess(false);
                }
            }
            finally
            {
                // Clears the guard even if loading throws, so later refreshes are not blocked.
                _inRefresh = false;
            }
        }

        private void ReloadFrames()
        {
            // Runtime frames are kept as they are; only the nine-slice is hidden.
            if (_useRuntimeFrames)
            {
                if (_visualSlice != null) _visualSlice.Visible = false;
                return;
            }
            _frames.Clear();
            if (_runtimeSlot != null)
            {
                _runtimeSlot.Visible = false;
                _runtimeSlot.SetRuntimeTexture(null);
            }
            // Non-empty FramePaths take priority over AnimSpec, which OfficialSkinPresets.Frames
            // expands into a path list.
            var paths = _framePaths != null && _framePaths.Length > 0 ? _framePaths : OfficialSkinPresets.Frames(_animSpec);
            if (paths.Length > 0)
                _frames.AddRange(OfficialKitAssets.GetFrames(paths));
            // The nine-slice gets the same path list. PresentCurrentFrame then selects a frame on
            // it by index, while _frames supplies the count and the sizes used for layout.
            if (_visualSlice != null) _visualSlice.SetFrames(paths);
        }

        private void ApplyVisualOptions()
        {
            if (_visualSlice != null)
            {
                _visualSlice.AdditiveBlend = _additiveBlend;
                // Stretching follows FitToBox, and the patch margins are zeroed on every apply.
                _visualSlice.StretchFlag = _fitToBox ? 1 : 0;
                _visualSlice.PatchMargins = Vector4I.Zero;
                _visualSlice.RefreshVisual();
            }
            if (_runtimeSlot != null)
            {
                var icon = _runtimeSlot.GetNodeOrNull<TextureRect>("Icon");
                if (icon != null)
                {
                    icon.MouseFilter = MouseFilterEnum.Ignore;
                    // On the runtime path, additive blending means swapping the Icon material;
                    // null restores the default.
                    icon.Material = _additiveBlend ? OfficialKitAssets.GetAdditiveMaterial() : null;
                }
            }
        }

        private void SetVisualVisible(bool visible)
        {
            // Only the child of the active source may be shown; the other child is always forced
            // hidden.
            if (_useRuntimeFrames)
            {
                if (_visualSlice != null) _visualSlice.Visible = false;
                if (_runtimeSlot != null) _runtimeSlot.Visible = visible;
                return;
            }
            if (_runtimeSlot != null) _runtimeSlot.Visible = false;
            if (_visualSlice != null) _visualSlice.Visible = visible;
        }

        private void PresentCurrentFrame()
        {
            if (_frames.Count == 0) return;
            // Clamped so a stale index left over after a shorter reload cannot go out of range.
            var idx = Math.Clamp(_frameIndex, 0, _frames.Count - 1);
            if (_useRuntimeFrames)
            {
                LayoutRuntimeSlotForCurrentFrame(idx);
                _runtimeSlot?.SetRuntimeTexture(_frames[idx]);
                return;
            }
            if (_visualSlice == null) return;
            _visualSlice.SetFrameIndex(idx);
            LayoutSliceForCurrentFrame();
        }

        private void LayoutRuntimeSlotForCurrentFrame(int idx)
        {
            if (_runtimeSlot == null || _frames.Count == 0) return;
            // Falls back to the clamped box extent while the control has no size yet.
            var boxW = Size.X > 0f ? Size.X : Math.Max(16f, _boxExtent.X);
            var boxH = Size.Y > 0f ? Size.Y : Math.Max(16f, _boxExtent.Y);
            if (_fitToBox) { OfficialSkinPresets.ApplyBox(_runtimeSlot, 0f, 0f, boxW, boxH); return; }
            var tex = _frames[idx];
            float w = tex?.GetWidth() ?? boxW;
            float h = tex?.GetHeight() ?? boxH;
            // Without fitting, the frame keeps its own size and is centred: a 64×32 frame in a
            // 96×96 box is placed at (16, 32). A frame larger than the box gets negative offsets.
            OfficialSkinPresets.ApplyBox(_runtimeSlot, (boxW - w) * 0.5f, (boxH - h) * 0.5f, w, h);
        }

        private void LayoutSliceForCurrentFrame()
        {
            if (_visualSlice == null || _frames.Count == 0) return;
            var boxW = Size.X > 0f ? Size.X : Math.Max(16f, _boxExtent.X);
            var boxH = Size.Y > 0f ? Size.Y : Math.Max(16f, _boxExtent.Y);
            if (_fitToBox) { OfficialSkinPresets.ApplyBox(_visualSlice, 0f, 0f, boxW, boxH); return; }
            // Centres on the dimensions of the loaded texture at the clamped current index.
            var tex = _frames[Math.Clamp(_frameIndex, 0, _frames.Count - 1)];
            float w = tex?.GetWidth() ?? boxW;
            float h = tex?.GetHeight() ?? boxH;
            OfficialSkinPresets.ApplyBox(_visualSlice, (boxW - w) * 0.5f, (boxH - h) * 0.5f, w, h);
        }

        private void EnsureChildren()
        {
            if (_visualSlice == null)
            {
                // EnsureKitChild is given this node, a child name and a scene path, and the result
                // is cached so later calls skip it.
                _visualSlice = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "VisualSlice", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
                _visualSlice.MouseFilter = MouseFilterEnum.Ignore;
            }
            if (_runtimeSlot == null)
            {
                _runtimeSlot = OfficialSkinPresets.EnsureKitChild<OfficialItemSlot>(this, "RuntimeSlot", "res://client/scripts/ui/official_kit/OfficialItemSlot.tscn");
                _runtimeSlot.MouseFilter = MouseFilterEnum.Ignore;
                _runtimeSlot.AllowSelect = false;
                // Every built-in frame list of the slot is emptied; what it shows comes from
                // SetRuntimeTexture in PresentCurrentFrame.
                _runtimeSlot.BkFramePaths = Array.Empty<string>();
                _runtimeSlot.IconFramePaths = Array.Empty<string>();
                _runtimeSlot.HoverFramePaths = Array.Empty<string>();
                _runtimeSlot.SelectedFramePaths = Array.Empty<string>();
                _runtimeSlot.Visible = false;
                var icon = _runtimeSlot.GetNodeOrNull<Control>("Icon");
                if (icon != null) icon.MouseFilter = MouseFilterEnum.Ignore;
            }
        }
    }
}
