/*
 * Declares the state that the rest of this overlay class works on: queued text entries built from
 * a public spec, a map-name banner, two curtain speaker slots, virtual mouse click effects and the
 * active video's key and speed. Callers describe a piece of text with OfficialWordSpec, and the
 * runtime tracks it in a private WordEntry that holds both its settings and its timing progress.
 * The class keeps only fields here; when and how they change is decided elsewhere in the class.
 */
using System;
using System.Collections.Generic;
using DORSAREN.UI.OfficialKit;
using Godot;


public partial class MovieScriptOverlayLayer : CanvasLayer
{
    /// <summary>
    /// The nameplate and speaker arrays and _curtainSlots all have two elements and are indexed by
    /// the same slot number.
    /// </summary>
    private readonly OfficialNineSlice[] _curtainNameplateBgs = new OfficialNineSlice[2];
    private readonly OfficialRichText[] _curtainSpeakerLabels = new OfficialRichText[2];
    private static readonly Vector4I CurtainNameplatePatch = new Vector4I(24, 4, 24, 4);
    /// <summary>
    /// The horizontal and vertical tables differ only in the Min of their first row (72 against
    /// 68).
    /// </summary>
    private static readonly (int XScript, int Min, int MaxLineLenPx)[] OfficialHoriWordSetting =
    {
        (7, 72, 7),
        (32, 60, 8),
        (70, 48, 8),
    };

    private static readonly (int XScript, int Min, int MaxLineLenPx)[] OfficialVertWordSetting =
    {
        (7, 68, 7),
        (32, 60, 8),
        (70, 48, 8),
    };

    /// <summary>
    /// Caller-facing description of one text entry; every property has a default, so a bare
    /// instance is usable.
    /// </summary>
    public sealed class OfficialWordSpec
    {
        public string FormattedText { get; set; } = string.Empty;
        public Color DefaultColor { get; set; } = ClassicColorRules.BLACK;
        public int FontSize { get; set; } = 14;
        /// <summary>
        /// PerFrames and HideTimeFrames count frames, while FallbackDurationSec counts seconds.
        /// </summary>
        public int PerFrames { get; set; } = 10;
        public int HideTimeFrames { get; set; } = 30;
        public double FallbackDurationSec { get; set; } = 3.0;
        public bool AutoCenter { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public bool IsVertical { get; set; }
        public bool UseWorldCoords { get; set; }

        public float MapHeightPx { get; set; }
        public bool IsPixelCoords { get; set; }
        public bool HideTimeAsEndStay { get; set; }
        public double SpawnAtScriptMs { get; set; }
        public float MaxLineLenPx { get; set; }
        public int AlignStyle { get; set; }
        public bool HasAlignStyle { get; set; }
        public int ScriptType { get; set; }
        public bool AutoAdjust { get; set; }
        public int LineSpace { get; set; }
        public string Bck { get; set; } = string.Empty;
        public string BckPath { get; set; } = string.Empty;
        public int FontId { get; set; }
    }

    /// <summary>
    /// Per-entry runtime state: copies of the spec's placement settings, plus counters for the
    /// reveal, the post-reveal hold and the fade-out.
    /// </summary>
    private sealed class WordEntry
    {
        /// <summary>
        /// Starts as null with the warning suppressed, so it must be assigned before the entry is
        /// used.
        /// </summary>
        public RichTextDisplay Display = null!;
        public float FadeInSec;
        public float FadeOutSec;
        public double ElapsedSec;
        public double PerSec;
        public int TotalChars;
        public int RevealedChars;
        public bool RevealCompleted;
        public double PostRevealHoldSec;
        public double PostRevealElapsedSec;
        public bool UseScriptDeadline;
        public double HideAtScriptMs;
        public double SpawnAtScriptMs;
        public bool FadeOutStarted;
        public double FadeOutElapsedSec;
        public float TargetX;
        public float TargetY;
        public bool AutoCenter;
        public bool HasAlignStyle;
        public int AlignStyle;
        public int ScriptType;
        public int FontSize;
        public bool IsVertical;
        public bool UseWorldCoords;
        public float MapHeightPx;
        public bool IsPixelCoords;
        public int FontId;
        public string FontPath = "res://client/assets/fonts/official_client0_hkyt_w5.ttf";
        public int VerticalColumnCount = 1;
    }

    private readonly List<WordEntry> _words = new();
    private string _activeWordBckKey = string.Empty;
    private string _mapNameText = string.Empty;
    private double _mapNameFadeInSec = 0.35f;
    private double _mapNameHoldSec = 3.0;
    private double _mapNameFadeOutSec = 0.45f;
    /// <summary>
    /// The banner phase is kept as a string and starts as "hidden".
    /// </summary>
    private string _mapNamePhase = "hidden";
    private readonly List<VirtualMouseClickFx> _virtualMouseClickFx = new();

    private sealed class CurtainSlotState
    {
        public string Key;
        public string Name;
        public Texture2D Portrait;

        public CurtainSlotState(string key, string name, Texture2D portrait)
        {
            Key = key;
            Name = name;
            Portrait = portrait;
        }
    }
    private readonly CurtainSlotState[] _curtainSlots = new CurtainSlotState[2];
    /// <summary>
    /// -1 lies outside both slot arrays, so it must be checked before it is used as an index.
    /// </summary>
    private int _curtainActiveSlotIndex = -1;
    private string _curtainChatSpeaker = string.Empty;
    private string _curtainChatText = string.Empty;
    private float _upCurtainHeight = 60f;
    private float _downCurtainHeight = 120f;

    public string ActiveVideoKey { get; private set; } = string.Empty;
    public float ActiveVideoSpeed { get; private set; } = 1f;

    private sealed class VirtualMouseClickFx
    {
        public ClassicImage Node = null!;
        /// <summary>
        /// Starts as an empty array, not null, so a length check is enough before reading frames.
        /// </summary>
        public ImageTexture[] Frames = Array.Empty<ImageTexture>();
        public Vector2[] Offsets = Array.Empty<Vector2>();
        public Vector2 AnchorScreenPos;
        public double ElapsedSec;
        public int CurrentFrame;
    }
}
