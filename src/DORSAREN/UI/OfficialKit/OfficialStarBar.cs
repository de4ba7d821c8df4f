/*
 * Draws a horizontal row of star images inside a Control. The first CurrentStars stars are lit.
 * When PreviewNextStar is set and not every star is lit, the next star is also drawn lit, with
 * additive blending and a pulsing alpha. Each exported setter stores its value and calls
 * RefreshStars, but only after _Ready has run and only when no refresh is already running.
 * RefreshStars grows a pool of nine-slice children, styles and places each one, then resizes the
 * control. _Process animates only the preview star, and it is switched on only while such a star
 * exists.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>官服星级：等级图或目标下一级金星预览。</summary>
[GlobalClass]
public partial class OfficialStarBar : Control
{
    private int _maxStars = 5;
    private int _currentStars;
    private bool _previewNextStar;
    private int _starDimension = 22;
    private int _starGap = 4;

    /// <summary>
    /// Pool of star children that only grows; entries past the current MaxStars are hidden rather
    /// than freed.
    /// </summary>
    private readonly List<OfficialNineSlice> _stars = new();
    private double _pulseTime;
    /// <summary>
    /// Holds -1 when there is no preview star; otherwise it equals the count of lit stars.
    /// </summary>
    private int _previewStarIdx = -1;
    /// <summary>
    /// _readyDone stops refreshes before the node is ready, and _inRefresh stops a refresh from
    /// starting again while one runs.
    /// </summary>
    private bool _readyDone;
    private bool _inRefresh;

    [Export]
    public int MaxStars
    {
        get => _maxStars;
        set
        {
            // Values below 1 become 1, so the bar never has zero slots.
            var next = Math.Max(1, value);
            if (_maxStars == next)
                return;
            _maxStars = next;
            if (_readyDone && !_inRefresh)
                RefreshStars();
        }
    }

    [Export]
    public int CurrentStars
    {
        get => _currentStars;
        set
        {
            if (_currentStars == value)
                return;
            _currentStars = value;
            if (_readyDone && !_inRefresh)
                RefreshStars();
        }
    }

    [Export]
    public bool PreviewNextStar
    {
        get => _previewNextStar;
        set
        {
            if (_previewNextStar == value)
                return;
            _previewNextStar = value;
            if (_readyDone && !_inRefresh)
                RefreshStars();
        }
    }

    [Export]
    public int StarDimension
    {
        get => _starDimension;
        set
        {
            if (_starDimension == value)
                return;
            _starDimension = value;
            if (_readyDone && !_inRefresh)
                RefreshStars();
        }
    }

    [Export]
    public int StarGap
    {
        get => _starGap;
        set
        {
            if (_starGap == value)
                return;
            _starGap = value;
            if (_readyDone && !_inRefresh)
                RefreshStars();
        }
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        _readyDone = true;
        RefreshStars();
    }

    public override void _Process(double delta)
    {
        // Returns with no work when there is no preview star or its index is past the pool.
        if (_previewStarIdx < 0 || _previewStarIdx >= _stars.Count)
            return;
        _pulseTime += delta * 4.2;
        // Maps the sine to a 0..1 wave, so alpha runs from 120 to 255; for example, a wave of 0.5
        // gives 120 + 67 = 187.
        var wave = (Math.Sin(_pulseTime) + 1.0) * 0.5;
        var alpha = 120 + (int)(wave * 135.0);
        var g = _stars[_previewStarIdx];
        g.AlphaByte = Math.Clamp(alpha, 90, 255);
        g.RefreshVisual();
    }

    public void SetStars(int currentStars, int maxStars = 5, bool previewNextStar = false)
    {
        MaxStars = Math.Max(1, maxStars);
        // Clamps against the MaxStars value just set, so for example SetStars(9, 5) shows 5 lit
        // stars.
        CurrentStars = Math.Clamp(currentStars, 0, MaxStars);
        PreviewNextStar = previewNextStar;
        // Runs one more refresh even when no setter changed anything; each setter that did change
        // a value has already refreshed once.
        if (_readyDone)
            RefreshStars();
    }

    public void RefreshStars()
    {
        if (!_readyDone || _inRefresh)
            return;

        _inRefresh = true;
        try
        {
            var total = Math.Max(1, MaxStars);
            var filled = Math.Clamp(CurrentStars, 0, total);
            // Stars are at least 14 pixels, and a negative gap counts as 0.
            var dim = Math.Max(14f, StarDimension);
            var gap = Math.Max(0f, StarGap);

            EnsureStarPool(total);
            // With 5 slots, 3 lit and preview on, index 3 (the fourth star) pulses; with 5 of 5
            // lit there is no preview.
            _previewStarIdx = PreviewNextStar && filled < total ? filled : -1;

            const string onFrame = "res://client/assets/官服原始/ce23d3f63952f3c69c5429bbee83bb2911b092a07e46ffa6b6c0a5ba7e0769aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000331:1444";
            const string offFrame = "res://client/assets/官服原始/b0b618d1a9be4fe6f2872de350ad946e3c5eb9ceefadbc09fc3230e7bfe13a36.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000002B9:1416";
            var onPaths = OfficialSkinPresets.Frames(onFrame);
            var offPaths = OfficialSkinPresets.Frames(offFrame);

            for (var i = 0; i < _stars.Count; i++)
            {
                var star = _stars[i];
                if (i >= total)
                {
                    star.Visible = false;
                    continue;
                }

                star.Visible = true;
                var isOn = i < filled;
                var isPreview = i == _previewStarIdx;
                star.FramePaths = isOn || isPreview ? onPaths : offPaths;
                star.StretchFlag = 3;
                star.PatchMargins = Vector4I.Zero;
                // Static preview alpha, which _Process overwrites on later frames.
                star.AlphaByte = isPreview ? 185 : 255;
                star.AdditiveBlend = isPreview;
                // Lays stars left to right: with dim 22 and gap 4, star 2 starts at x = 52.
                OfficialSkinPresets.ApplyBox(star, i * (dim + gap), 0f, dim, dim);
                star.RefreshVisual();
            }

            // Width is total*dim plus gaps only between stars: 5 stars give 110 + 16 = 126, with
            // height 22.
            var minSize = OfficialSkinPresets.Vec(total * dim + Math.Max(0, total - 1) * gap, dim);
            CustomMinimumSize = minSize;
            Size = minSize;
            SetProcess(_previewStarIdx >= 0);
        }
        finally
        {
            // Clears the flag even if styling throws, so later setters can still refresh.
            _inRefresh = false;
        }
    }

    private void EnsureStarPool(int count)
    {
        while (_stars.Count < count)
        {
            // Children are named Star_0, Star_1 and so on, by their pool index.
            var slice = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
                "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn",
                $"Star_{_stars.Count}");
            AddChild(slice);
            _stars.Add(slice);
        }
    }
}
