/*
 * Shows a fixed 116×141 party slot: an avatar over a name strip, plus a hover focus frame and a
 * confirm frame stacked on top. _Ready builds the children and loads both frame assets, and
 * Refresh pushes the current AvatarWasPath, MemberName, Confirmed and hover state onto them. Bind
 * and each left-button release end in Refresh. Mouse enter and exit notifications set _hover, and
 * _Process animates the focus frame only while _hover is set.
 */
using System;
using Godot;

/// <summary>
/// 队伍格子：头像、姓名、悬停焦点框与确定框
/// 规格：116×141像素
/// </summary>
public partial class ClassicPartyCell : Control
{
    public const int CELL_W = 116;
    public const int CELL_H = 141;
    public const int NAME_H = 22;

    [Export] public string AvatarWasPath { get; set; } = "";
    [Export] public string MemberName { get; set; } = "";
    [Export] public bool Confirmed { get; set; }

    public event Action OnLeftClick;
    public event Action<bool> OnConfirmed;

    private TextureRect _avatar;
    private TextureRect _focusFrame;
    private TextureRect _confirmFrame;
    private RichTextDisplay _nameLabel;
    private bool _hover;
    private double _focusAnimTime;
    private ClassicAssetLoader.WasAsset _focusAsset;
    private ClassicAssetLoader.WasAsset _confirmAsset;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        CustomMinimumSize = new Vector2(CELL_W, CELL_H);
        // A zero size would leave the full-rect frames below with no area, so the cell falls back
        // to its minimum size.
        if (Size == Vector2.Zero) Size = CustomMinimumSize;

        _avatar = new TextureRect
        {
            MouseFilter = MouseFilterEnum.Ignore,
            StretchMode = TextureRect.StretchModeEnum.KeepCentered
        };
        _avatar.Position = Vector2.Zero;
        // The avatar takes the top 119 px (141 − 22), leaving the bottom NAME_H strip for the
        // label placed at y = 119.
        _avatar.Size = new Vector2(CELL_W, CELL_H - NAME_H);
        AddChild(_avatar);

        _nameLabel = ClassicText.Rich("", 16, ClassicColorRules.WHITE, 0, true, CELL_W);
        _nameLabel.SetOutline(ClassicColorRules.BLACK, 2);
        _nameLabel.Position = new Vector2(0, CELL_H - NAME_H);
        _nameLabel.Size = new Vector2(CELL_W, NAME_H);
        AddChild(_nameLabel);

        _focusFrame = new TextureRect
        {
            MouseFilter = MouseFilterEnum.Ignore,
            StretchMode = TextureRect.StretchModeEnum.Keep,
            Visible = false
        };
        // The frames are added after the avatar and label so they draw over them, and the confirm
        // frame, added last, draws over the focus frame.
        _focusFrame.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_focusFrame);
        _focusAsset = ClassicAssetLoader.LoadWas("res://client/assets/经典风格/物品系统/队伍格子焦点.was");

        _confirmFrame = new TextureRect
        {
            MouseFilter = MouseFilterEnum.Ignore,
            StretchMode = TextureRect.StretchModeEnum.Keep,
            Visible = false
        };
        _confirmFrame.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_confirmFrame);
        _confirmAsset = ClassicAssetLoader.LoadWas("res://client/assets/经典风格/物品系统/队伍格子确定.was");
        // The confirm frame stays on frame [0, 0]; only the focus frame animates.
        if (_confirmAsset.Valid) _confirmFrame.Texture = _confirmAsset.Frames[0, 0];

        Refresh();
        GameLog.D("[ClassicPartyCell] _Ready · name=" + MemberName + " · 真核 5 层就位");
    }

    public void Bind(string avatarWasPath, string name, bool confirmed)
    {
        AvatarWasPath = avatarWasPath;
        MemberName = name;
        Confirmed = confirmed;
        Refresh();
    }

    /// <summary>
    /// Uses the children created in _Ready. An empty path or an invalid asset leaves the previous
    /// avatar texture in place.
    /// </summary>
    private void Refresh()
    {
        if (!string.IsNullOrEmpty(AvatarWasPath))
        {
            var a = ClassicAssetLoader.LoadWas(AvatarWasPath);
            if (a.Valid) _avatar.Texture = a.Frames[0, 0];
        }
        _nameLabel.SetText(MemberName ?? "");
        _confirmFrame.Visible = Confirmed;
        _focusFrame.Visible = _hover;
    }

    public override void _Process(double delta)
    {
        if (_hover && _focusAsset != null && _focusAsset.Valid && _focusAsset.FrameNum > 1)
        {
            _focusAnimTime += delta;
            // Plays four frames per second and wraps. For example, 1.3 s with FrameNum 6 gives
            // (int)5.2 = 5, and 5 % 6 = 5.
            int fi = (int)(_focusAnimTime * 4) % _focusAsset.FrameNum;
            _focusFrame.Texture = _focusAsset.Frames[0, fi];
        }
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Acts on release, not on press, of the left button.
        if (@event is InputEventMouseButton mb && !mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            Confirmed = !Confirmed;
            GameLog.D($"[ClassicPartyCell] LeftClick · name={MemberName} · Confirmed={Confirmed}");
            // Both events fire after the toggle, so OnConfirmed gets the new value. AcceptEvent
            // stops the click from reaching other controls.
            OnLeftClick?.Invoke();
            OnConfirmed?.Invoke(Confirmed);
            Refresh();
            AcceptEvent();
        }
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        if (what == NotificationMouseEnter)
        {
            _hover = true;
            _focusFrame.Visible = true;
            // Shows frame 0 at once. _focusAnimTime is never reset, so the next _Process jumps to
            // the frame for the total hover time so far.
            if (_focusAsset != null && _focusAsset.Valid)
                _focusFrame.Texture = _focusAsset.Frames[0, 0];
        }
        else if (what == NotificationMouseExit)
        {
            _hover = false;
            _focusFrame.Visible = false;
        }
    }
}
