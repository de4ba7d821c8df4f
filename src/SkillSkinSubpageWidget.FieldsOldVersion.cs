/*
 * Declares fields and two properties for SkillSkinSubpageWidget. These are the active sub-tab, the
 * character ids tracked for catalog loading, the current hue and index, and the Godot and UI-kit
 * nodes for the header, tabs, preview stage, color sliders and the two item grids with their
 * scroll bars. Each grid has a bool flag set next to its scroll bar, and the sliders have one too.
 */
using System;
using System.Collections.Generic;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.Client.Battle.Visual;
using DORSAREN.UI.OfficialKit;

// First-commit version of fields of SkillSkinSubpageWidget.UiTypes.cs: CurrentPeHue/CurrentPeHsIndex as auto-properties (kept:
// SkillSkinSubpageWidget.PreviewAndTabs.cs's per-tab computed ones), _peVariantButtons as (Hue, Btn) (kept: (Sid, Button) in .5.cs) and
// `= null!` copies of fields whose kept declarations are in SkillSkinSubpageWidget.cs. Kept out of the build (see README).
public sealed partial class SkillSkinSubpageWidget : Control, IOfficialInteractiveControl
{
    /// <summary>
    /// The widget starts on the skill-skin sub-tab.
    /// </summary>
    private SubTabMode _activeSubTab = SubTabMode.SkillSkin;

    /// <summary>
    /// Each entry pairs a hue value with the button created for it; the list starts empty.
    /// </summary>
    private readonly List<(int Hue, OfficialButton Btn)> _peVariantButtons = new();

    /// <summary>
    /// The three ids are kept apart, so each catalog tracks which character it was loaded for.
    /// </summary>
    private long _characterId;
    private long _loadedSkillSkinCharacterId;
    private long _loadedPerformCharacterId;
    private bool _peCatalogLoading;

    /// <summary>
    /// Both auto-properties start at 0 until assigned.
    /// </summary>
    private int CurrentPeHue { get; set; }
    private int CurrentPeHsIndex { get; set; }

    /// <summary>
    /// The null-forgiving initializer only silences nullable warnings; the field holds null until a
    /// node is assigned.
    /// </summary>
    private OfficialNineSlice _headerBg = null!;
    private OfficialRichText _headerHintLabel = null!;

    private OfficialButton _tabSkillSkinBtn = null!;
    private OfficialButton _tabCastEffectBtn = null!;
    private OfficialButton _tabAttackEffectBtn = null!;

    private OfficialNineSlice _previewBg = null!;
    private ScrollContainer _previewStageClip = null!;
    private Control _previewStageRoot = null!;
    private Node2D _previewOrigin = null!;
    private OfficialRichText _previewTitleLabel = null!;
    private OfficialRichText _previewSubLabel = null!;
    private OfficialRichText _emptyHintLabel = null!;
    private Control _peControlsRoot = null!;
    private Control _peVariantHost = null!;
    private OfficialSlider _peHueSlider = null!;
    private OfficialSlider _peSatSlider = null!;
    private OfficialRichText _peInfoLabel = null!;
    private OfficialButton _peResetColorBtn = null!;
    private OfficialButton _peEquipBtn = null!;
    /// <summary>
    /// Defaults to false, like the other bool flags here.
    /// </summary>
    private bool _peSyncingSliders;

    private OfficialNineSlice _productBg = null!;
    private Control _setGridRoot = null!;
    private OfficialNineSlice _dividerBanner = null!;
    private ScrollContainer _skillGridScroll = null!;
    private Control _skillGridContent = null!;
    private OfficialScrollBar _skillScrollBar = null!;
    private bool _syncingScroll;

    private Control _peGridRoot = null!;
    private OfficialNineSlice _peBanner = null!;
    private OfficialRichText _peBannerLabel = null!;
    private ScrollContainer _peGridScroll = null!;
    private Control _peGridContent = null!;
    private OfficialScrollBar _peScrollBar = null!;
    private bool _peSyncingScroll;

    private bool _previewPlaying;

    /// <summary>
    /// Declared nullable, so null is a valid state for the active sound.
    /// </summary>
    private OfficialBattleSound? _activeSound;
}
