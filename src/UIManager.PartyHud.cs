/*
 * Builds and refreshes the top-right HUD: the leader's character frame (A1), the leader's pet
 * frame (A2), a column of party member avatar pairs (A3), and a row of overworld status icons.
 * Battle pushes are kept in id-keyed caches (_activePets, _battleMemberHp, _battleMemberRage,
 * _battlePetHp). Changes to a pet assignment rebuild the whole HUD through BuildStatFrames. HP, MP
 * and rage syncs update bars on the existing frames in place. BuildStatFrames removes the old
 * nodes by name before recreating them, and the sync and re-hover code find frames by those same
 * names. The partial also carries the window helpers and the resolution and UI-scale handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORSAREN.UI;
using DORSAREN.Network;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.OverworldStatus;
using DORSAREN.Autoload;
using DORSAREN.UI.Hud;

public partial class UIManager : Node
{
    /// <summary>
    /// 战斗中推送召唤兽（charId→出战宠）：写 _activePets；若为队长同时写 _activePet，随后重建 HUD。
    /// </summary>
    public void SetBattleActivePet(long charId, PetListItemDto pet)
    {
        // Non-positive ids and null pets are ignored, so this method cannot clear a slot;
        // ClearBattleActivePet does that.
        if (charId <= 0 || pet == null) return;
        _activePets[charId] = pet;
        var charList = ClientStore.Instance?.Characters;
        // The leader is taken as the first entry of the character list; with no list, leaderId is
        // 0, which no accepted charId can match, so only the member cache changes.
        long leaderId = charList != null && charList.Count > 0 ? charList[0].Id : 0;
        if (charId == leaderId) _activePet = pet;
        GameLog.D($"[UIManager·召唤召还] SetBattleActivePet · char={charId} 宠='{pet.Name}'(Lv{pet.Level}) {(charId == leaderId ? "[队长]" : "[队员]")} → 重建 HUD(框+tooltip+自动战斗列表)");
        // The rebuild runs deferred, after the current call returns; every push queues its own
        // rebuild, and each one reads the caches as they are when it runs.
        CallDeferred(nameof(BuildStatFrames));
    }

    /// <summary>
    /// 战斗中移除召唤兽（charId）：召还时调。仅在缓存中确有该角色时清理并重建 HUD；
    /// 若为队长同时清空 _activePet。
    /// </summary>
    public void ClearBattleActivePet(long charId)
    {
        if (charId <= 0) return;
        // Remove returns false when nothing was cached for this character, so a recall for a
        // character with no pet causes no rebuild.
        if (_activePets.Remove(charId))
        {
            var charList = ClientStore.Instance?.Characters;
            long leaderId = charList != null && charList.Count > 0 ? charList[0].Id : 0;
            if (charId == leaderId) _activePet = null;
            GameLog.D($"[UIManager·召唤召还] ClearBattleActivePet · char={charId} 召还离场 → 重建 HUD");
            CallDeferred(nameof(BuildStatFrames));
        }
    }

    /// <summary>切队长纯本地：从 <see cref="_activePets"/> 缓存重指向新队长的出战宠并重建 HUD，无网络请求。</summary>
    private void RepointActivePetFromCache()
    {
        var charList = ClientStore.Instance?.Characters;
        long leaderId = charList != null && charList.Count > 0 ? charList[0].Id : 0;
        // TryGetValue writes null into _activePet when the new leader has no cached pet, so the A2
        // frame is rebuilt as the empty placeholder.
        _activePets.TryGetValue(leaderId, out _activePet);
        GameLog.D($"[Perf·切队长] RepointActivePetFromCache · leader={leaderId} 出战宠={(_activePet != null ? _activePet.Name : "无")} · 0 网络往返(读缓存)");
        // Unlike the battle push paths, the rebuild here runs immediately rather than deferred.
        BuildStatFrames();
    }

    /// <summary>
    /// 战斗中同步成员 HUD（charId → 气血/魔法/愤怒）。
    /// 数值写入缓存；仅当 charId 为队长时刷新 A1 框。rage&lt;0 表示本次不更新愤怒。
    /// </summary>
    public void SyncBattleCharHud(long charId, int hp, int hpMax, int mp, int mpMax,
        int hpCap = -1, int rage = -1, int rageMax = 150)
    {
        if (charId <= 0) return;
        // Values are cached for every member, whether or not a visible frame is updated below.
        _battleMemberHp[charId] = (hp, hpMax, mp, mpMax);
        // rage<0 为未传愤怒的调用面，保持缓存不变
        if (rage >= 0) _battleMemberRage[charId] = (rage, rageMax);

        // Only the leader's A1 frame has bars to update live; member avatars in A3 show no bars.
        if (charId == LeaderCharId() && hudLayer?.GetNodeOrNull("A1CharacterFrame") is StatInfoPanel p)
        {
            // hpCap defaults to -1 when the caller does not pass one.
            p.UpdateBarLive("气血", hp, hpMax, hpCap);
            p.UpdateBarLive("魔法", mp, mpMax);
            if (rage >= 0) p.UpdateBarLive("愤怒", rage, rageMax);
        }
    }

    /// <summary>
    /// 战斗中同步召唤兽 HUD（petId → 气血/魔法）。
    /// 数值写入缓存；仅当 petId 为当前队长出战宠时刷新 A2 框。
    /// </summary>
    public void SyncBattlePetHud(long petId, int hp, int hpMax, int mp, int mpMax)
    {
        if (petId <= 0) return;
        // A petId that is not the leader's current pet, including any other member's pet, only
        // updates the cache.
        _battlePetHp[petId] = (hp, hpMax, mp, mpMax);
        if (_activePet != null && petId == _activePet.Id
            && hudLayer?.GetNodeOrNull("PetInfoPanel") is StatInfoPanel p)
        {
            p.UpdateBarLive("气血", hp, hpMax);
            p.UpdateBarLive("魔法", mp, mpMax);
        }
    }

    /// <summary>播放吃药音效。</summary>
    public void PlayHealSfx()
    {
        SfxManager.Instance?.Play("吃药");
    }

    // ========== HUD 框 ==========
    /// <summary>
    /// 搭建 HUD：
    ///   A1 人框 = 右上角(GAME_W-宽,0)；
    ///   A2 宠框 = A1 左侧，间隔 1 像素；
    ///   A3 队员头像栏 = 框下方(y = 框高+4)，每组宠左人右；
    ///   状态行由 <see cref="BuildStatusRow"/> 生成。
    /// 队员索引由 <see cref="ActiveMemberIndices"/> 提供（跳过队长）。
    /// </summary>
    private void BuildStatFrames()
    {
        // Returns when no HUD layer has been set or it has already been freed.
        if (hudLayer == null || !GodotObject.IsInstanceValid(hudLayer)) return;

        // 清理旧节点
        foreach (string name in new[] { "A1CharacterFrame", "PetInfoPanel", "PartyAvatarColumn", "StatusRow" })
        {
            Node old = hudLayer.GetNodeOrNull(name);
            // RemoveChild runs before QueueFree because QueueFree only deletes the node at the end
            // of the frame; if the old node stayed a child, Godot would rename the new sibling
            // with the same name and the GetNodeOrNull lookups would miss it.
            if (old != null) { hudLayer.RemoveChild(old); old.QueueFree(); }
        }

        // ----- 玩家数据（队长 A1）-----
        int hpCur = 0, hpMax = 0, mpCur = 0, mpMax = 0;
        // 气血上限钳制值：取 derived.HpCap，缺省回落 hpMax
        int hpCap = -1;
        // These defaults apply when the leader has no Derived data; the bars then show 0 against
        // fallback maxima.
        int rageCur = 0, rageMax = DIALOGUE_HALF_H;
        long expCur = 0, expMax = 0;
        string charModel = null;
        var charList = ClientStore.Instance?.Characters;
        if (charList != null && charList.Count > 0)
        {
            var c0 = charList[0];
            charModel = c0.Model;
            expCur = c0.Exp;
            expMax = c0.LevelUpExp;
            if (c0.Derived != null)
            {
                hpCur = c0.Derived.CurrentHp; hpMax = c0.Derived.MaxHp;
                // A non-positive HpCap falls back to MaxHp, e.g. MaxHp 1000 with HpCap 0 gives a
                // cap of 1000.
                hpCap = c0.Derived.HpCap > 0 ? c0.Derived.HpCap : hpMax;
                mpCur = c0.Derived.CurrentMp; mpMax = c0.Derived.MaxMp;
                // 重建时带上当前愤怒值
                rageCur = c0.Derived.CurrentRage;
                rageMax = c0.Derived.MaxRage > 0 ? c0.Derived.MaxRage : DIALOGUE_HALF_H;
            }
        }

        // A zero maximum is replaced with 1 so each bar has a non-zero denominator; the long
        // experience values are cast to int for the bar.
        var barsA1 = new[]
        {
            new BarEntry("气血", COLOR_HP,   hpCur, hpMax > 0 ? hpMax : 1),
            new BarEntry("魔法", COLOR_MP,   mpCur, mpMax > 0 ? mpMax : 1),
            new BarEntry("愤怒", COLOR_RAGE, rageCur, rageMax),
            new BarEntry("经验", COLOR_EXP,  (int)expCur, expMax > 0 ? (int)expMax : 1, AsPercent: true)
        };
        var a1 = new StatInfoPanel("人", barsA1, charModel);
        a1.Name = "A1CharacterFrame";
        // Clicks on this frame call HandleAvatarClick with index 0 and, as the second argument,
        // whether the right button was pressed.
        a1.RightClickHealsLeader = true;

        int frameW    = StatInfoPanel.SpriteWidth();
        int frameH    = StatInfoPanel.SpriteHeight();
        int framesTop = 0;

        // All anchors are 0, so the offsets are absolute pixels: the frame spans x from GAME_W -
        // frameW to GAME_W, flush with the right edge.
        int a1Left = GAME_W - frameW;
        a1.AnchorLeft = 0f; a1.AnchorTop = 0f; a1.AnchorRight = 0f; a1.AnchorBottom = 0f;
        a1.OffsetLeft = a1Left; a1.OffsetTop = framesTop; a1.OffsetRight = a1Left + frameW; a1.OffsetBottom = framesTop + frameH;
        a1.SetMeta("show_in_battle", true);
        a1.MouseFilter = Control.MouseFilterEnum.Stop;
        // 左键/右键点击队长框
        a1.GuiInput += e =>
        {
            // Only presses of the left or right button are handled; releases and other buttons
            // pass through.
            if (e is InputEventMouseButton mb && mb.Pressed && (mb.ButtonIndex == MouseButton.Left || mb.ButtonIndex == MouseButton.Right))
            {
                HandleAvatarClick(0, mb.ButtonIndex == MouseButton.Right);
                // AcceptEvent stops the click from reaching controls underneath the frame.
                a1.AcceptEvent();
            }
        };
        hudLayer.AddChild(a1, false, Node.InternalMode.Disabled);
        // 入树后再按上限刷新气血条
        Callable.From(() => a1.UpdateBarLive("气血", hpCur, hpMax, hpCap)).CallDeferred();

        // 自动战斗面板：挂到 _autoTopLayer，始终压在其它面板之上
        windowManager.RegisterFactory(57, () =>
        {
            var p = new OfficialAutoBattlePanel { Name = "OfficialAutoBattlePanel", Visible = false };
            _autoTopLayer.AddChild(p);
            return p;
        });

        // ----- A2 召唤兽框 -----
        StatInfoPanel pet;
        if (_activePet != null)
        {
            var petBars = new[]
            {
                new BarEntry("气血", COLOR_HP, _activePet.CurrentHp, _activePet.MaxHp > 0 ? _activePet.MaxHp : 1),
                new BarEntry("魔法", COLOR_MP, _activePet.CurrentMp, _activePet.MaxMp > 0 ? _activePet.MaxMp : 1),
                new BarEntry("经验", COLOR_EXP, (int)_activePet.CurrentExp, _activePet.MaxExp > 0 ? (int)_activePet.MaxExp : 1, AsPercent: true)
            };
            // The leader's pet avatar is loaded at 48 px with the pet's appearance fields.
            var petImg = OfficialAvatarLoader.LoadPetAvatar(
                _activePet.Model,
                48,
                true,
                _activePet.IsMutated,
                _activePet.AuthCode,
                _activePet.VariantColorIndex,
                _activePet.MengyingThemeId,
                _activePet.ChildJinyiShapeId,
                _activePet.IsAdvanced);
            pet = new StatInfoPanel(_activePet.Name, petBars, null, petImg);
        }
        else
        {
            // Without an active pet, a placeholder frame with 0-of-1 bars keeps the A2 slot in
            // place.
            var barsPetEmpty3 = new[]
            {
                new BarEntry("气血", COLOR_HP, 0, 1),
                new BarEntry("魔法", COLOR_MP, 0, 1),
                new BarEntry("经验", COLOR_EXP, 0, 1)
            };
            pet = new StatInfoPanel("宠", barsPetEmpty3, null, null);
        }
        pet.Name = "PetInfoPanel";
        pet.RightClickHealsPet = true;
        int petFrameW = StatInfoPanel.SpriteWidth();
        int petMid1   = 1;                              // 与 A1 框的间隔
        // petX is the right edge of A2, one pixel left of A1. For example, with GAME_W 800 and
        // frame width 100, A1 spans 700..800 and A2 spans 599..699.
        int petX      = GAME_W - frameW - petMid1;
        int petFrameH = StatInfoPanel.SpriteHeight();
        pet.AnchorLeft = 0f; pet.AnchorTop = 0f; pet.AnchorRight = 0f; pet.AnchorBottom = 0f;
        pet.OffsetLeft = petX - petFrameW; pet.OffsetTop = framesTop; pet.OffsetRight = petX; pet.OffsetBottom = framesTop + petFrameH;
        pet.SetMeta("show_in_battle", true);
        pet.MouseFilter = Control.MouseFilterEnum.Stop;
        pet.GuiInput += e =>
        {
            if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && mb.Pressed)
            {
                // In battle, a left click is consumed without opening anything; outside battle it
                // toggles window 16.
                if (IsInBattle()) { pet.AcceptEvent(); return; }   // 战斗中只吞掉点击，不开窗口
                windowManager.ToggleWindow(16);
                pet.AcceptEvent();
            }
        };
        hudLayer.AddChild(pet, false, Node.InternalMode.Disabled);

        // ----- A3 队员头像栏 -----
        var memberIdxs = ActiveMemberIndices();
        // With no members, no column node is created; the later lookups use GetNodeOrNull and
        // tolerate its absence.
        if (memberIdxs.Count > 0)
        {
            // 位于框下方 4px
            var column = BuildPartyColumn(frameH + 4, memberIdxs);
            column.SetMeta("show_in_battle", true);
            hudLayer.AddChild(column, false, Node.InternalMode.Disabled);
        }

        // ----- 状态行 -----
        var statusRow = BuildStatusRow();
        statusRow.Name = "StatusRow";
        statusRow.SetMeta("show_in_battle", true);
        hudLayer.AddChild(statusRow, false, Node.InternalMode.Disabled);

        // HUD 节点移到最底层
        foreach (string n in new[] { "A1CharacterFrame", "PetInfoPanel", "PartyAvatarColumn", "StatusRow" })
        {
            Node bg = hudLayer.GetNodeOrNull(n);
            // Each MoveChild to index 0 puts the node first, so it is drawn behind its later
            // siblings; after the loop, StatusRow sits at index 0 and A1 at the highest of the
            // four.
            if (bg != null) { hudLayer.MoveChild(bg, 0); }
        }

        // 重建后鼠标若静止停在框上不会再触发 MouseEntered，延迟补发 tooltip
        CallDeferred(nameof(ReHoverHud));
    }

    /// <summary>
    /// 重建 HUD 后，按当前鼠标位置补显队长框或队员头像的 tooltip。
    /// </summary>
    private void ReHoverHud()
    {
        if (hudLayer == null || !GodotObject.IsInstanceValid(hudLayer)) return;
        // The viewport mouse position is compared against each frame's global rectangle.
        Vector2 mp = GetViewport().GetMousePosition();
        // A1 is checked first, and a hit there returns before any member avatar is tested.
        if (hudLayer.GetNodeOrNull("A1CharacterFrame") is StatInfoPanel a1 && a1.GetGlobalRect().HasPoint(mp))
        { a1.ShowTipNow(); return; }
        if (hudLayer.GetNodeOrNull("PartyAvatarColumn") is Control col)
        {
            foreach (var child in col.GetChildren())
            {
                // The walk follows the column → group → frame nesting built by BuildPartyColumn,
                // and picks out avatar frames by the member_char_idx meta set in
                // BuildFramedAvatar.
                if (child is Control mg) foreach (var cc in mg.GetChildren())
                {
                    if (cc is Control f && f.HasMeta("member_char_idx")
                        && f.GetGlobalRect().HasPoint(mp))
                    { ShowMemberTip(f, (int)f.GetMeta("member_char_idx"), (bool)f.GetMeta("member_is_pet")); return; }
                }
            }
        }
    }

    /// <summary>队员头像的 char_idx（按顺位，跳过队长 CharList[0]，忽略无模型的角色）</summary>
    private List<int> ActiveMemberIndices()
    {
        var res = new List<int>();
        var all = ClientStore.Instance?.Characters;
        if (all == null) return res;
        // The loop starts at 1 to skip the leader and stops at ActivePartyCount rather than the
        // list length. For example, with a count of 3 and index 2 lacking a model, the result is
        // [1].
        for (int i = 1; i < ClientStore.Instance.ActivePartyCount; i++)
            if (!string.IsNullOrEmpty(all[i].Model)) res.Add(i);
        return res;
    }

    /// <summary>队员区域的最大底边</summary>
    private int PartyAreaMaxBottom() => StatInfoPanel.SpriteHeight() + 4 + 176 + 12;

    /// <summary>A3 队员头像栏：每名队员一行（宠左人右，组内间隔 2px），行距 4px。</summary>
    private Control BuildPartyColumn(int y, List<int> memberIdxs)
    {
        const int frameW = 90;
        // Height is the avatar rows plus 4 px gaps between them, e.g. with avatar size 40 and
        // three members: 3*40 + 2*4 = 128.
        int colH = memberIdxs.Count * MEMBER_AVATAR_SIZE + (memberIdxs.Count - 1) * 4;
        var column = ClassicPanelTemplate.VBox();
        column.Name = "PartyAvatarColumn";
        ClassicPanelTemplate.ApplyConstant(column, "separation", 4);
        column.AnchorLeft = 0f; column.AnchorRight = 0f; column.AnchorTop = 0f; column.AnchorBottom = 0f;
        // The column is 90 px wide and flush with the right screen edge, below A1.
        column.OffsetLeft = GAME_W - frameW; column.OffsetTop = y;
        column.OffsetRight = GAME_W; column.OffsetBottom = y + colH;
        column.MouseFilter = Control.MouseFilterEnum.Ignore;

        var all = ClientStore.Instance?.Characters;
        foreach (int idx in memberIdxs)
        {
            var m = all[idx];
            var group = ClassicPanelTemplate.HBox();
            group.Name = $"MemberGroup{idx}";
            ClassicPanelTemplate.ApplyConstant(group, "separation", 2);
            group.CustomMinimumSize = new Vector2(frameW, MEMBER_AVATAR_SIZE);
            group.MouseFilter = Control.MouseFilterEnum.Ignore;
            // 队员的出战宠头像
            ImageTexture petAvatar = null;
            // The pet slot is always built; when the member has no cached pet, it shows only the
            // frame.
            if (_activePets.TryGetValue(m.Id, out var mPet) && mPet != null)
                petAvatar = OfficialAvatarLoader.LoadPetAvatar(mPet.Model, MEMBER_AVATAR_SIZE, true, mPet.IsMutated,
                    mPet.AuthCode, mPet.VariantColorIndex, mPet.MengyingThemeId, mPet.ChildJinyiShapeId, mPet.IsAdvanced);
            // 左 = 召唤兽
            var petFrame = BuildFramedAvatar(petAvatar, isPet: true, charIdx: idx, size: MEMBER_AVATAR_SIZE);
            group.AddChild(petFrame);
            // 右 = 人物
            var charAvatar = OfficialAvatarLoader.LoadCharacterAvatar(m.Model, MEMBER_AVATAR_SIZE);
            var charFrame = BuildFramedAvatar(charAvatar, isPet: false, charIdx: idx, size: MEMBER_AVATAR_SIZE);
            group.AddChild(charFrame);
            column.AddChild(group);
            GameLog.D($"[UIManager·队员组] 号位{idx} '{m.Name}' 宠={(_activePets.TryGetValue(m.Id, out var mm)&&mm!=null ? mm.Name : "无")} · 宠左人右");
        }
        GameLog.D($"[UIManager·队员组] 竖排 {memberIdxs.Count} 组 · y={y} colH={colH} groupW={frameW}(头像{MEMBER_AVATAR_SIZE} 组内gap{2} 行距{4})");
        return column;
    }

    /// <summary>带边框的头像格：底层为 WDF 边框贴图，上层为头像；悬停显示 tooltip，左/右键点击交由 <c>HandleAvatarClick</c>。</summary>
    private Control BuildFramedAvatar(Texture2D avatar, bool isPet, int charIdx, int size)
    {
        // The tier tokens are used here only for OuterBorderWidth, which sets the avatar inset.
        var tk = TierVisualConfig.Tokens[ContainerTier.T1_Core];
        var container = ClassicPanelTemplate.Node();
        container.Name = isPet ? "MemberPetFrame" : "MemberCharFrame";
        container.CustomMinimumSize = new Vector2(size, size);
        container.SetMeta("member_char_idx", charIdx);
        container.SetMeta("member_is_pet", isPet);
        container.MouseFilter = Control.MouseFilterEnum.Stop;
        // The hash selects which frame texture is loaded from the HUD frame atlas, one for pets
        // and one for characters.
        uint frameHash = isPet
            ? 0x363AAF1Bu   // 宠物头像框
            : 0x360B8373u;   // 人物头像框
        var frameTexFight = OfficialUiTextureLoader.LoadByWdfHash(HudSkinAtlas.FrameWdf(), frameHash);
        // If the frame texture fails to load, the container holds only the avatar.
        if (frameTexFight != null)
        {
            var frameRect = ClassicPanelTemplate.TexRect();
            frameRect.Texture = frameTexFight;
            frameRect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            frameRect.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            frameRect.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
            frameRect.MouseFilter = Control.MouseFilterEnum.Ignore;
            container.AddChild(frameRect);
        }
        if (avatar != null)
        {
            var tr = ClassicPanelTemplate.TexRect();
            tr.Texture = avatar;
            tr.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            tr.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
            tr.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            // 头像内缩，露出边框
            int innerGap = tk.OuterBorderWidth + 1;
            tr.OffsetLeft = innerGap; tr.OffsetTop = innerGap;
            tr.OffsetRight = -innerGap; tr.OffsetBottom = -innerGap;
            tr.MouseFilter = Control.MouseFilterEnum.Ignore;
            container.AddChild(tr);
        }
        // MouseEntered does not fire for a pointer already resting on a newly built frame;
        // ReHoverHud covers that case.
        container.MouseEntered += () => ShowMemberTip(container, charIdx, isPet);
        container.MouseExited += OnMemberAvatarExit;
        container.GuiInput += e => {
            if (e is InputEventMouseButton mb && mb.Pressed && (mb.ButtonIndex == MouseButton.Left || mb.ButtonIndex == MouseButton.Right))
            {
                // Here the second argument is the isPet flag, while the A1 frame passes the
                // right-button state in the same position.
                HandleAvatarClick(charIdx, isPet);
                container.AcceptEvent();
            }
        };
        return container;
    }

    /// <summary>
    /// 状态图标行的矩形：左边对齐 A2 宠框左沿，顶部位于框下方 4px；
    /// 可用宽度到右侧队员栏(90px)再留 6px，按每格 图标+2px 计算列数。
    /// 纯计算，不依赖 hudLayer。
    /// </summary>
    internal static Rect2 ComputeStatusRowRect(int statusCount, int gameW = -1)
    {
        // The optional gameW lets callers compute the layout for a width other than GAME_W.
        int W = gameW > 0 ? gameW : GAME_W;
        int frameW = StatInfoPanel.SpriteWidth();
        int petW   = StatInfoPanel.SpriteWidth();
        int frameH = StatInfoPanel.SpriteHeight();
        // Despite its name, petRight holds the left edge of A2, which is also the left edge of the
        // status row.
        int petRight = W - frameW - 1 - petW;         // A2 左沿 x
        int colMax   = W - 90 - 6;                    // 右侧队员栏 90 宽，再留 6
        int minW = STATUS_ICON_SIZE;
        int colWidth = Math.Max(minW, colMax - petRight);
        // Adding 2 to the width allows for there being no gap after the last icon. For example,
        // with icon size 24 and colWidth 100: cols = 102/26 = 3. Seven statuses then give rows 3,
        // usedW = 3*24 + 2*2 = 76 and usedH = 76.
        int cols = Math.Max(1, (colWidth + 2) / (STATUS_ICON_SIZE + 2));
        // Zero statuses yield a zero-size rectangle at the same origin.
        int rows = statusCount > 0 ? (statusCount + cols - 1) / cols : 0;
        int colUsed = statusCount > 0 ? Math.Min(statusCount, cols) : 0;
        int usedW = colUsed > 0 ? colUsed * STATUS_ICON_SIZE + (colUsed - 1) * 2 : 0;
        int usedH = rows > 0 ? rows * STATUS_ICON_SIZE + (rows - 1) * 2 : 0;
        int barH  = frameH + 4;
        return new Rect2(petRight, barH, usedW, usedH);
    }

    /// <summary>
    /// 状态图标行：只显示已注册的大地图状态，位置由 <see cref="ComputeStatusRowRect"/> 给出。
    /// </summary>
    private Control BuildStatusRow()
    {
        // Only statuses known to the registry are counted, so the rectangle matches the number of
        // slots actually added below.
        var statusList = ClientStore.Instance?.OverworldStatuses;
        int shown = 0;
        if (statusList != null)
            foreach (var s in statusList)
                if (OverworldStatusRegistry.Get(s.StatusId) != null) shown++;
        var rect = ComputeStatusRowRect(shown);
        // Columns are recomputed with the same formula as ComputeStatusRowRect; rect.Position.X
        // equals its petRight, so both agree on the column count.
        int colMax = GAME_W - 90 - 6;
        int minW = STATUS_ICON_SIZE;
        int colWidth = Math.Max(minW, colMax - (int)rect.Position.X);
        int cols = Math.Max(1, (colWidth + 2) / (STATUS_ICON_SIZE + 2));
        // With nothing shown, one column is used so the grid still gets a positive column count.
        int gridCols = shown > 0 ? Math.Min(shown, cols) : 1;

        var grid = ClassicPanelTemplate.Grid(gridCols, 2, 2);
        grid.Name = "StatusIconGrid";
        grid.AnchorLeft = 0f; grid.AnchorRight = 0f; grid.AnchorTop = 0f; grid.AnchorBottom = 0f;
        grid.OffsetLeft = rect.Position.X; grid.OffsetTop = rect.Position.Y;
        grid.OffsetRight = rect.Position.X + rect.Size.X; grid.OffsetBottom = rect.Position.Y + rect.Size.Y;
        grid.MouseFilter = Control.MouseFilterEnum.Ignore;

        if (statusList != null)
        {
            int idx = 0;
            for (int i = 0; i < statusList.Count; i++)
            {
                var s = statusList[i];
                var def = OverworldStatusRegistry.Get(s.StatusId);
                if (def == null) continue; // 未注册的状态跳过
                // idx advances only for added slots, so slot names stay consecutive even when
                // unregistered statuses are skipped.
                var slot = new OverworldStatusSlot { Name = $"StatusSlot{idx++}" };
                grid.AddChild(slot);
                // Setup runs after the slot has joined the grid, with the remaining time and
                // receipt timestamp as received.
                slot.Setup(STATUS_ICON_SIZE, def, s.RemainingSecAtReceipt, s.ReceiptMsec, s.Stacks);
            }
        }

        GameLog.D($"[UIManager·状态行] {shown} 图标 · 停靠召唤兽框下方(x={rect.Position.X}, y={rect.Position.Y}, size={rect.Size.X}x{rect.Size.Y}, cols={gridCols})");
        return grid;
    }

    // ========== 窗口工具 ==========
    public void SetHUDLayer(HUDLayer layer) => hudLayer = layer;
    public WindowManager GetWindowManager() => windowManager;

    public void ToggleWindow(int windowId) => windowManager.ToggleWindow(windowId);
    /// <summary>
    /// Only ShowWindow uses a null-conditional on windowManager; the toggle and close helpers
    /// dereference it directly.
    /// </summary>
    public void ShowWindow(int windowId) => windowManager?.ShowWindow(windowId);
    public void CloseWindow(int windowId) => windowManager.CloseWindow(windowId);

    // ========== 界面缩放 ==========
    /// <summary>当前界面缩放百分比。</summary>
    public int UiScalePercent => _uiScalePercent;

    /// <summary>切换分辨率（<see cref="ResolutionPresets"/>）。逻辑尺寸(预设宽+聊天栏, 预设高)乘以 OS DPI 缩放系数
    /// 得到窗口物理像素尺寸，居中后重新应用界面缩放。
    /// 需持久化时若在战斗中则忽略。
    /// </summary>
    public void ApplyResolution(int presetIndex, bool persist = true)
    {
        // 战斗中禁止切换
        if (persist && IsInBattle())
        {
            // Only persisted changes are refused in battle; a call with persist false still
            // resizes the window.
            GameLog.D($"[Resolution] 战斗中禁止切换分辨率 · 忽略");
            return;
        }
        // Out-of-range indices are clamped to the first or last preset.
        int idx = Math.Clamp(presetIndex, 0, ResolutionPresets.All.Length - 1);
        CurrentResolutionPresetIndex = idx;
        var p = ResolutionPresets.At(idx);
        // The chat column width is added to the preset width. For example, a 800x600 preset with a
        // 200 px chat gives a base of 1000x600, and an OS scale of 1.5 gives a 1500x900 window.
        int baseW = p.W + ResolutionPresets.ChatTotal;
        // 按 OS DPI 缩放与显示器可用区放大窗口
        _osDpiScale = ComputeOsDpiScale(baseW, p.H);
        _baseWinW = Mathf.RoundToInt(baseW * _osDpiScale);
        _baseWinH = Mathf.RoundToInt(p.H * _osDpiScale);
        // The resize-disabled flag is cleared before the size is set.
        DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.ResizeDisabled, false);
        DisplayServer.WindowSetSize(new Vector2I(_baseWinW, _baseWinH));
        CenterWindowOnScreen();
        // persist is false: the current scale is only reapplied to the new window size.
        ApplyUiScale(_uiScalePercent, persist: false);
        if (persist)
        {
            // Only persisted calls write the preset index to client config.
            ClientConfig.SetResolutionIndex(idx);
        }
        GameLog.I($"[Resolution] apply idx={idx} 窗口={_baseWinW}x{_baseWinH} uiScale={_uiScalePercent}% effectiveScale={EffectiveUiScalePercent}% persist={persist}");
    }

    /// <summary>OS DPI 缩放系数：取 dpi/96 与 可用区/基准尺寸 两者的较小值；结果非正时返回 1。</summary>
    private static float ComputeOsDpiScale(int baseW, int baseH)
    {
        int screen = DisplayServer.WindowGetCurrentScreen();
        float dpi = DisplayServer.ScreenGetDpi(screen);
        // A reported DPI of 144 gives 1.5; a non-positive DPI falls back to 1.
        float dpiScale = dpi > 0 ? dpi / 96.0f : 1f;   // Windows 缩放系数(100/125/150/200%)
        // 不超过显示器可用区能容纳的比例
        Vector2I usable = DisplayServer.ScreenGetUsableRect(screen).Size;
        // For example, a usable area of 1920x1040 with a 1000x600 base gives fit = min(1.92, 1.73)
        // = 1.73, so a DPI scale of 1.5 wins.
        float fit = Mathf.Min((float)usable.X / baseW, (float)usable.Y / baseH);
        float scale = Mathf.Min(dpiScale, fit);
        GameLog.I($"[Resolution][DPI] screen={screen} dpi={dpi} raw={dpiScale:F2} usable={usable.X}x{usable.Y} base={baseW}x{baseH} fit={fit:F2} → osScale={scale:F2}");
        // A non-positive result, such as from a zero-size usable area, falls back to 1.
        return scale > 0 ? scale : 1f;
    }

    /// <summary>自动界面缩放百分比(75-200)：以 1080 物理高度为 100%，按 5% 阶梯取整
    /// （`Mathf.RoundToInt(h/1080 × 20) × 5`)：1080p→100% 1440→135% 2160→200%</summary>
    public static int ComputeAutoUiScalePercent(int physicalHeight)
        => System.Math.Clamp(Mathf.RoundToInt(physicalHeight / 1080f * 20f) * 5, 75, 200);
}
