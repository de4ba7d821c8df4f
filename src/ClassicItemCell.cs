/*
 * Builds a fixed 52-pixel item cell out of stacked child layers: background, quality border, icon,
 * stack count, lock mark and state overlay, each added in that order so later children draw on
 * top. _Ready creates the layers and must run before Bind, because Bind stores the item data in
 * the exported properties and Refresh then writes them into the layers. Pointer enter and exit
 * move the cell between Idle and Focused, and _Process animates the focus overlay while Focused.
 * Mouse button releases raise the left, right or double click events.
 */
using System;
using Godot;

/// <summary>
/// 经典背包物品格子（52×52）· 对标 Window_BagItemBox.cpp（story_04.md §3.2 第4层）。
/// 分层结构：bg 格子背景 → quality 品质边 → icon 物品图标 → stack 堆叠数 → lock 加锁 → state 状态叠加。
/// 状态机：Idle / Focused / Confirmed / Disabled。
/// </summary>
public partial class ClassicItemCell : Control
{
    public enum CellState { Idle, Focused, Confirmed, Disabled }
    public enum Quality { Normal, Green, Blue, Orange, Red }

    public event Action? OnLeftClick;
    public event Action? OnRightClick;
    public event Action? OnDoubleClick;

    [Export] public string IconWasPath { get; set; } = "";
    [Export] public string StackText { get; set; } = "";
    [Export] public Quality ItemQuality { get; set; } = Quality.Normal;
    [Export] public bool Locked { get; set; } = false;

    public const int CELL_SIZE = 52;
    public const int ICON_SIZE = 50;

    CellState _state = CellState.Idle;

    private TextureRect _bgLayer = null!;
    private TextureRect _qualityLayer = null!;
    private TextureRect _iconLayer = null!;
    private Label _stackLabel = null!;
    private TextureRect _lockLayer = null!;
    private TextureRect _stateLayer = null!;
    private ClassicAssetLoader.WasAsset? _focusAsset;
    private double _focusAnimTime;
    private bool _pendingDoubleClick;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        CustomMinimumSize = new Vector2(CELL_SIZE, CELL_SIZE);
        // A size already given by the parent or the scene is kept, and only a zero size is grown
        // to the minimum.
        if (Size == Vector2.Zero) Size = CustomMinimumSize;

        // 图层 ZOrder：背景→品质边→图标→状态——经 index 保序
        _bgLayer = MakeLayer("res://client/assets/经典风格/物品系统/物品格子背景.was", 0);
        // Children draw in the order they are added, so the background goes first to sit under
        // every other layer.
        AddChild(_bgLayer);

        _qualityLayer = new TextureRect { MouseFilter = MouseFilterEnum.Ignore, StretchMode = TextureRect.StretchModeEnum.Keep };
        _qualityLayer.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_qualityLayer);

        // A 1-pixel offset with a 50-pixel box centres the icon inside the 52-pixel cell and
        // leaves a 1-pixel margin on each side.
        _iconLayer = new TextureRect { MouseFilter = MouseFilterEnum.Ignore, StretchMode = TextureRect.StretchModeEnum.KeepCentered, Position = new Vector2(1, 1), Size = new Vector2(ICON_SIZE, ICON_SIZE) };
        AddChild(_iconLayer);

        _stackLabel = new Label
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Text = "",
            HorizontalAlignment = HorizontalAlignment.Left,   // C++: drawText(FConstants::X2+1, FConstants::Y2+1, …)
            VerticalAlignment = VerticalAlignment.Top,
        };
        _stackLabel.AddThemeColorOverride("font_color", ClassicColorRules.WHITE);        // 数字白色（story_04 §3.3）
        _stackLabel.AddThemeColorOverride("font_outline_color", ClassicColorRules.BLACK);
        _stackLabel.AddThemeConstantOverride("outline_size", 2);
        _stackLabel.AddThemeFontSizeOverride("font_size", 14);
        _stackLabel.Position = new Vector2(3, 2);   // X2+1, Y2+1
        AddChild(_stackLabel);

        // Starts hidden, and Refresh shows it only when Locked is true.
        _lockLayer = new TextureRect { MouseFilter = MouseFilterEnum.Ignore, StretchMode = TextureRect.StretchModeEnum.Keep, Visible = false, Position = new Vector2(35, 3) };
        AddChild(_lockLayer);
        var lockAsset = ClassicAssetLoader.LoadWas("res://client/assets/经典风格/物品系统/加锁图标.was");
        if (lockAsset.Valid) _lockLayer.Texture = lockAsset.Frames[0, 0];

        _stateLayer = new TextureRect { MouseFilter = MouseFilterEnum.Ignore, StretchMode = TextureRect.StretchModeEnum.Keep, Visible = false };
        _stateLayer.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_stateLayer);

        // Cached in a field because _Process reads its frames on every tick while Focused, whereas
        // the confirm and disable overlays are loaded again on each ApplyStateOverlay call.
        _focusAsset = ClassicAssetLoader.LoadWas("res://client/assets/经典风格/物品系统/格子焦点.was");

        // Runs once the layers exist, so property values set before _Ready are applied.
        Refresh();
    }

    private TextureRect MakeLayer(string wasPath, int frame)
    {
        var tr = new TextureRect { MouseFilter = MouseFilterEnum.Ignore, StretchMode = TextureRect.StretchModeEnum.Keep };
        tr.SetAnchorsPreset(LayoutPreset.FullRect);
        var asset = ClassicAssetLoader.LoadWas(wasPath);
        // A frame index at or past FrameNum leaves the texture null instead of indexing out of
        // range.
        if (asset.Valid && frame < asset.FrameNum) tr.Texture = asset.Frames[0, frame];
        return tr;
    }

    /// <summary>绑定物品数据。</summary>
    public void Bind(string iconWasPath, string stackText, Quality quality, bool locked)
    {
        // Bind calls Refresh, which touches the layer fields, so it may only be called after
        // _Ready has built them.
        IconWasPath = iconWasPath;
        StackText = stackText;
        ItemQuality = quality;
        Locked = locked;
        Refresh();
    }

    private void Refresh()
    {
        if (!string.IsNullOrEmpty(IconWasPath))
        {
            var asset = ClassicAssetLoader.LoadWas(IconWasPath);
            // 物品图标：取 0 号帧
            if (asset.Valid) _iconLayer.Texture = asset.Frames[0, 0];
        }
        else
        {
            _iconLayer.Texture = null;
        }

        // A null StackText shows as an empty label.
        _stackLabel.Text = StackText ?? "";
        ApplyQualityBorder();
        _lockLayer.Visible = Locked;
        ApplyStateOverlay();
    }

    private void ApplyQualityBorder()
    {
        // Normal quality clears the border, and every other quality maps to its own border asset
        // below.
        if (ItemQuality == Quality.Normal) { _qualityLayer.Texture = null; return; }
        string? path = ItemQuality switch
        {
            Quality.Green => "res://client/assets/经典风格/物品系统/装备品质边_绿.was",
            Quality.Blue => "res://client/assets/经典风格/物品系统/装备品质边_蓝.was",
            Quality.Orange => "res://client/assets/经典风格/物品系统/装备品质边_橙.was",
            Quality.Red => "res://client/assets/经典风格/物品系统/装备品质边_红.was",
            _ => null,
        };
        if (path != null)
        {
            var a = ClassicAssetLoader.LoadWas(path);
            if (a.Valid) _qualityLayer.Texture = a.Frames[0, 0];
        }
    }

    private void ApplyStateOverlay()
    {
        switch (_state)
        {
            case CellState.Focused:
                if (_focusAsset != null && _focusAsset.Valid)
                {
                    _stateLayer.Texture = _focusAsset.Frames[0, 0];
                    _stateLayer.Visible = true;
                }
                break;
            case CellState.Confirmed:
                {
                    var confirmAsset = ClassicAssetLoader.LoadWas("res://client/assets/经典风格/物品系统/格子确定.was");
                    if (confirmAsset.Valid) { _stateLayer.Texture = confirmAsset.Frames[0, 0]; _stateLayer.Visible = true; }
                    break;
                }
            case CellState.Disabled:
                {
                    var disableAsset = ClassicAssetLoader.LoadWas("res://client/assets/经典风格/物品系统/格子禁止.was");
                    if (disableAsset.Valid) { _stateLayer.Texture = disableAsset.Frames[0, 0]; _stateLayer.Visible = true; }
                    break;
                }
            default:
                // Idle, and any state without its own case, hides the overlay.
                _stateLayer.Visible = false;
                break;
        }
    }

    public override void _GuiInput(InputEvent @event)
    {
        // The double-click flag is only reported on the press, so it is saved here for the release
        // to read. On a double click, the first release raises OnLeftClick and the second press
        // sets the flag, so its release raises OnDoubleClick.
        if (@event is InputEventMouseButton press && press.Pressed && press.ButtonIndex == MouseButton.Left)
            _pendingDoubleClick = press.DoubleClick;
        if (@event is InputEventMouseButton mb && !mb.Pressed)
        {
            if (mb.ButtonIndex == MouseButton.Left)
            {
                if (_pendingDoubleClick) OnDoubleClick?.Invoke();
                else OnLeftClick?.Invoke();
            }
            else if (mb.ButtonIndex == MouseButton.Right)
            {
                OnRightClick?.Invoke();
            }
            // Every button release is consumed here, including buttons that raise no event, while
            // presses are passed on.
            AcceptEvent();
        }
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        // Hover only moves Idle to Focused and leave only moves Focused back to Idle, so Confirmed
        // and Disabled are never changed by pointer movement.
        if (what == NotificationMouseEnter && _state == CellState.Idle)
        {
            _state = CellState.Focused;
            // Resetting the clock restarts the animation at frame 0, which is the frame
            // ApplyStateOverlay shows.
            _focusAnimTime = 0;
            ApplyStateOverlay();
        }
        else if (what == NotificationMouseExit && _state == CellState.Focused)
        {
            _state = CellState.Idle;
            ApplyStateOverlay();
        }
    }

    public override void _Process(double delta)
    {
        // Single-frame focus assets are skipped, because their one frame is already set by
        // ApplyStateOverlay.
        if (_state == CellState.Focused && _focusAsset != null && _focusAsset.Valid && _focusAsset.FrameNum > 1)
        {
            _focusAnimTime += delta;
            // Plays six frames per second and wraps around. For example, with 4 frames at 0.9
            // seconds: 0.9 × 6 = 5.4, which truncates to 5, and 5 mod 4 gives frame 1.
            int f = (int)(_focusAnimTime * 6) % _focusAsset.FrameNum;
            _stateLayer.Texture = _focusAsset.Frames[0, f];
        }
    }
}
