/*
 * Mounts the chat input bar at the bottom-left of the HUD by loading a prebuilt scene, resizing
 * its parts to a 496×26 strip and hiding the buttons it does not use. The root dialog, its line
 * editor and the `_active` flag are shared by every method, and `SetActive` keeps tint,
 * placeholder and focus consistent with that flag. Typing flows from `OnLineEditInput` to
 * `TrySend`, which records history and then sends through `ChatClient` when connected, or falls
 * back to `LocalEcho`. The emote box opens a picker whose callback inserts a `#id` code at the
 * caret.
 */
using Godot;
using System;
using System.Collections.Generic;
using DORSAREN;
using DORSAREN.UI.OfficialKit;
using DORSAREN.Net;

/// <summary>
/// 输入框原生适配外壳：
/// 1. 调用 Official Kit 框架
/// 2. 挂载 whole-ui-298bd9f08ae710a74b012d80a7775c04 官方底图与交互层
/// </summary>
public partial class ChatInputBox : Control
{
    private const string ScenePath = "res://client/scenes/ui/official_compiled/whole-ui-298bd9f08ae710a74b012d80a7775c04.tscn";
    public const int TOTAL_W = 496;
    public const int BOX_H = 26;
    public const int PAD_LEFT = 0;
    public const int PAD_BOTTOM = 0;

    /// <summary>
    /// Every message is sent on this channel; the same value picks the colour and name for the
    /// offline echo.
    /// </summary>
    private const int SEND_CHANNEL = 2;
    /// <summary>
    /// Used only by `LocalEcho`. For example, sends at 5000 ms and 5600 ms are 600 ms apart, which
    /// is under 1000, so the second is refused.
    /// </summary>
    private const ulong LOCAL_RATE_LIMIT_MS = 1000;

    // ── Official UI Framework nodes ─────────────
    private OfficialDialog _dialog;
    private Control _outerBg; // ImageLiaoTianKuangBg
    private OfficialInput _officialInput; // SourceChatEdit
    private LineEdit _lineEdit;

    // ── State ──────────────────────────────────
    private bool _active = false;
    /// <summary>
    /// Zero means no offline message has been sent yet, so the first offline send is never
    /// throttled.
    /// </summary>
    private ulong _lastLocalSendMsec = 0;
    /// <summary>
    /// Holds at most 10 entries, oldest first; only consecutive duplicates are skipped.
    /// </summary>
    private readonly List<string> _history = new List<string>();
    /// <summary>
    /// -1 means the user is not browsing history; otherwise it indexes `_history`.
    /// </summary>
    private int _historyIdx = -1;

    /// <summary>
    /// Each child lookup is null-checked, so a node missing from the scene is skipped and no error
    /// is raised. The final `SetActive(false)` makes the bar start dimmed and unfocused.
    /// </summary>
    public override void _Ready()
    {
        // Root self-layout
        AnchorLeft = 0f; AnchorRight = 0f; AnchorTop = 1f; AnchorBottom = 1f;
        // Anchored to the bottom edge, a negative top offset raises the box 26 px above the
        // bottom, and it is 496 px wide.
        OffsetLeft = 0f; OffsetRight = TOTAL_W; OffsetTop = -BOX_H; OffsetBottom = 0f;
        // Ignore lets clicks on empty parts of the strip fall through to the game instead of being
        // swallowed by the root.
        MouseFilter = Control.MouseFilterEnum.Ignore;

        // Instantiate official scene
        var packed = ResourceLoader.Load<PackedScene>(ScenePath, null, ResourceLoader.CacheMode.Reuse);
        _dialog = packed.Instantiate<OfficialDialog>();
        _dialog.Name = "OfficialChatInputRoot";
        _dialog.Position = Vector2.Zero;
        _dialog.Size = OfficialSkinPresets.Vec(TOTAL_W, BOX_H); // 496 x 26 official box metrics
        _dialog.BindHudSurface(this, Control.MouseFilterEnum.Ignore);
        AddChild(_dialog);

        _outerBg = _dialog.GetNodeOrNull<Control>("ImageLiaoTianKuangBg");
        if (_outerBg != null)
        {
            // Align outer container left corner with our visible 456x26 box
            OfficialSkinPresets.ApplyBox(_outerBg, 2, 0, 456, 26);
        }

        // Hide mic & test2 buttons to match pure world chat layout
        var mic = _dialog.GetNodeOrNull<CanvasItem>("ButtonMic");
        if (mic != null) mic.Visible = false;
        var test2 = _dialog.GetNodeOrNull<CanvasItem>("ButtonTest2");
        if (test2 != null) test2.Visible = false;

        // 左侧「世界」蓝底文字按钮：点击切换到聊天输入 + 抢焦点
        var buttonSwitch = _dialog.GetNodeOrNull<OfficialButton>("ButtonSwitch");
        if (buttonSwitch != null)
        {
            buttonSwitch.CaptionText = "世界";
            buttonSwitch.Activated += () => { SetActive(true); };
        }

        // 隐藏 ButtonEffect
        var effect = _dialog.GetNodeOrNull<CanvasItem>("ButtonEffect");
        if (effect != null) effect.Visible = false;

        // Sync official scene inner coordinates to our exact combat width
        var bgInput = _dialog.GetNodeOrNull<OfficialNineSlice>("ImageChatInputBg");
        if (bgInput != null)
        {
            // The input background spans x 56 to 456, the same right edge as the 2 + 456 outer box
            // above.
            OfficialSkinPresets.ApplyBox(bgInput, 56, 0, 400, 26);
        }
        var bgPlaceholder = _dialog.GetNodeOrNull<OfficialNineSlice>("ImageChatWenLiBg");
        if (bgPlaceholder != null)
        {
            OfficialSkinPresets.ApplyBox(bgPlaceholder, 56, 0, 400, 26);
        }
        var emoteAnim = _dialog.GetNodeOrNull<OfficialNineSlice>("AnimateEmoteAnime");
        if (emoteAnim != null)
        {
            // 清 0 SourceOffset，让图片占满框
            emoteAnim.SourceOffset = Vector2.Zero;
            // 在固定位置放一个常驻头像框
            OfficialSkinPresets.ApplyBox(emoteAnim, 460, 0, 34, 26);
            // 头像框要能点击弹出表情盘
            emoteAnim.MouseFilter = Control.MouseFilterEnum.Stop;
            emoteAnim.GuiInput += (InputEvent ev) =>
            {
                if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
                {
                    OpenEmojiPicker();
                    // Consuming the click keeps it from reaching controls underneath.
                    emoteAnim.AcceptEvent();
                }
            };
        }

        _officialInput = _dialog.GetNodeOrNull<OfficialInput>("SourceChatEdit");
        if (_officialInput != null)
        {
            OfficialSkinPresets.ApplyBox(_officialInput, 62, 1, 388, 24);
            _officialInput.IsReadOnly = false;
            _officialInput.FontSize = 16;
            _officialInput.RefreshVisual();
            // `_lineEdit` is set only when the input node exists; every later method returns early
            // while it is null.
            _lineEdit = _officialInput.SingleLineEditor;
        }

        if (_lineEdit != null)
        {
            // Focus drives the active state in both directions, so clicking away deactivates the
            // bar.
            _lineEdit.FocusEntered += () => SetActive(true);
            _lineEdit.FocusExited += () => SetActive(false);
            _lineEdit.GuiInput += OnLineEditInput;
        }

        SetActive(false);
        GameLog.I("[OfficialHud] ChatInputBox mounted whole-ui-298bd9f08ae710a74b012d80a7775c04 world_channel=2");
    }

    /// <summary>点表情 → 弹出表情盘；选中后插入编码。</summary>
    private void OpenEmojiPicker()
    {
        if (_lineEdit == null) return;
        // 记下当前 caret，选中后插入到 caret 位置
        if (!_active) SetActive(true);
        // The caret is read before the popup opens because focus can move while the picker is
        // shown; the callback uses this captured value.
        int caret = _lineEdit.CaretColumn;
        EmojiPickerPopup.Open(id =>
        {
            InsertEmoji(id, caret);
        });
    }

    /// <summary>把表情编码 #N 插入到 caret 位置（保留前后原文），并把 caret 后移到插入文本末尾。</summary>
    private void InsertEmoji(int id, int caret)
    {
        if (_lineEdit == null) return;
        string text = _lineEdit.Text ?? "";
        // The text may have shrunk while the picker was open. A stored caret of 10 on a
        // 4-character text becomes 4.
        caret = Mathf.Clamp(caret, 0, text.Length);
        string code = "#" + id;
        _lineEdit.Text = text.Insert(caret, code);
        SetActive(true);
        _lineEdit.GrabFocus();
        // Example: text "hi", caret 1, id 5 gives "h#5i" with the caret at 3, just after the code.
        _lineEdit.CaretColumn = caret + code.Length;
        GameLog.D($"[ChatInput] 插入表情 {code} @caret={caret} · 现文本=\"{_lineEdit.Text}\"");
    }

    /// <summary>
    /// Only Enter presses that nothing else consumed arrive here. While inactive, Enter activates
    /// the bar and is marked handled. While active, the focused editor handles Enter itself.
    /// </summary>
    public override void _UnhandledInput(InputEvent e)
    {
        if (e is InputEventKey ek && ek.Pressed && !ek.Echo)
        {
            // Capture Enter key to open input box and focus it
            if ((int)ek.PhysicalKeycode == (int)Key.Enter || (int)ek.PhysicalKeycode == (int)Key.KpEnter)
            {
                if (!_active)
                {
                    SetActive(true);
                    GetViewport().SetInputAsHandled();
                }
            }
        }
    }

    /// <summary>
    /// Works only while active. Up and Down are ignored until something has been sent. With history
    /// [a,b,c], Up shows c (2) and another Up shows b (1). Down then shows c (2), and a further
    /// Down reaches index 3, which clears the line and resets the index to -1.
    /// </summary>
    private void OnLineEditInput(InputEvent e)
    {
        if (_lineEdit == null || !_active) return;
        if (e is InputEventKey ek && ek.Pressed && !ek.Echo)
        {
            int key = (int)ek.PhysicalKeycode;
            if (key == (int)Key.Enter || key == (int)Key.KpEnter)
            {
                _lineEdit.AcceptEvent();
                TrySend();
                return;
            }

            if (_history.Count == 0) return;

            if (key == (int)Key.Up)
            {
                // Stepping up stops at the oldest entry instead of wrapping.
                _historyIdx = (_historyIdx == -1) ? _history.Count - 1 : Mathf.Max(0, _historyIdx - 1);
                _lineEdit.Text = _history[_historyIdx];
                _lineEdit.CaretColumn = _lineEdit.Text.Length;
                _lineEdit.AcceptEvent();
            }
            else if (key == (int)Key.Down)
            {
                // Down does nothing unless browsing has started with Up.
                if (_historyIdx == -1) return;
                _historyIdx++;
                if (_historyIdx >= _history.Count)
                {
                    _historyIdx = -1;
                    _lineEdit.Clear();
                }
                else
                {
                    _lineEdit.Text = _history[_historyIdx];
                    _lineEdit.CaretColumn = _lineEdit.Text.Length;
                }
                _lineEdit.AcceptEvent();
            }
        }
    }

    /// <summary>
    /// Whitespace-only input just closes the bar. The line is cleared and history is updated before
    /// any await, so a rejected or throttled message still appears in history.
    /// </summary>
    private async void TrySend()
    {
        if (_lineEdit == null) return;
        string raw = _lineEdit.Text;
        if (string.IsNullOrWhiteSpace(raw))
        {
            SetActive(false);
            return;
        }

        int targetChannel = SEND_CHANNEL;
        string body = raw;

        // `^1` is the last element, so only a repeat of the most recent entry is dropped.
        if (_history.Count == 0 || _history[^1] != body)
        {
            _history.Add(body);
            if (_history.Count > 10) _history.RemoveAt(0);
        }
        _historyIdx = -1;

        _lineEdit.Clear();

        if (ChatClient.IsOpen)
        {
            GameLog.D($"[ChatInput] 发服务端 · [{targetChannel}] {body}");
            var resp = await ChatClient.SendAsync(targetChannel, body);
            // A null response shows nothing; only an explicit failure is reported on channel 4,
            // with a default reason when none is given.
            if (resp != null && !resp.Success)
            {
                // The panel is searched for by node name through the whole tree on every use, and
                // a missing panel is tolerated.
                var chatPanel = GetTree().Root.FindChild("A4ChatPanel", true, false) as A4ChatPanel;
                chatPanel?.AppendMessage(4, "#I[个人] " + (resp.Reason ?? "发送失败"));
                GameLog.D("[ChatInput] 发送被拒 · " + resp.Reason);
            }
        }
        else
        {
            LocalEcho(targetChannel, body);
        }
    }

    private void LocalEcho(int targetChannel, string body)
    {
        var chatPanel = GetTree().Root.FindChild("A4ChatPanel", true, false) as A4ChatPanel;

        ulong now = Time.GetTicksMsec();
        // The clock and stamp are both unsigned milliseconds, and the stamp is only updated when a
        // send passes this check.
        if (_lastLocalSendMsec > 0 && now - _lastLocalSendMsec < LOCAL_RATE_LIMIT_MS)
        {
            chatPanel?.AppendMessage(4, "#I[个人] 发言太频繁");
            return;
        }
        _lastLocalSendMsec = now;

        if (chatPanel != null)
        {
            string color = chatPanel.GetChannelColor(targetChannel);
            string name = chatPanel.GetChannelName(targetChannel);
            chatPanel.AppendMessage(targetChannel, $"#c{color}[{name}] 我：{body}");
        }

        // The bubble is shown even if no chat panel was found.
        BubbleManager.Instance?.ShowLocalPlayerChat(body);
        GameLog.D($"[ChatInput·离线] [{targetChannel}] {body}");
    }

    /// <summary>
    /// `GrabFocus` fires `FocusEntered`, which calls this method again. On that call `HasFocus` is
    /// already true, so it stops there instead of looping.
    /// </summary>
    private void SetActive(bool val)
    {
        _active = val;

        // Use official UI Framework visual tint transition to dim/highlight
        if (_dialog != null)
        {
            // Inactive alpha is 0xE6, which is 230/255, about 90%.
            _dialog.Modulate = OfficialKitAssets.Rgb(0xFFFFFF, val ? (byte)0xFF : (byte)0xE6);
        }

        if (_lineEdit != null)
        {
            // The placeholder hint shows only while the bar is active.
            _lineEdit.PlaceholderText = val ? "[拾梦] 输入消息..." : "";
            if (val && !_lineEdit.HasFocus())
            {
                _lineEdit.GrabFocus();
            }
            else if (!val && _lineEdit.HasFocus())
            {
                _lineEdit.ReleaseFocus();
            }
        }
    }
}
