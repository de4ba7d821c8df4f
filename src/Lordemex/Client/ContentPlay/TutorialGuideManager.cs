/*
 * Shows one tutorial guide at a time on a top-level overlay, driven by "tutorial_guide_push"
 * messages from the network layer. The push handler only stores the payload. _Process then does
 * the work each frame: it checks whether the guide has expired against battle state, scene and
 * quest progress. It then finds the target's screen rect from the live UI and either fully reshows
 * the overlay or just moves its highlight. The skip button, ClearGuide and DismissIfGuideId all
 * end the guide by dropping the stored payload and hiding the overlay.
 */
using System;
using DORSAREN.Autoload;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Content;
using Lordemex.SharedLogic.Network.Dto.Quest;

namespace Lordemex.Client.ContentPlay;

/// <summary>
/// 口袋式单链路新手引导：顶层挂载官方 OfficialTutorialGuideOverlay。
/// </summary>
public partial class TutorialGuideManager : Node
{
    /// <summary>
    /// Set in _Ready and cleared in _ExitTree only while it still refers to this node, so a node
    /// leaving the tree does not null out a different instance.
    /// </summary>
    public static TutorialGuideManager? Instance { get; private set; }

    private CanvasLayer? _layer;
    private OfficialTutorialGuideOverlay? _overlay;

    /// <summary>
    /// The guide being shown; null means none. An active push replaces it wholesale, and ClearGuide
    /// nulls it.
    /// </summary>
    private TutorialGuidePushDto? _activeDto;

    /// <summary>
    /// Stays false until the push handler is registered. _Process keeps retrying in case
    /// NetworkAutoload was not found when _Ready ran.
    /// </summary>
    private bool _pushWired;
    /// <summary>
    /// Fingerprint of the config last passed to ShowGuide. Emptying it forces a full ShowGuide on
    /// the next frame that resolves a target.
    /// </summary>
    private string _lastAppliedSignature = string.Empty;

    /// <summary>记录引导期间是否曾处于战斗中，用于战斗结束后自动清除 battle_* 类引导。</summary>
    private bool _wasInBattle;

    public override void _Ready()
    {
        Instance = this;
        EnsureOverlayMounted();
        EnsurePushSubscribed();
    }

    /// <summary>
    /// Detaches the skip handler, but only while the overlay object is still valid.
    /// </summary>
    public override void _ExitTree()
    {
        if (Instance == this)
            Instance = null;
        if (_overlay != null && GodotObject.IsInstanceValid(_overlay))
            _overlay.SkipPressed -= OnOverlaySkipPressed;
    }

    public override void _Process(double delta)
    {
        if (!_pushWired)
            EnsurePushSubscribed();
        if (_activeDto == null || !_activeDto.Active)
            return;
        // Expiry is checked before any layout work, so an expired guide is cleared without looking
        // up its target.
        if (ShouldAutoExpire(_activeDto))
        {
            ClearGuide();
            return;
        }

        // Remounts the overlay if it was freed, for example together with its layer.
        if (_overlay == null || !GodotObject.IsInstanceValid(_overlay))
            EnsureOverlayMounted();
        if (_overlay == null)
            return;

        // A target that can't be resolved yet (panel closed, wrong battle state, layout not ready)
        // hides the overlay. Clearing the signature makes the next successful frame rebuild the
        // guide instead of only moving it.
        if (!TryResolveTargetRect(_activeDto, out var rect, out var pointerMode, out var focusStyle, out var bubbleText))
        {
            if (_overlay.Visible)
                _overlay.HideGuide();
            _lastAppliedSignature = string.Empty;
            return;
        }

        // The rect is left out of the signature on purpose. A target that only moves or resizes
        // goes through UpdateTargetRect, while a change to any field listed here, or a hidden
        // overlay, triggers a full ShowGuide.
        var sig =
            $"{_activeDto.GuideId}|{focusStyle}|{pointerMode}|{_activeDto.SpiritMood}|{bubbleText}|{_activeDto.AllowSkip}|{_activeDto.DimMask}";
        if (!_overlay.Visible || !string.Equals(_lastAppliedSignature, sig, StringComparison.Ordinal))
        {
            _lastAppliedSignature = sig;
            _overlay.ShowGuide(new TutorialGuideConfig
            {
                GuideId = _activeDto.GuideId,
                TargetRect = rect,
                BubbleText = bubbleText,
                FocusStyle = focusStyle,
                PointerMode = pointerMode,
                SpiritMood = _activeDto.SpiritMood,
                AllowSkip = _activeDto.AllowSkip,
                DimMask = _activeDto.DimMask
            });
        }
        else
        {
            _overlay.UpdateTargetRect(rect);
        }
    }

    private void EnsureOverlayMounted()
    {
        if (_overlay != null && GodotObject.IsInstanceValid(_overlay))
            return;

        // A fresh CanvasLayer at layer 20 is created on every remount, so the overlay draws above
        // canvas layers with lower numbers.
        _layer = new CanvasLayer { Name = "TutorialGuideTopLayer", Layer = 20 };
        AddChild(_layer);
        _overlay = OfficialSkinPresets.InstantiateKit<OfficialTutorialGuideOverlay>(
            "res://client/scripts/ui/official_kit/OfficialTutorialGuideOverlay.tscn",
            "OfficialTutorialGuideOverlay");
        // The skip handler is wired before the overlay enters the tree, and HideGuide runs last so
        // the overlay starts hidden.
        _overlay.SkipPressed += OnOverlaySkipPressed;
        _layer.AddChild(_overlay);
        _overlay.HideGuide();
    }

    private void EnsurePushSubscribed()
    {
        if (_pushWired)
            return;
        // Looks the autoload up by absolute path; a null result just leaves _pushWired false so
        // the next frame tries again.
        var net = GetNodeOrNull<NetworkAutoload>("/root/NetworkAutoload");
        if (net == null)
            return;
        net.RegisterPushHandler<TutorialGuidePushDto>("tutorial_guide_push", OnTutorialGuidePush);
        _pushWired = true;
    }

    /// <summary>
    /// A null or inactive push clears the guide. An active one records the battle state at push
    /// time, which seeds the battle_* expiry check, and resets the signature so the new guide is
    /// shown in full.
    /// </summary>
    private void OnTutorialGuidePush(TutorialGuidePushDto? dto)
    {
        if (dto == null || !dto.Active)
        {
            ClearGuide();
            return;
        }
        _activeDto = dto;
        _wasInBattle = UIManager.Instance?.IsInBattleForUi() == true;
        _lastAppliedSignature = string.Empty;
    }

    private void OnOverlaySkipPressed()
    {
        ClearGuide();
        // Runs after ClearGuide, so the toast appears with the overlay already hidden.
        ToastManager.Instance?.ShowToast("新手引导", "已跳过当前步骤引导", 2f, 0.4f, true);
    }

    public void ClearGuide()
    {
        _activeDto = null;
        _lastAppliedSignature = string.Empty;
        if (_overlay != null && GodotObject.IsInstanceValid(_overlay))
            _overlay.HideGuide();
    }

    /// <summary>若当前引导为指定引导，立即清除。</summary>
    public void DismissIfGuideId(string guideId)
    {
        // With no active guide the left side is null, so only a null guideId matches, and clearing
        // then changes nothing visible.
        if (string.Equals(_activeDto?.GuideId, guideId, StringComparison.Ordinal))
            ClearGuide();
    }

    /// <summary>
    /// Returns true once the guide no longer applies. _Process then calls ClearGuide.
    /// </summary>
    private bool ShouldAutoExpire(TutorialGuidePushDto dto)
    {
        var inBattle = UIManager.Instance?.IsInBattleForUi() == true;

        // battle_* 类引导：战斗结束后自动清除
        if (dto.TargetAnchor.StartsWith("battle_", StringComparison.OrdinalIgnoreCase))
        {
            // Tracks a battle round trip. For example, a push outside battle starts with the flag
            // false, entering battle sets it, and the first frame after leaving battle expires the
            // guide. A push that arrives mid-battle expires as soon as that battle ends.
            if (inBattle)
                _wasInBattle = true;
            else if (_wasInBattle)
                return true;
        }

        var tracker = TaskRegistry.Instance;

        // The exit-village guide has its own rules and returns early, so the quest 99001 checks
        // below never apply to it. It expires when the current scene id is 1506 or quest 99002 is
        // done.
        if (string.Equals(dto.GuideId, "step11_exit_village", StringComparison.Ordinal))
        {
            if (SceneManager.Instance?.CurrentSceneId == 1506)
                return true;

            if (tracker != null)
            {
                // Completion is checked in two places: presence in the completed list, or a
                // "completed" status in the full list.
                var done99002 = tracker.GetCompletedCategories().Exists(q => q.QuestId == 99002);
                if (done99002)
                    return true;
                var tu2 = tracker.GetAllCategories().Find(q => q.QuestId == 99002);
                if (tu2 != null
                    && string.Equals(tu2.Status, "completed", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        // For every other guide, quest 99001 being completed expires it. The named step guides
        // also expire once their objective id is gone from the current stage. An empty objective
        // list skips these per-step checks entirely.
        if (tracker != null)
        {
            var done99001 = tracker.GetCompletedCategories().Exists(q => q.QuestId == 99001);
            if (done99001)
                return true;
            var tu = tracker.GetAllCategories().Find(q => q.QuestId == 99001);
            if (tu != null && tu.CurrentStageObjectives.Count > 0)
            {
                if (string.Equals(tu.Status, "completed", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (dto.GuideId == "step1_tracker" && !tu.CurrentStageObjectives.Exists(static o => o.Id == "obj_s1_nainai"))
                    return true;
                if (dto.GuideId == "step2_bag_eat" && !tu.CurrentStageObjectives.Exists(static o => o.Id == "obj_s2_baozi"))
                    return true;
                if (dto.GuideId == "step4_equip_armor" && !tu.CurrentStageObjectives.Exists(static o => o.Id == "obj_s4_equip_armor"))
                    return true;
                if (dto.GuideId == "step6_equip_weapon" && !tu.CurrentStageObjectives.Exists(static o => o.Id == "obj_s6_equip_weapon"))
                    return true;
                if (dto.GuideId == "step8_set_pet" && !tu.CurrentStageObjectives.Exists(static o => o.Id == "obj_s8_active_pet"))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Fills the three style outputs with defaults from the payload ("arrow_down", "focus_ring",
    /// its bubble text) and then picks a target by anchor. Some branches override those styles. On
    /// false the rect stays default and _Process hides the overlay.
    /// </summary>
    private static bool TryResolveTargetRect(
        TutorialGuidePushDto dto,
        out Rect2 rect,
        out string pointerMode,
        out string focusStyle,
        out string bubbleText)
    {
        rect = default;
        pointerMode = string.IsNullOrWhiteSpace(dto.PointerMode) ? "arrow_down" : dto.PointerMode;
        focusStyle = string.IsNullOrWhiteSpace(dto.FocusStyle) ? "focus_ring" : dto.FocusStyle;
        bubbleText = dto.BubbleText ?? string.Empty;

        var ui = UIManager.Instance;
        if (ui == null)
            return false;

        var wm = ui.GetWindowManager();

        switch (dto.TargetAnchor)
        {
            case "quest_tracker":
            {
                // 战斗时不在任务追踪器上叠加新手引导。
                if (ui.IsInBattleForUi())
                    return false;
                var tu = ui.QuestTracker;
                if (tu != null && GodotObject.IsInstanceValid(tu) && tu.Visible && tu.IsInsideTree())
                {
                    // Only the listed guide ids tie the tracker highlight to a specific quest
                    // link. Every other guide id passes 0.
                    var anchorQuestId = dto.GuideId switch
                    {
                        "step1_tracker" or "step10_turnin" => 99001,
                        "step11_exit_village" => 99002,
                        _ => 0,
                    };
                    if (tu.TryGetTutorialNavLinkRect(out var navLink, anchorQuestId))
                    {
                        // Expands the link for the frame art and centres it on the link. For a
                        // 100×20 link: w = max(112, 112/0.658 − 20 ≈ 150.2) ≈ 150.2, and h =
                        // max(28, 28/0.5 − 20 = 36) = 36.
                        if (string.Equals(focusStyle, "btn_fx_frame", StringComparison.OrdinalIgnoreCase))
                        {
                            const float pad = 6f;
                            const float artU = 0.658f;
                            const float artV = 0.5f;
                            var w = MathF.Max(navLink.Size.X + pad * 2f, (navLink.Size.X + pad * 2f) / artU - 20f);
                            var h = MathF.Max(28f, (navLink.Size.Y + 8f) / artV - 20f);
                            var c0 = navLink.GetCenter();
                            rect = new Rect2(
                                c0.X - w * 0.5f,
                                c0.Y - h * 0.5f,
                                w,
                                h);
                        }
                        else
                        {
                            // Plain padding: a 100×20 link becomes 116 wide and max(26, 32) = 32
                            // high, centred on the link.
                            const int padAll = 8;
                            var w = navLink.Size.X + padAll * 2;
                            var h = MathF.Max(26f, navLink.Size.Y + 12f);
                            var c1 = navLink.GetCenter();
                            rect = new Rect2(c1.X - w * 0.5f, c1.Y - h * 0.5f, w, h);
                        }
                        return true;
                    }

                    // 有锚定任务且追踪器已展开、但本步导航链接尚未布局时，不退回整块追踪器区域，等待下一帧。
                    if (anchorQuestId > 0 && tu.IsExpanded)
                        return false;

                    // Falls back to the whole tracker, accepted only when both sides exceed one
                    // pixel.
                    rect = tu.GetGlobalRect();
                    return rect.Size.X > 1f && rect.Size.Y > 1f;
                }

                return false;
            }

            case "bag_item_slot":
            case "hud_bag_btn":
            {
                if (ui.IsInBattleForUi())
                    return false;
                // Prefers the item slot in the open inventory (TargetItemId, or 0 when null).
                // Otherwise it points at the bottom bar's bag HUD button, each with its own
                // pointer and focus style.
                var inv = wm?.GetPanel<InventoryPanel>(InventoryPanel.WINDOW_ID);
                if (inv is not null && GodotObject.IsInstanceValid(inv) && inv.Visible && inv.IsInsideTree())
                {
                    if (inv.TryGetTutorialBagItemRect(dto.TargetItemId ?? 0, out rect))
                    {
                        pointerMode = "mouse_right_click";
                        focusStyle = "focus_small";
                        return true;
                    }
                }

                if (ui.BottomBar?.TryGetHudButtonRect("道具", out rect) == true)
                {
                    pointerMode = "arrow_down";
                    focusStyle = "btn_fx_frame";
                    return true;
                }

                return false;
            }

            case "hud_leader_hp_bar":
            {
                // 战斗界面隐藏角色信息框时不再绘制新手引导。
                if (ui.IsInBattleForUi())
                    return false;
                var hud = ui.HudLayer;
                // Succeeds only when the named character frame exists, is visible and reports an
                // HP bar rect.
                if (hud?.GetNodeOrNull<StatInfoPanel>("A1CharacterFrame") is { } frame
                    && GodotObject.IsInstanceValid(frame) && frame.Visible
                    && frame.TryGetHpBarRect(out rect))
                {
                    return true;
                }

                return false;
            }

            case "pet_canzhan_btn":
            {
                if (ui.IsInBattleForUi())
                    return false;
                // Tries three targets in order: the pet panel's button, the pet info panel, then a
                // box beside the leader frame. Each one replaces the bubble text with its own
                // instruction.
                var petPanel = wm?.GetPanel<PetPanel>(PetPanel.WINDOW_ID);
                if (petPanel is not null && GodotObject.IsInstanceValid(petPanel) && petPanel.Visible && petPanel.IsInsideTree())
                {
                    if (petPanel.TryGetCanZhanButtonRect(out rect))
                    {
                        pointerMode = "arrow_down";
                        focusStyle = "btn_fx_frame";
                        bubbleText = "选中野猪后，点击下方【参战】按钮让它随行出战！";
                        return true;
                    }
                }

                // 兜底：召唤兽栏未打开时，指向右上角「宠」小头像框
                var petInfo = ui.HudLayer?.GetNodeOrNull<StatInfoPanel>("PetInfoPanel");
                if (petInfo is not null && GodotObject.IsInstanceValid(petInfo) && petInfo.Visible && petInfo.IsInsideTree())
                {
                    rect = petInfo.GetGlobalRect();
                    if (rect.Size.X > 1f && rect.Size.Y > 1f)
                    {
                        pointerMode = "arrow_up";
                        focusStyle = "btn_fx_frame";
                        bubbleText = "点击右上角【宠】头像框（或按 Alt+D）打开召唤兽栏，选中野猪后点击【参战】！";
                        return true;
                    }
                }

                if (ui.HudLayer is { } hudLayer
                    && GodotObject.IsInstanceValid(hudLayer) && hudLayer.Visible
                    && hudLayer.GetNodeOrNull<StatInfoPanel>("A1CharacterFrame") is { } leaderFrame
                    && GodotObject.IsInstanceValid(leaderFrame) && leaderFrame.Visible && leaderFrame.IsInsideTree())
                {
                    // Builds a sprite-sized box just left of the leader frame, with x clamped at
                    // 0. For example, a frame at x=900 with a sprite width of 60 gives x = 900 −
                    // 60 − 1 = 839.
                    var lr = leaderFrame.GetGlobalRect();
                    var sz = StatInfoPanel.SpriteWidth();
                    var spH = StatInfoPanel.SpriteHeight();
                    rect = new Rect2(MathF.Max(0f, lr.Position.X - sz - 1f), lr.Position.Y, sz, spH);
                    if (rect.Size.X > 1f && rect.Size.Y > 1f)
                    {
                        pointerMode = "arrow_up";
                        focusStyle = "btn_fx_frame";
                        bubbleText = "点击右上角【宠】头像框（或按 Alt+D）打开召唤兽栏，选中野猪后点击【参战】！";
                        return true;
                    }
                }

                return false;
            }

            case "battle_skill_btn":
            case "battle_skill_slot_0":
            {
                // Battle anchors need an active battle, the reverse of the other anchors.
                if (!ui.IsInBattleForUi())
                    return false;
                // Prefers skill slot 0 on the skill bar. If that bar is not available, it falls
                // back to the magic button in the open command menu.
                var skillBar = BattleSkillBar.Instance;
                if (skillBar != null
                    && GodotObject.IsInstanceValid(skillBar)
                    && skillBar.Visible
                    && skillBar.TryGetSkillSlotRect(0, out rect))
                {
                    pointerMode = "arrow_down";
                    focusStyle = "focus_small";
                    return true;
                }

                var panel = BattleCommandPanel.Instance;
                if (panel != null
                    && GodotObject.IsInstanceValid(panel)
                    && panel.IsCommandMenuVisible
                    && panel.TryGetMagicButtonRect(out rect))
                {
                    pointerMode = "arrow_left";
                    focusStyle = "btn_fx_frame";
                    return true;
                }

                return false;
            }

            case "battle_capture_btn":
            {
                if (!ui.IsInBattleForUi())
                    return false;
                // Resolves only while the command menu is visible and reports a capture button
                // rect.
                var panel = BattleCommandPanel.Instance;
                if (panel != null
                    && GodotObject.IsInstanceValid(panel)
                    && panel.IsCommandMenuVisible
                    && panel.TryGetCaptureButtonRect(out rect))
                {
                    pointerMode = "arrow_left";
                    focusStyle = "focus_ring";
                    return true;
                }

                return false;
            }

            // An unknown anchor never resolves, so the overlay stays hidden for as long as that
            // guide is active.
            default:
                return false;
        }
    }
}
