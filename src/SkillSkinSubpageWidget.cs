/*
 * Shows a three-tab page (skill skins, cast effects, attack effects) for one character: a preview
 * stage on the left and set cards, a learned-skill grid or an effect grid on the right. The UI is
 * built lazily and only once. ActivateAsync loads both catalogs in parallel from ICharacterService
 * and drops any result whose request version or character id is no longer current. While a preview
 * plays, _Process turns frame time into 60-per-second ticks and hands each new tick to the active
 * tab's renderer. Every teardown path goes through StopPreview, which releases sounds and frees
 * preview sprites.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Client.Services;
using DORSAREN.UI.OfficialKit;
using Lordemex.Client.Battle.Visual;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 偏好弹窗内的「技能特效」子页：头部三个子页签（技能皮肤 / 施法特效 / 攻击特效），
/// 左侧为预览台，右侧为套系卡片与已学技能（或特效列表）。
/// </summary>
public sealed partial class SkillSkinSubpageWidget : Control, IOfficialInteractiveControl
{
    // ===================== 布局常量（坐标全部相对本节点左上角）=====================
    private const float PageTotalW = 646f;
    /// <summary>
    /// The page is 646x466. The body starts at 48, so the 40-high header leaves an 8px gap, and the
    /// 418-high body panels fill the rest (466 - 48 = 418).
    /// </summary>
    private const float PageTotalH = 466f;

    private const float TopHeaderH = 40f;
    private const float BodyTopY = 48f;

    /// <summary>
    /// The left preview panel is 324 wide. The product panel starts at 336, leaving a 12px gap, and
    /// its 310 width ends exactly at PageTotalW (336 + 310 = 646).
    /// </summary>
    private const float PreviewPanelW = 324f;
    private const float BodyPanelH = 418f;

    private const float ProductPanelX = 336f;
    private const float ProductPanelW = 310f;

    private const float PreviewPad = 6f;
    /// <summary>
    /// The stage is the preview panel less a 6px pad on each side (324 - 12 = 312, 418 - 12 = 406).
    /// PreviewOriginX is therefore 156, the horizontal centre of the stage.
    /// </summary>
    private const float PreviewStageW = 312f;
    private const float PreviewStageH = 406f;
    private const float PreviewOriginX = PreviewStageW / 2f;
    private const float PreviewOriginY = 232f;

    private const float PreviewTitleY = 12f;
    private const float PreviewSubY = PreviewTitleY + 26f;
    private const float PreviewEmptyY = 182f;

    /// <summary>
    /// The effect tabs use a shorter 240-high stage with its origin 64 above the bottom (y = 176).
    /// The 162-high control strip starts at 250 and ends at 412, inside the 418 body panel.
    /// </summary>
    private const float PeStageH = 240f;
    private const float PeOriginY = PeStageH - 64f;
    private const float PeCtrlX = PreviewPad + 2f;
    private const float PeCtrlY = 250f;
    private const float PeCtrlW = 308f;
    private const float PeCtrlH = 162f;

    private const float PeRowLabelW = 42f;
    private const float PeRowLabelH = 26f;
    /// <summary>
    /// Each control row has a 42-wide label, then content starting at x = 44. The slider (260) and
    /// the variant host (264) both fit within the 308-wide strip.
    /// </summary>
    private const float PeSliderX = PeRowLabelW + 2f;   // 44
    private const float PeSliderW = 260f;
    private const float PeSliderH = 28f;
    private const float PeVariantRowY = 0f;
    private const float PeVariantHostX = PeSliderX;
    private const float PeVariantHostW = 264f;
    private const float PeVariantBtnH = 24f;
    private const float PeVariantGap = 4f;
    /// <summary>
    /// Rows are spaced 32 apart: variants at 0, hue at 32, saturation at 64, info at 96. The action
    /// row follows at 124.
    /// </summary>
    private const float PeHueRowY = PeVariantRowY + 32f;
    private const float PeSatRowY = PeVariantRowY + 64f;
    private const float PeInfoRowY = PeVariantRowY + 96f; // 96
    private const float PeInfoRowH = 22f;
    private const float PeActionRowY = PeVariantRowY + 124f; // 124
    private const float PeActionBtnW = 128f;
    private const float PeActionBtnH = 30f;
    private const float PeActionResetX = 16f;
    /// <summary>
    /// The equip button mirrors the reset button: 308 - 128 - 16 = 164, so both sit 16px in from
    /// their own edge.
    /// </summary>
    private const float PeActionEquipX = PeCtrlW - PeActionBtnW - 16f; // 164

    // 头部右侧子页签（技能皮肤 / 施法特效 / 攻击特效）。
    private const float SubTabW = 86f;
    private const float SubTabH = 28f;
    private const float SubTabY = 6f;
    /// <summary>
    /// Tab x positions step by 92 (an 86-wide button plus a 6px gap), so the last tab ends at 552 +
    /// 86 = 638, inside the 646 header.
    /// </summary>
    private const float SubTabSkillX = 368f;
    private const float SubTabCastX = 460f;
    private const float SubTabAttackX = 552f;

    private const float PeBannerY = 8f;
    private const float PeGridY = 42f;
    private const float PeGridViewH = 366f;
    private const float PeCardLeftPad = 2f;
    private const float PeCardTopPad = PeVariantRowY + 4f; // 4
    private const float PeCardW = 66f;
    private const float PeCardH = 76f;
    /// <summary>
    /// Effect cards advance 67 horizontally and 78 vertically, so four columns span 2 + 4 * 67 =
    /// 270.
    /// </summary>
    private const float PeColStep = PeCardW + 1f;
    private const float PeRowStep = PeCardH + 2f;
    private const float PeSlotX = 7f;

    private const float SetGridLeft = 12f;
    private const float SetGridTop = 10f;
    private const float SetColStep = 72f;
    private const float SetRowStep = 77f;
    private const float SetCardW = 70f;
    private const float SetCardH = 77f;
    private const float SetSlotX = 9f;
    private const float SetSlotY = 0f;
    private const float SetSlotEdge = 52f;
    private const float SetLabelY = 53f;
    private const float SetLabelH = 24f;
    private const float WearBadgeW = 42f;
    private const float WearBadgeH = 16f;

    private const float DividerX = 10f;
    private const float DividerY = 164f;
    private const float DividerW = 290f;
    private const float DividerH = 28f;

    private const float SkillGridX = 12f;
    private const float SkillGridY = 198f;
    private const float SkillGridViewW = 272f;
    private const float SkillGridViewH = 208f;
    /// <summary>
    /// The skill scroll bar sits 4px right of the 272-wide grid view (12 + 272 + 4 = 288) and is 14
    /// wide, so it ends at 302.
    /// </summary>
    private const float SkillScrollX = SkillGridX + SkillGridViewW + 4f;
    private const float SkillScrollW = 14f;
    private const float SkillCellLeftPad = 6f;
    private const float SkillCellTopPad = 4f;
    private const float SkillColStep = 64f;
    private const float SkillRowStep = 76f;
    private const float SkillSlotEdge = 50f;
    private const float SkillLabelX = -7f;
    private const float SkillLabelY = 50f;
    private const float SkillLabelW = 64f;
    private const float SkillLabelH = 24f;

    /// <summary>
    /// Shared column count for the grids laid out in four columns.
    /// </summary>
    private const int GridColumns = 4;

    private const float HeaderTitleX = 14f;
    private const float HeaderTitleY = 7f;
    private const float HeaderTitleW = 82f;
    private const float HeaderHintX = 98f;
    private const float HeaderHintY = 10f;
    private const float HeaderHintW = 264f;
    private const float HeaderLabelH = 24f;

    private const float OverlayInnerX = 12f;
    private const float OverlayInnerW = 300f;
    private const float OverlayInnerH = 24f;
    private const float EmptyHintX = OverlayInnerX + 4f;
    private const float EmptyHintW = OverlayInnerW - 8f;
    private const float EmptyHintH = 48f;
    private const float DividerTextY = 2f;
    private const float DividerTextH = DividerH - 4f;

    // ===================== 数据 =====================
    private GetSkillSkinCatalogResponseDto _catalog;
    /// <summary>
    /// Effect catalog of the current character. It is null until a successful load and is cleared
    /// whenever the character changes.
    /// </summary>
    private GetPerformEffectCatalogResponseDto _peCatalog;
    private EquippedPerformEffectSlotDto _equippedCast;
    private EquippedPerformEffectSlotDto _equippedAttack;
    private SubTabMode _activeSubTab;
    /// <summary>
    /// _characterId is the character last passed to ActivateAsync. The two loaded ids record which
    /// character each catalog was last loaded for; 0 means not loaded.
    /// </summary>
    private long _characterId;
    private long _loadedSkillSkinCharacterId;
    private long _loadedPerformCharacterId;
    /// <summary>
    /// Set while ActivateAsync awaits the catalogs and fed into UpdatePerformActionState.
    /// </summary>
    private bool _peCatalogLoading;

    // 施法 / 攻击两个特效页签的选中与预览色相各自独立。
    private int _selectedCastBaseSid;
    private int _selectedCastSid;
    private int _castPreviewHue;
    private int _castPreviewHsIndex;
    private int _selectedAttackBaseSid;
    private int _selectedAttackSid;
    private int _attackPreviewHue;
    private int _attackPreviewHsIndex;

    /// <summary>
    /// Always true for this page.
    /// </summary>
    public bool BlocksRightClickClose => true;

    /// <summary>
    /// Assigned from outside. It receives a control and a callback that produces the tooltip title
    /// and body when called.
    /// </summary>
    internal Action<Control, Func<(string Title, string Body)>> HoverTipBinder { get; set; }

    /// <summary>
    /// Guards EnsureUiBuilt so the node tree is created only once, whichever of _Ready or
    /// ActivateAsync runs first.
    /// </summary>
    private bool _uiBuilt;

    private OfficialNineSlice _headerBg;
    private OfficialRichText _headerHintLabel;
    private OfficialButton _tabSkillSkinBtn;
    private OfficialButton _tabCastEffectBtn;
    private OfficialButton _tabAttackEffectBtn;

    private OfficialNineSlice _previewBg;
    private ScrollContainer _previewStageClip;
    private Control _previewStageRoot;
    private Node2D _previewOrigin;
    private OfficialRichText _previewTitleLabel;
    private OfficialRichText _previewSubLabel;
    private OfficialRichText _emptyHintLabel;

    // 特效页签专属的预览台控制条：变体按钮 + 色相 / 饱和度滑块 + 信息行 + 重置 / 装备按钮。
    private Control _peControlsRoot;
    private Control _peVariantHost;
    private OfficialSlider _peHueSlider;
    private OfficialSlider _peSatSlider;
    private bool _peSyncingSliders;         // 静默同步滑块值，不触发预览重建
    private OfficialRichText _peInfoLabel;
    private OfficialButton _peResetColorBtn;
    private OfficialButton _peEquipBtn;

    private OfficialNineSlice _productBg;
    private Control _setGridRoot;
    private OfficialNineSlice _dividerBanner;
    private ScrollContainer _skillGridScroll;
    private Control _skillGridContent;
    private OfficialScrollBar _skillScrollBar;
    private bool _syncingScroll;

    // 特效页签右侧列表区（横幅 + 4 列卡片网格 + 滚动条）。
    private Control _peGridRoot;
    private OfficialNineSlice _peBanner;
    private OfficialRichText _peBannerLabel;
    private ScrollContainer _peGridScroll;
    private Control _peGridContent;
    private OfficialScrollBar _peScrollBar;
    private bool _peSyncingScroll;

    /// <summary>
    /// _previewTickAcc holds fractional preview ticks at 60 per second. It is reset to 0 by
    /// StopPreview.
    /// </summary>
    private bool _previewPlaying;
    private double _previewTickAcc;
    private OfficialBattleSound _activeSound;
    /// <summary>
    /// Incremented on every ActivateAsync. A completion whose captured version no longer matches is
    /// discarded as stale.
    /// </summary>
    private int _requestVersion;
    private bool _equipBusy;

    // =====================================================================
    // Godot 生命周期
    // =====================================================================

    public override void _Ready()
    {
        // Pass lets mouse events continue to the parent. Processing stays off until a preview
        // starts, so an idle page does no per-frame work.
        MouseFilter = Control.MouseFilterEnum.Pass;
        SetProcess(false);
        EnsureUiBuilt();
    }

    public override void _ExitTree()
    {
        // Releases sprites and sounds before the node leaves the tree.
        StopPreview("exit_tree");
        base._ExitTree();
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        // IsVisibleInTree is also false when an ancestor is hidden, so closing the surrounding
        // dialog stops playback as well.
        if (what == NotificationVisibilityChanged && !IsVisibleInTree())
        {
            StopPreview("hidden");
        }
    }

    public override void _Process(double delta)
    {
        // Nothing to advance when no preview runs, the page is hidden, or the duration is not
        // positive.
        if (!_previewPlaying || !IsVisibleInTree() || _previewDurationTicks <= 0)
        {
            return;
        }

        var prevAcc = _previewTickAcc;
        // Converts seconds into 60 Hz ticks; for example, a delta of 0.05s adds 3 ticks.
        _previewTickAcc += delta * 60d;
        if (_previewTickAcc >= _previewDurationTicks)
        {
            // Loops the preview: with a 30-tick duration, an accumulator of 31.5 wraps to 1.5. On
            // the skill-skin tab each wrap also restarts the skill sound.
            _previewTickAcc %= _previewDurationTicks;
            if (_activeSubTab == SubTabMode.SkillSkin)
            {
                ReplaySkillSound();
            }
        }
        else if (_activeSubTab == SubTabMode.SkillSkin
                 && prevAcc <= 0d
                 && _activeSound is null
                 && !string.IsNullOrEmpty(_activeSoundKey))
        {
            // First frame of a skill preview: the accumulator was still at 0, no sound node exists
            // yet, and a sound key is set, so the sound starts here rather than waiting for the
            // first loop.
            ReplaySkillSound();
        }

        // Clamps the tick to [0, duration - 1]. A 1-tick duration always renders tick 0.
        var tick = Mathf.Clamp((int)_previewTickAcc, 0, Math.Max(0, _previewDurationTicks - 1));
        // Skips redrawing when several frames fall inside the same tick. StopPreview sets
        // _lastRenderedTick to -1, so the first tick after a restart always renders.
        if (tick == _lastRenderedTick)
        {
            return;
        }

        _lastRenderedTick = tick;
        // The skill-skin tab and the two effect tabs use separate tick renderers.
        if (_activeSubTab == SubTabMode.SkillSkin)
        {
            ApplyPreviewTick(tick);
        }
        else
        {
            ApplyPerformPreviewTick(tick);
        }
    }

    // =====================================================================
    // 公共入口
    // =====================================================================

    public async Task ActivateAsync(long characterId)
    {
        // Builds the UI first, in case activation arrives before _Ready.
        EnsureUiBuilt();

        var switchedCharacter = characterId != _characterId;
        _characterId = characterId;
        // Captured so results from an older call can be recognised after the await.
        var version = ++_requestVersion;

        // 切角色：先把上一个角色的预览 / 套系 / 特效全量清空，再发起异步加载，
        // 避免加载期间窗口里残留上一个角色的内容。
        if (characterId <= 0L)
        {
            // A non-positive id clears everything, even if it equals the previous id, and returns
            // without calling the service.
            ResetCharacterBoundState("invalid_character");
            ApplySubTabVisibility();
            return;
        }

        // With the same character, the existing content stays on screen while the catalogs reload.
        if (switchedCharacter)
        {
            ResetCharacterBoundState("switch_character");
        }

        // 两张目录请求先全部发出再 await，让两者并行。
        _peCatalogLoading = true;
        // Refreshes the effect action buttons so they reflect the loading flag.
        UpdatePerformActionState();

        var characterService = DORSAREN.Client.Services.ServiceLocator.Get<ICharacterService>();
        if (characterService is null)
        {
            // Without the service, the loading flag is cleared and the method returns.
            // Already-loaded data is left as it was.
            _peCatalogLoading = false;
            UpdatePerformActionState();
            GameLog.W("[SkillSkinSubpage] ICharacterService unavailable");
            return;
        }

        // Both requests start before the await. The wrappers turn exceptions into null, so WhenAll
        // completes normally either way.
        var skillTask = FetchSkillSkinCatalogSafeAsync(characterService, characterId);
        var performTask = FetchPerformEffectCatalogSafeAsync(characterService, characterId);

        await Task.WhenAll(skillTask, performTask);
        // Stops here if a newer ActivateAsync began, the character changed, or this node was freed
        // during the await.
        if (version != _requestVersion || characterId != _characterId || !IsInstanceValid(this))
        {
            return;
        }

        _peCatalogLoading = false;

        // Both tasks have completed at this point, so Result does not block.
        var skillResponse = skillTask.Result;
        var performResponse = performTask.Result;

        if (skillResponse is not null && skillResponse.Success)
        {
            _loadedSkillSkinCharacterId = characterId;
            // Only the catalog that belongs to the visible tab also refreshes the preview.
            ApplyCatalogResponse(
                skillResponse,
                _activeSubTab == SubTabMode.SkillSkin /*refreshPreview*/);
        }
        else
        {
            GameLog.W($"[SkillSkinSubpage] GetSkillSkinCatalog failed cid={characterId} reason={skillResponse?.Reason}");
        }

        if (performResponse is not null && performResponse.Success)
        {
            _loadedPerformCharacterId = characterId;
            ApplyPerformCatalogResponse(
                performResponse,
                _activeSubTab != SubTabMode.SkillSkin /*refreshPreview*/);
        }
        else
        {
            // A null response was already logged inside the wrapper, so only a non-null failure is
            // logged here.
            if (performResponse is not null)
            {
                GameLog.W($"[SkillSkinSubpage] GetPerformEffectCatalog failed cid={characterId} reason={performResponse.Reason}");
            }

            if (_activeSubTab != SubTabMode.SkillSkin)
            {
                // Even when loading fails, the visible effect tab is redrawn from whatever effect
                // data remains.
                RefreshPerformSubtab(false);
            }
        }

        // Final pass so tab visibility and action buttons match the loaded data.
        ApplySubTabVisibility();
        UpdatePerformActionState();
    }

    private void ResetCharacterBoundState(string reason)
    {
        // Preview sprites and sounds are released before the data they depend on is cleared.
        StopPreview(reason);

        // 重置数据源
        _loadedSkillSkinCharacterId = 0L;
        _loadedPerformCharacterId = 0L;
        _peCatalogLoading = false;

        _catalog = null;
        _equipped.Clear();
        _learnedSkills.Clear();
        _skillIcons.Clear();
        _selectedSetId = "";
        _selectedSkillId = "";

        _peCatalog = null;
        _castBySid.Clear();
        _attackBySid.Clear();
        _equippedCast = null;
        _equippedAttack = null;
        _selectedCastBaseSid = 0;
        _selectedCastSid = 0;
        _castPreviewHue = 0;
        _castPreviewHsIndex = 0;
        _selectedAttackBaseSid = 0;
        _selectedAttackSid = 0;
        _attackPreviewHue = 0;
        _attackPreviewHsIndex = 0;

        // The flag is set around the slider resets so this silent sync does not trigger a preview
        // rebuild.
        _peSyncingSliders = true;
        _peHueSlider?.SetValue(0f, false);
        _peSatSlider?.SetValue(0f, false);
        _peSyncingSliders = false;

        // 清空 UI
        RebuildSetCards();
        RebuildSkillGrid();
        RebuildPerformGrid(new List<PerformEffectItemDto>());
        RebuildVariantButtons(null);
        UpdatePerformBanner(0);

        // 预览台占位文案回到默认状态
        if (_previewTitleLabel is not null)
        {
            // The placeholder title follows the active tab: skill prompt, cast title or attack
            // title.
            _previewTitleLabel.SetContent(_activeSubTab == SubTabMode.SkillSkin
                ? "请选择技能预览"
                : IsCastTab ? "施法特效" : "攻击特效");
        }
        if (_previewSubLabel is not null)
        {
            // ActivateAsync assigns _characterId before calling this, so a switch shows the
            // loading text and an invalid id shows an empty line.
            _previewSubLabel.SetContent(_characterId > 0L ? "正在加载特效目录..." : "");
        }
        if (_emptyHintLabel is not null)
        {
            _emptyHintLabel.Visible = false;
        }

        UpdatePerformActionState();
    }

    /// <summary>
    /// Any exception from the service is logged and becomes null, which the caller treats as a
    /// failed load.
    /// </summary>
    private static async Task<GetSkillSkinCatalogResponseDto> FetchSkillSkinCatalogSafeAsync(
        ICharacterService characterService,
        long characterId)
    {
        try
        {
            return await characterService.GetSkillSkinCatalogAsync(characterId);
        }
        catch (Exception ex)
        {
            GameLog.W($"[SkillSkinSubpage] GetSkillSkinCatalog exception cid={characterId}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Same pattern for the effect catalog: an exception is logged and null returned.
    /// </summary>
    private static async Task<GetPerformEffectCatalogResponseDto> FetchPerformEffectCatalogSafeAsync(
        ICharacterService characterService,
        long characterId)
    {
        try
        {
            return await characterService.GetPerformEffectCatalogAsync(characterId);
        }
        catch (Exception ex)
        {
            GameLog.W($"[SkillSkinSubpage] GetPerformEffectCatalog exception cid={characterId}: {ex.Message}");
            return null;
        }
    }


    /// <summary>
    /// 停止预览播放。<paramref name="reason"/> 传给被释放的音效节点；任何路径（手动、切套系、隐藏窗口）都
    /// 通过此方法收口，避免遗留 Sprite2D / 音效节点。
    /// 同时释放本控件直接子节点中残留的战斗音效节点。
    /// </summary>
    public void StopPreview(string reason)
    {
        // Duration 1 and last tick -1 put the tick logic back in its initial state. Turning
        // processing off halts _Process until a new preview starts.
        _previewPlaying = false;
        _previewTickAcc = 0d;
        _lastRenderedTick = -1;
        _previewDurationTicks = 1;
        _activeSoundKey = "";
        SetProcess(false);

        // The tracked sound is released only if its node still exists. The field is then cleared
        // in either case.
        if (_activeSound is not null && GodotObject.IsInstanceValid(_activeSound))
        {
            _activeSound.Release(reason);
        }
        _activeSound = null;

        // Also sweeps the direct children of this control, so effect-tab sounds that were never
        // tracked in _activeSound are released too.
        foreach (var child in GetChildren())
        {
            if (child is OfficialBattleSound sound && GodotObject.IsInstanceValid(sound))
            {
                sound.Release(reason);
            }
        }

        // Sprites are emptied and hidden at once, because QueueFree only deletes them at the end
        // of the frame. Already-freed entries are skipped.
        for (var i = 0; i < _previewLayers.Count; i++)
        {
            var sprite = _previewLayers[i].Sprite;
            if (!GodotObject.IsInstanceValid(sprite))
            {
                continue;
            }

            sprite.Texture = null;
            sprite.Visible = false;
            sprite.QueueFree();
        }

        _previewLayers.Clear();

        // Effect layers also drop their Material before being freed.
        for (var i = 0; i < _pePreviewLayers.Count; i++)
        {
            var img = _pePreviewLayers[i].Sprite;
            if (!GodotObject.IsInstanceValid(img))
            {
                continue;
            }

            img.Texture = null;
            img.Material = null;
            img.Visible = false;
            img.QueueFree();
        }

        _pePreviewLayers.Clear();
    }

    // =====================================================================
    // 测试辅助读取（不暴露 Live 控件实例）
    // =====================================================================

    internal int LoadedSetCount => _catalog?.Sets.Count ?? 0;

    internal string SelectedSetId => _selectedSetId;

    internal string SelectedSkillId => _selectedSkillId;

    /// <summary>
    /// Builds a new list on every read, following the current order of the skill slots.
    /// </summary>
    internal IReadOnlyList<string> VisibleSkillIds => _skillSlots.Select(s => s.Skill.RuleSkillId).ToList();

    internal IReadOnlyDictionary<string, string> EquippedBySkill => _equipped;

    internal bool IsPreviewPlaying => _previewPlaying;

    internal bool EmptyHintVisible => _emptyHintLabel is not null && _emptyHintLabel.Visible;

    /// <summary>头部子页签当前激活下标（0=SkillSkin / 1=Cast / 2=Attack）。</summary>
    internal int ActiveSubTabIndex => (int)_activeSubTab;

    /// <summary>施法特效目录总条目数。</summary>
    internal int LoadedCastEffectCount => _peCatalog?.CastEffects.Count ?? 0;

    /// <summary>攻击特效目录总条目数。</summary>
    internal int LoadedAttackEffectCount => _peCatalog?.AttackEffects.Count ?? 0;

    /// <summary>当前本角色已装备的施法特效（null = 空）。</summary>
    internal EquippedPerformEffectSlotDto EquippedCastEffect => _equippedCast;

    /// <summary>当前本角色已装备的攻击特效（null = 空）。</summary>
    internal EquippedPerformEffectSlotDto EquippedAttackEffect => _equippedAttack;

    /// <summary>当前页预览色相。</summary>
    internal int PreviewHue => CurrentPeHue;

    /// <summary>当前页预览饱和度档。</summary>
    internal int PreviewHsIndex => CurrentPeHsIndex;

    /// <summary>施法预览色相。</summary>
    internal int CastPreviewHue => _castPreviewHue;

    /// <summary>施法预览饱和度档。</summary>
    internal int CastPreviewHsIndex => _castPreviewHsIndex;

    /// <summary>攻击预览色相。</summary>
    internal int AttackPreviewHue => _attackPreviewHue;

    /// <summary>攻击预览饱和度档。</summary>
    internal int AttackPreviewHsIndex => _attackPreviewHsIndex;

    /// <summary>本控件活跃预览贴图数量（测试用）：技能皮肤图层与特效图层合计。</summary>
    internal int ActivePreviewTextureCount
    {
        // Counts only sprites that still exist, are visible and hold a texture. The count is 0
        // right after StopPreview, because both lists are cleared there.
        get
        {
            var n = 0;
            for (var i = 0; i < _previewLayers.Count; i++)
            {
                var s = _previewLayers[i].Sprite;
                if (GodotObject.IsInstanceValid(s) && s.Visible && s.Texture is not null) n++;
            }
            for (var i = 0; i < _pePreviewLayers.Count; i++)
            {
                var s = _pePreviewLayers[i].Sprite;
                if (GodotObject.IsInstanceValid(s) && s.Visible && s.Texture is not null) n++;
            }
            return n;
        }
    }

    internal bool IsPreviewSoundPlaying
    {
        get
        {
            // The tracked skill sound is checked first, then any battle-sound child of this
            // control, such as effect-tab sounds.
            if (_activeSound is not null
                && GodotObject.IsInstanceValid(_activeSound)
                && _activeSound.Playing)
            {
                return true;
            }

            // 施法/攻击特效音效节点也纳入检测。
            foreach (var child in GetChildren())
            {
                if (child is OfficialBattleSound sound
                    && GodotObject.IsInstanceValid(sound)
                    && sound.Playing)
                {
                    return true;
                }
            }
            return false;
        }
    }

    internal bool IsSetWearingBadgeVisible(string setId)
    {
        // Ordinal match on the set id. An unknown id or a card without a badge reads as false.
        var card = _setCards.FirstOrDefault(c => string.Equals(c.SetId, setId, StringComparison.Ordinal));
        return card?.WearBadge is not null && card.WearBadge.Visible;
    }

    internal bool IsSkillLockedMaskVisible(string skillId)
    {
        var slot = _skillSlots.FirstOrDefault(s => string.Equals(s.Skill.RuleSkillId, skillId, StringComparison.Ordinal));
        // An unknown skill id reads as false.
        return slot?.Cell is not null && slot.Cell.SkillLocked;
    }

    internal void SelectSetForTest(string setId)
    {
        OnSelectSet(setId);
    }

    /// <summary>测试：模拟点击头部子页签。</summary>
    internal void SelectSubTabForTest(int index)
    {
        // Only indexes 0 to 2 map to tabs; any other value is ignored.
        if (index < 0 || index > 2)
        {
            return;
        }

        SelectSubTab((SubTabMode)index);
    }

    internal void ClickSkillLeftForTest(string skillId)
    {
        // Does nothing when the skill is not in the visible grid.
        var slot = _skillSlots.FirstOrDefault(s => string.Equals(s.Skill.RuleSkillId, skillId, StringComparison.Ordinal));
        if (slot is not null)
        {
            OnSelectSkillForPreview(slot.Skill);
        }
    }

    internal Task ClickSkillRightForTestAsync(string skillId)
    {
        var slot = _skillSlots.FirstOrDefault(s => string.Equals(s.Skill.RuleSkillId, skillId, StringComparison.Ordinal));
        // An unknown id yields an already-completed task instead of an equip toggle.
        return slot is null ? Task.CompletedTask : ToggleEquipSkillAsync(slot.Skill);
    }

    // =====================================================================
    // UI 构建
    // =====================================================================

    private void EnsureUiBuilt()
    {
        if (_uiBuilt)
        {
            return;
        }
        _uiBuilt = true;

        // Sizes this control to the full page box before the children are added.
        OfficialSkinPresets.ApplyBox(this, 0f, 0f, PageTotalW, PageTotalH);
        _headerBg = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "SkillSkinHeaderBg");
        _headerBg.StretchFlag = 3;
        _headerBg.PatchMargins = OfficialSkinPresets.BattleInnerDeepSectionPatch;
        _headerBg.BlockInput = false;
        OfficialSkinPresets.ApplyBox(_headerBg, 0f, 0f, PageTotalW, TopHeaderH);
        AddChild(_headerBg);

        OfficialModalHelper.CreateRichLabel(
            _headerBg,
            "HeaderTitle",
            HeaderTitleX,
            HeaderTitleY,
            HeaderTitleW,
            HeaderLabelH,
            "技能特效",
            18,
            0,
            true,
            0xFFD966,
            1);

        _headerHintLabel = OfficialModalHelper.CreateRichLabel(
            _headerBg,
            "HeaderHint",
            HeaderHintX,
            HeaderHintY,
            HeaderHintW,
            HeaderLabelH,
            "左键预览，右键穿戴或卸下",
            16,
            0,
            true,
            0xF5EED8,
            1);

        // 头部右侧三个子页签。
        _tabSkillSkinBtn = CreateSubTabButton(_headerBg, "SubTabSkillSkin", "技能皮肤", SubTabSkillX, SubTabMode.SkillSkin);
        _tabCastEffectBtn = CreateSubTabButton(_headerBg, "SubTabCastEffect", "施法特效", SubTabCastX, SubTabMode.CastEffect);
        _tabAttackEffectBtn = CreateSubTabButton(_headerBg, "SubTabAttackEffect", "攻击特效", SubTabAttackX, SubTabMode.AttackEffect);

        // Both panels are built before ApplySubTabVisibility runs.
        BuildPreviewPanel();
        BuildProductPanel();
        ApplySubTabVisibility();
    }

    /// <summary>
    /// 创建一个子页签按钮（同一选择组内互斥选中），点击时分发到 <see cref="SelectSubTab"/>。
    /// </summary>
    private OfficialButton CreateSubTabButton(Node parent, string name, string caption, float x, SubTabMode mode)
    {
        var btn = OfficialSkinPresets.InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", name);
        OfficialSkinPresets.StylePresetButton(
            btn,
            "res://client/assets/官服原始/d14784e08fa34e6360f691efdbcf70fcb5ec16fba5c095994b26657033ce3248.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000004:3384",
            OfficialSkinPresets.SubHorizTabPatch,
            false);
        // Check mode plus the shared selection group make the three tabs one mutually exclusive
        // set.
        btn.CheckMode = 2;
        btn.SelectionGroup = "mall_skill_skin_subtab";
        btn.CaptionText = caption;
        btn.SetSelectedState(mode == _activeSubTab);
        OfficialSkinPresets.ApplyBox(btn, x, SubTabY, SubTabW, SubTabH);
        // Each lambda captures its own mode argument, so every button switches to its own tab.
        btn.Activated += () => SelectSubTab(mode);
        parent.AddChild(btn);
        return btn;
    }

    private void BuildPreviewPanel()
    {
        _previewBg = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "PanelPreview");
        _previewBg.StretchFlag = 3;
        // Unlike the header background, the preview panel blocks input.
        _previewBg.BlockInput = true;
        OfficialSkinPresets.ApplyBox(_previewBg, 0f, BodyTopY, PreviewPanelW, BodyPanelH);
        AddChild(_previewBg);

        // Used as a clipping window rather than for scrolling: horizontal scrolling is disabled
        // and the vertical bar is never shown, so anything drawn outside the 312x406 stage is cut
        // off.
        _previewStageClip = CreateScrollContainer();
        _previewStageClip.Name = "PreviewStageClip";
        _previewStageClip.MouseFilter = Control.MouseFilterEnum.Ignore;
        _previewStageClip.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        _previewStageClip.VerticalScrollMode = ScrollContainer.ScrollMode.ShowNever;
        OfficialSkinPresets.ApplyBox(_previewStageClip, PreviewPad, PreviewPad, PreviewStageW, PreviewStageH);
        _previewBg.AddChild(_previewStageClip);

        // Its minimum size equals the clip size, so the container has no scroll range.
        _previewStageRoot = CreateOverlayControl(mousePass: true);
        _previewStageRoot.Name = "PreviewStageRoot";
        _previewStageRoot.CustomMinimumSize = OfficialSkinPresets.Vec(PreviewStageW, PreviewStageH);
        OfficialSkinPresets.ApplyBox(_previewStageRoot, 0f, 0f, PreviewStageW, PreviewStageH);
        _previewStageClip.AddChild(_previewStageRoot);

        // Preview sprites hang under this origin at (156, 232), which is centred horizontally on
        // the stage.
        _previewOrigin = new Node2D
        {
            Name = "PreviewOrigin",
            Position = OfficialSkinPresets.Vec(PreviewOriginX, PreviewOriginY)
        };
        _previewStageRoot.AddChild(_previewOrigin);

        // The labels are children of the panel, not of the clipped stage, so they overlay it and
        // are never clipped with it.
        _previewTitleLabel = OfficialModalHelper.CreateRichLabel(
            _previewBg,
            "PreviewTitle",
            OverlayInnerX,
            PreviewTitleY,
            OverlayInnerW,
            OverlayInnerH,
            "请选择技能预览",
            16,
            1,
            true,
            0xFFD966,
            1);

        _previewSubLabel = OfficialModalHelper.CreateRichLabel(
            _previewBg,
            "PreviewSub",
            OverlayInnerX,
            PreviewSubY,
            OverlayInnerW,
            OverlayInnerH,
            "",
            16,
            1,
            true,
            0xF5EED8,
            1);

        _emptyHintLabel = OfficialModalHelper.CreateRichLabel(
            _previewBg,
            "EmptyHint",
            EmptyHintX,
            PreviewEmptyY,
            EmptyHintW,
            EmptyHintH,
            "当前角色暂未习得该套系可用技能",
            16,
            1,
            false,
            0xF5EED8,
            1);
        // Hidden until a set has no learned skill to show.
        _emptyHintLabel.Visible = false;

        // The effect-tab control strip is added last, after the shared labels.
        BuildPerformPreviewControls();
    }

}
