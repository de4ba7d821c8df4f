/*
 * Shows a chat window for one contact, built on a compiled scene that is mounted through
 * OfficialWholeUiHost, with a message list, a multi-line input, a send-setting popup and a model
 * preview on the right. _Ready mounts the scene and BindOfficialNodes wires the nodes and buttons,
 * then refreshes once. Data comes from FriendSessionStore (contacts, history, the close-after-send
 * choice) and ClientStore (party characters). _contactId is the shared state that every refresh
 * reads, and _shownModelSignature keeps the preview from reloading an unchanged model. The
 * right-hand button swaps the contact with the party leader through ICharacterService.
 */
using System;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Client.Services;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using DORSAREN.Social;

public partial class FriendChatPanel : DataBoundPanel
{
    /// <summary>
    /// Key used with the window manager both to create or fetch this panel and to toggle its
    /// visibility.
    /// </summary>
    public const int WINDOW_ID = 62;
    public static int PANEL_W { get; } = 638;
    public static int PANEL_H { get; } = 484;
    /// <summary>
    /// Width used by SetRightPaneFolded when the right pane is folded. PANEL_W is used otherwise.
    /// </summary>
    private static int FOLDED_W { get; } = 366;
    const string OfficialScenePath = "res://client/scenes/ui/official_compiled/whole-ui-46c640679a2802eabcd41b62f289cac0.tscn";

    OfficialWholeUiHost _host;
    OfficialScrollList _msgScroll;
    OfficialInput _inputBox;
    Control _sendSettingPopup;
    Control _tagKeepSelected;
    Control _tagCloseSelected;
    Control _showPaneBg;
    OfficialButton _btnFold;
    OfficialButton _btnUnfold;
    OfficialButton _btnZone;
    PetModelPreview _mainShowPreview;

    /// <summary>
    /// Contact every refresh reads. It keeps this initial value until SelectContact or a leader
    /// swap replaces it.
    /// </summary>
    long _contactId = 10000;
    bool _rightFolded;
    /// <summary>
    /// Set for the length of a leader swap. It blocks a second swap and keeps the button disabled.
    /// </summary>
    bool _swappingLeader;
    /// <summary>
    /// Signature of the model currently in the preview. RefreshShowModels compares against it so an
    /// unchanged contact does not reload the model.
    /// </summary>
    string _shownModelSignature = "";

    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;
    protected override StoreField[] DependsOn =>
        new[] { StoreField.Characters, StoreField.PartyOrder, StoreField.PartyMembership };

    public static void OpenWithContact(long contactId)
    {
        // The contact is selected before the window is shown, so OnOpened marks and draws the
        // right conversation. An already visible window is only brought to front, because toggling
        // it would close it.
        FriendSessionStore.EnsureInitialized();
        var wm = UIManager.Instance?.GetWindowManager();
        if (wm == null) return;
        var panel = wm.GetOrCreatePanel<FriendChatPanel>(WINDOW_ID);
        if (panel == null) return;
        panel.SelectContact(contactId);
        if (!wm.IsWindowVisible(WINDOW_ID)) wm.ToggleWindow(WINDOW_ID);
        else panel.MoveToFront();
    }

    public override void _Ready()
    {
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        HasTitleBar = false;
        IsDraggable = true;
        IsCloseable = true;
        base._Ready();
        FriendSessionStore.EnsureInitialized();
        // FriendSessionStore.Changed is a static event, and its delegate would keep this panel
        // reachable after it is freed. _ExitTree removes the handler.
        FriendSessionStore.Changed += OnStoreChanged;
        // The host must exist before BindOfficialNodes, which looks up every scene node through
        // it.
        _host = OfficialWholeUiHost.Mount(this, OfficialScenePath, "ImageBg");
        BindOfficialNodes();
    }

    public override void _ExitTree()
    {
        FriendSessionStore.Changed -= OnStoreChanged;
        _host?.Dispose();
        _host = null;
        base._ExitTree();
    }

    public override void OnOpened()
    {
        base.OnOpened();
        // Cleared so the next RefreshShowModels cannot match an earlier signature and reloads the
        // preview on every open.
        _shownModelSignature = "";
        FriendSessionStore.MarkRead(_contactId);
        HideTransientPopups();
        RefreshAll();
    }

    public override void OnClosed()
    {
        base.OnClosed();
        HideTransientPopups();
    }

    protected override void Refresh()
    {
        // Skipped while hidden. This path redraws header, button and models but not the message
        // list, which OnStoreChanged and RefreshAll rebuild.
        if (!IsVisibleInTree()) return;
        FriendSessionStore.SyncPartyContacts();
        RefreshHeader();
        RefreshZoneButton();
        RefreshShowModels();
    }

    public void SelectContact(long contactId)
    {
        // SelectContact can run before the node is ready when OpenWithContact creates the panel.
        // In that case only the id is stored, and the RefreshAll at the end of BindOfficialNodes
        // draws it.
        _contactId = contactId;
        FriendSessionStore.MarkRead(_contactId);
        if (IsNodeReady()) RefreshAll();
    }

    void OnStoreChanged()
    {
        // Session store changes touch names, history and contact models, so this path rebuilds the
        // messages too but leaves the party-based button alone.
        if (!IsInsideTree() || !Visible) return;
        RefreshHeader();
        RefreshMessages();
        RefreshShowModels();
    }

    void HideTransientPopups()
    {
        if (_sendSettingPopup != null) _sendSettingPopup.Visible = false;
    }

    void BindOfficialNodes()
    {
        // CB1：平台好友/情人/语音/扩展态无服务窗体→隐藏占位节点。
        _host.HideNodes(new[]
        {
            "RichLabelIDTitle", "EditID", "RichLabelID",
            "RichLabelGradeTitle", "EditGrade", "RichLabelGrade",
            "RichLabelLoveTitle", "EditLove", "RichLabelLove",
            "ButtonAdd", "ButtonSatisfy", "ButtonHistory", "ButtonReport",
            "ButtonVoice", "ImageVoice", "ButtonPop", "ButtonEmoji",
            "ButtonFold", "ButtonUnfold", "PanelSwitchMHShow", "PanelMhxiuSmall",
        });
        // 这些按键禁用、隐藏并忽略鼠标。
        foreach (var name in new[] { "ButtonHistory", "ButtonReport", "ButtonVoice", "ButtonPop" })
        {
            // A missing node is skipped, so a scene without one of these buttons still binds.
            var bt = _host.Field<OfficialButton>(name);
            if (bt != null)
            {
                bt.IsDisabled = true;
                bt.Visible = false;
                bt.MouseFilter = MouseFilterEnum.Ignore;
            }
        }
        var titleRt = _host.Field<OfficialRichText>("RichLabelNameTItle");
        if (titleRt != null) { titleRt.FontSize = 16; titleRt.BoundHeight = 22f; }
        var nameRt = _host.Field<OfficialRichText>("RichLabelName");
        if (nameRt != null)
        {
            nameRt.FontSize = 16;
            nameRt.BoundHeight = 22f;
            OfficialSkinPresets.ApplyBox(nameRt, 58f, 44f, 152f, 22f);
        }
        var surface = _host.Field<Control>("ImageContentBg");
        if (surface != null) OfficialSkinPresets.ApplyBox(surface, 12f, 72f, 330f, 275f);
        var bar = _host.Field<Control>("ImageBarBg");
        if (bar != null) OfficialSkinPresets.ApplyBox(bar, 330f, 72f, 12f, 275f);
        var root = _host.Root;
        var barScroll = _host.Field<OfficialScrollBar>("VScrollSingleHistory");
        if (barScroll != null) OfficialSkinPresets.ApplyBox(barScroll, 331f, 72f, 10f, 275f);
        if (root != null)
        {
            // The message list is created in code and added to the scene root rather than taken
            // from the scene. It then drives the scene's own scrollbar, which is moved to front so
            // it draws above the list.
            _msgScroll = OfficialSkinPresets.InstantiateKit<OfficialScrollList>("res://client/scripts/ui/official_kit/OfficialScrollList.tscn", "ChatMessageScroll");
            OfficialSkinPresets.ApplyBox(_msgScroll, 16f, 76f, 312f, 267f);
            root.AddChild(_msgScroll);
            if (barScroll != null)
            {
                _msgScroll.BindScrollBar(barScroll);
                barScroll.MoveToFront();
            }
        }

        _inputBox = _host.Field<OfficialInput>("MutiLineEditInput");
        if (_inputBox != null)
        {
            _inputBox.IsReadOnly = false;
            _inputBox.Multiline = true;
            _inputBox.FontSize = 16;
            // CB1：回车发送；Shift+回车插入换行。换行符交给编辑器默认行为。
            if (_inputBox.MultiLineEditor != null)
            {
                // Enter or keypad Enter without Shift sends. AcceptEvent consumes the key so the
                // editor inserts no newline. Echo repeats are ignored so holding Enter does not
                // send repeatedly. Shift+Enter falls through to the editor.
                _inputBox.MultiLineEditor.GuiInput += (ev) => {
                    if (ev is InputEventKey k && k.Pressed && !k.Echo &&
                        (k.Keycode == Key.Enter || k.Keycode == Key.KpEnter) &&
                        !k.ShiftPressed)
                    {
                        _inputBox.MultiLineEditor.AcceptEvent();
                        SendCurrentInput();
                    }
                };
            }
        }
        _host.BindButton("ButtonSend", SendCurrentInput);
        // ButtonArrow1 → 发送设置浮层（PanelSendSetting）：点击切换显示。
        _sendSettingPopup = _host.Field<Control>("PanelSendSetting");
        _tagKeepSelected = _host.Field<Control>("PanelSendSetting/PanelPanel1/ImageTagSelected");
        _tagCloseSelected = _host.Field<Control>("PanelSendSetting/PanelPanel2/ImageTagSelected");
        if (_sendSettingPopup != null)
        {
            _sendSettingPopup.Visible = false;
            _sendSettingPopup.MoveToFront();
        }
        // Toggles the popup and re-syncs its check marks each time it opens or closes.
        _host.BindButton("ButtonArrow1", () => {
            if (_sendSettingPopup == null) return;
            _sendSettingPopup.Visible = !_sendSettingPopup.Visible;
            if (_sendSettingPopup.Visible) _sendSettingPopup.MoveToFront();
            SyncSendSettingVisual();
        });
        // ButtonKeep：发送后保留窗口。
        _host.BindButton("PanelSendSetting/PanelPanel1/ButtonKeep", () => {
            // The choice is stored on FriendSessionStore rather than on the panel, so
            // SendCurrentInput and later panels read the same value.
            FriendSessionStore.CloseAfterSend = false;
            SyncSendSettingVisual();
            if (_sendSettingPopup != null) _sendSettingPopup.Visible = false;
        });
        // ButtonClose：发送后关闭窗口。
        _host.BindButton("PanelSendSetting/PanelPanel2/ButtonClose", () => {
            FriendSessionStore.CloseAfterSend = true;
            SyncSendSettingVisual();
            if (_sendSettingPopup != null) _sendSettingPopup.Visible = false;
        });

        _showPaneBg = _host.Field<Control>("ImageBck");
        _btnFold = _host.Field<OfficialButton>("ButtonFold");
        _btnUnfold = _host.Field<OfficialButton>("ButtonUnfold");
        _btnZone = _host.Field<OfficialButton>("ButtonZone");
        if (_btnZone != null)
        {
            // The button starts disabled with the invite caption until RefreshZoneButton finds the
            // contact in the party. The async swap is started and its task discarded.
            _btnZone.CaptionText = "邀请";
            _btnZone.IsDisabled = true;
            _btnZone.Activated += () => { _ = OnSwapWithLeaderAsync(); };
        }
        if (_showPaneBg != null)
        {
            // The preview fills ImageBck, so SetRightPaneFolded hides it along with that
            // background.
            _mainShowPreview = new PetModelPreview { AutoPlay = true };
            _mainShowPreview.SetAnchorsPreset(LayoutPreset.FullRect);
            _mainShowPreview.Init(240, 320);
            _showPaneBg.AddChild(_mainShowPreview);
        }
        if (_btnFold != null) _btnFold.Visible = false;
        if (_btnUnfold != null) _btnUnfold.Visible = false;

        SyncSendSettingVisual();
        // Sizes the panel and its scene for the unfolded layout before the first refresh.
        SetRightPaneFolded(false);
        RefreshAll();
    }

    void SyncSendSettingVisual()
    {
        bool closeChecked = FriendSessionStore.CloseAfterSend;
        if (_tagKeepSelected != null) _tagKeepSelected.Visible = !closeChecked;
        if (_tagCloseSelected != null) _tagCloseSelected.Visible = closeChecked;
    }

    void SetRightPaneFolded(bool folded)
    {
        _rightFolded = folded;
        if (_showPaneBg != null) _showPaneBg.Visible = !folded;
        if (_btnZone != null) _btnZone.Visible = !folded;
        // ButtonFold/ButtonUnfold 仅作折叠状态锚点，不再进入可点击状态（官方图须隐藏）。
        if (_btnFold != null) _btnFold.Visible = false;
        if (_btnUnfold != null) _btnUnfold.Visible = false;
        var sep = _host?.Field<Control>("ImageSep");
        if (sep != null) sep.Visible = !folded;
        // For example, unfolded gives 638, so the close button box starts at 638 - 25 = 613.
        // Folded gives 366, so it starts at 341. Panel, scene root and background all take the
        // same size.
        var targetW = folded ? FOLDED_W : (float)PANEL_W;
        CustomMinimumSize = OfficialSkinPresets.Vec(targetW, PANEL_H);
        Size = OfficialSkinPresets.Vec(targetW, PANEL_H);
        if (_host?.Root != null)
        {
            _host.Root.Size = OfficialSkinPresets.Vec(targetW, PANEL_H);
            var bg = _host.Field<Control>("ImageBg");
            if (bg != null) bg.Size = OfficialSkinPresets.Vec(targetW, PANEL_H);
            var close = _host.Field<Control>("ButtonClose");
            if (close != null)
                OfficialSkinPresets.ApplyBox(close, targetW - 25f, 3f, 20f, 20f);
        }
    }

    void SendCurrentInput()
    {
        if (_inputBox == null) return;
        // Trimming means whitespace-only input is rejected with a warning and the box keeps its
        // text.
        var text = (_inputBox.GetValue() ?? "").Trim();
        if (string.IsNullOrEmpty(text)) { Feedback.Emit(FeedbackEvent.Warning, "聊天", "不能发送空消息"); return; }
        var c = FriendSessionStore.GetContact(_contactId);
        // For a non-service contact the notice is shown, but the message is still cleared, stored
        // and drawn.
        if (c != null && !c.IsService)
            Feedback.Emit(FeedbackEvent.Notify, "好友聊天", "CB1 暂未接入真人私聊协议，请切换【梦幻精灵】咨询");
        _inputBox.SetValue("");
        FriendSessionStore.SendMessageTo(_contactId, text);
        // The list is redrawn right away instead of waiting for the store's Changed event.
        RefreshMessages();
        // Toggling the window closes it after the send when the close-after-send option is on.
        if (FriendSessionStore.CloseAfterSend) UIManager.Instance?.ToggleWindow(WINDOW_ID);
    }

    void RefreshAll()
    {
        FriendSessionStore.SyncPartyContacts();
        RefreshHeader();
        RefreshZoneButton();
        RefreshMessages();
        RefreshShowModels();
    }

    void RefreshHeader()
    {
        var c = FriendSessionStore.GetContact(_contactId);
        // An unknown contact leaves the previous name in the header.
        if (c == null) return;
        _host.SetRichText("RichLabelName", c.Name, 0x121423);
    }

    /// <summary>
    /// 右侧「邀请」按钮：当前联系人是队员（Characters[1..]）时可用，用于与队长交换位置；
    /// 超出出战人数的队员显示「雇佣」。
    /// </summary>
    void RefreshZoneButton()
    {
        // Looks up the contact's index in the party list. The contact must be past index 0,
        // because index 0 is the leader. With ActivePartyCount 3, a contact at index 2 gets the
        // invite caption and one at index 4 gets the hire caption. Not found (-1) or the leader
        // keeps it disabled.
        if (_btnZone == null) return;
        // 队长 = 当前编组第 0 位。
        var chars = ClientStore.Instance?.Characters;
        int partyCount = ClientStore.Instance?.ActivePartyCount ?? 0;
        int contactIndex = -1;
        if (chars != null)
        {
            for (int i = 0; i < chars.Count; i++)
            {
                if (chars[i]?.Id == _contactId) { contactIndex = i; break; }
            }
        }
        bool isPartyMember = contactIndex >= 1;
        var partySize = partyCount;
        if (isPartyMember)
        {
            _btnZone.CaptionText = contactIndex < partySize ? "邀请" : "雇佣";
            _btnZone.IsDisabled = _swappingLeader;
        }
        else
        {
            _btnZone.CaptionText = "邀请";
            _btnZone.IsDisabled = true;
        }
        _btnZone.RefreshAll();
    }

    /// <summary>
    /// 「邀请」：通过 ICharacterService.SwapPartyMembersAsync 将当前联系人（队员）与队长交换位置；
    /// 交换后若该联系人成为队长，则改为展示原队长。
    /// </summary>
    async Task OnSwapWithLeaderAsync()
    {
        // Rejects a second click while a swap is awaiting.
        if (_swappingLeader) return;
        var chars = ClientStore.Instance?.Characters;
        // A swap needs a leader plus at least one member.
        if (chars == null || chars.Count < 2) return;
        long oldLeaderId = chars[0].Id;        // 当前队长（第 0 位）
        long targetId = _contactId;
        if (targetId <= 0 || targetId == oldLeaderId) return;
        bool targetIsCurrentPartyMember = false;
        // Only a member at index 1 or later qualifies. The leader and non-party contacts were
        // already excluded or fall out here.
        for (int i = 1; i < chars.Count; i++)
        {
            if (chars[i]?.Id == targetId)
            {
                targetIsCurrentPartyMember = true;
                break;
            }
        }
        if (!targetIsCurrentPartyMember) return;

        _swappingLeader = true;
        // Redraws the button now so it shows disabled for the whole await.
        RefreshZoneButton();
        try
        {
            var service = ServiceLocator.Get<ICharacterService>();
            if (service != null)
            {
                // With no service registered nothing is swapped, and the check below finds the
                // leader unchanged.
                await service.SwapPartyMembersAsync(targetId, oldLeaderId);
            }

            var updated = ClientStore.Instance?.Characters;
            // If the swap put the contact at index 0, the panel switches to the former leader.
            // That keeps the button on a party member and usable for swapping back.
            if (updated != null &&
                updated.Count > 0 &&
                updated[0].Id == targetId)
            {
                _contactId = oldLeaderId;
            }
        }
        finally
        {
            _swappingLeader = false;
            // The panel may have been freed or removed while awaiting, so it refreshes only if
            // still valid and in the tree. The flag is cleared even when the swap throws.
            if (GodotObject.IsInstanceValid(this) && IsInsideTree()) RefreshAll();
        }
    }

    void RefreshMessages()
    {
        if (_msgScroll?.ContentRoot == null) return;
        var content = _msgScroll.ContentRoot;
        foreach (var child in content.GetChildren())
        {
            // Removing before QueueFree takes old rows out of the content at once, so the new rows
            // are not mixed with nodes still waiting to be freed.
            content.RemoveChild(child);
            child.QueueFree();
        }
        // Running top offset. Each row is placed at y and y grows by its height plus spacing,
        // ending as the total content height.
        float y = 0f;

        var contact = FriendSessionStore.GetContact(_contactId);
        if (contact != null && !contact.IsService)
        {
            var hintText = "CB1 暂未接入真人私聊协议，可切换【梦幻精灵】问答或点击右侧邀请切队长";
            float hintH = MeasureWrappedHeight(hintText, 304f, 16, 6f);
            var hint = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", "Cb1PrivateChatHint");
            OfficialSkinPresets.ApplyBox(hint, 2f, y, 304f, hintH);
            hint.FontSize = 16;
            hint.LineSpace = 4;
            hint.DefaultColorRgb = 0xA65200;
            hint.EdgeLen = 0;
            hint.Interactive = false;
            hint.SetContent(hintText);
            content.AddChild(hint);
            // Once in the tree, the larger of the measured height and the control's actual size is
            // used, so wrapped text is not overlapped by the next row.
            float hintUsedH = hint.IsInsideTree() ? Math.Max(hintH, hint.Size.Y) : hintH;
            y += hintUsedH + 6f;
        }

        foreach (var msg in FriendSessionStore.GetHistory(_contactId))
        {
            var header = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", "MsgHeader");
            OfficialSkinPresets.ApplyBox(header, 2f, y, 304f, 24f);
            header.FontSize = 16;
            header.SingleLine = true;
            header.BoundHeight = 24f;
            header.VerticalBoundAlign = 1;
            // Own messages and received messages get different header colors.
            header.DefaultColorRgb = msg.FromSelf ? 0x009F00 : 0x0000FF;
            header.EdgeLen = 0;
            header.Interactive = false;
            header.SetContent(msg.SenderName + "  " + msg.TimeText);
            content.AddChild(header);
            // Headers are single-line with a fixed 24 px height. Bodies use measured heights.
            y += 24f;

            float bodyH = MeasureWrappedHeight(msg.Content, 304f, 16, 4f);
            var body = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", "MsgBody");
            OfficialSkinPresets.ApplyBox(body, 2f, y, 304f, bodyH);
            body.FontSize = 16;
            body.LineSpace = 4;
            body.DefaultColorRgb = 0x121423;
            body.EdgeLen = 0;
            body.Interactive = false;
            body.SetContent(msg.Content);
            content.AddChild(body);
            float usedH = body.IsInsideTree() ? Math.Max(bodyH, body.Size.Y) : bodyH;
            y += usedH + 6f;
        }
        _msgScroll.SyncStaticChildrenVisibility();
        // The list takes its height from y instead of measuring children, and scrolling to offset
        // y asks for the end so the newest message shows.
        _msgScroll.PrecomputedContentHeight = y;
        _msgScroll.RefreshScrollMetrics();
        _msgScroll.ScrollToOffset(Math.Max(0f, y));
    }

    static float MeasureWrappedHeight(string text, float maxWidthPx, int fontSize, float padV)
    {
        // Empty text still gets one row. For font size 16 and padding 4 that is max(26, 28) = 28.
        if (string.IsNullOrEmpty(text)) return Mathf.Max(26f, fontSize + 8f + padV);
        var font = OfficialKitAssets.GetFont("res://client/assets/fonts/official_client0_hkyt_w5.ttf");
        int lines = 0;
        // CRLF is normalized first so a Windows line break counts as one break, not two. Each
        // blank paragraph adds one line.
        foreach (var para in text.Replace("\r\n", "\n").Split('\n'))
        {
            if (string.IsNullOrEmpty(para)) { lines++; continue; }
            if (font != null)
            {
                float seg = font.GetStringSize(para, HorizontalAlignment.Left, -1f, fontSize).X;
                // Each paragraph wraps at the width minus 8, never below 40. At width 304 a 700 px
                // paragraph gives ceil(700 / 296) = 3 lines. Without the font, about 16 characters
                // per line are assumed.
                lines += Math.Max(1, (int)MathF.Ceiling(seg / Math.Max(40f, maxWidthPx - 8f)));
            }
            else lines += Math.Max(1, (para.Length + 15) / 16);
        }
        // Three lines at size 16 with padding 4 give 3 * 23 + 4 = 73 px, and no result is below
        // 26.
        return Math.Max(26f, lines * (fontSize + 7f) + padV);
    }

    void RefreshShowModels()
    {
        if (_mainShowPreview == null) return;
        // A party character with this id takes priority and is shown with its full appearance. Its
        // signature is prefixed so it cannot match a contact signature.
        var character = ClientStore.Instance?.Characters?.Find(c => c?.Id == _contactId);
        if (character != null)
        {
            var sig = "char:" + OfficialWardrobeStageRenderer.BuildAppearanceSignature(character);
            if (string.Equals(sig, _shownModelSignature, StringComparison.Ordinal)) return;
            _shownModelSignature = sig;
            _mainShowPreview.LoadCharacter(character);
            return;
        }

        var contact = FriendSessionStore.GetContact(_contactId);
        var model = contact?.Model ?? "骨精灵";
        // The signature holds every value passed to Load, so a change in any of them reloads the
        // preview and nothing else does. A missing contact falls back to a fixed default model
        // name.
        var npcSig = contact == null ? "npc:" + model : $"c:{contact.Id}|{model}|{contact.IsSummon}|{contact.IsAdvanced}|{contact.IsMutated}|{contact.AuthCode}|{contact.VariantColorIndex}|{contact.MengyingThemeId}|{contact.ChildJinyiShapeId}|{contact.HasAccessory}|{contact.AccessoryColorIndex}";
        if (string.Equals(npcSig, _shownModelSignature, StringComparison.Ordinal)) return;
        _shownModelSignature = npcSig;
        // Summon contacts load with all their variant settings. Other contacts load only the model
        // name.
        if (contact != null && contact.IsSummon)
            _mainShowPreview.Load(model, contact.IsAdvanced, contact.IsMutated, contact.AuthCode, contact.VariantColorIndex, contact.MengyingThemeId, contact.ChildJinyiShapeId, contact.HasAccessory, contact.AccessoryColorIndex);
        else
            _mainShowPreview.Load(model, false);
    }
}
