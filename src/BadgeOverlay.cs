/*
 * Hosts a 16×16 corner badge that turns a count into one of three looks: hidden at 0, a dot at 1,
 * or an animated number above 1. _Ready sizes the control, lets mouse input pass through, creates
 * the child OfficialBadge and draws the stored count. SetCount can run before or after _Ready,
 * because _Ready later redraws with whatever count is stored.
 */
using Godot;
using DORSAREN.UI.OfficialKit;

/// <summary>
/// 官服 16×16 角标容器（交由 OfficialBadge 显示官服动画数字）
/// </summary>
public partial class BadgeOverlay : Control
{
    public const int SIZE = 16;
    private int _count = 0;
    private OfficialBadge _badge;

    public int Count => _count;
    public OfficialBadge InnerBadge => _badge;

    public override void _Ready()
    {
        var y = OfficialSkinPresets.Vec(SIZE, SIZE);
        CustomMinimumSize = y;
        Size = y;
        MouseFilter = MouseFilterEnum.Ignore;
        EnsureBadge();
        UpdateView();
    }

    /// <summary>
    /// 设置计数（0 则隐藏，1 显示小红点，>1 显示官服动画数字）
    /// </summary>
    public void SetCount(int count)
    {
        // Negative input is clamped, so SetCount(-3) hides the overlay just as SetCount(0) does.
        _count = count < 0 ? 0 : count;
        // Before _Ready no badge is created here, so UpdateView only sets Visible until _Ready
        // applies the stored count.
        if (IsNodeReady()) EnsureBadge();
        UpdateView();
    }

    private void EnsureBadge()
    {
        // A badge that is still held and has not been freed is reused, so repeated calls never add
        // a second child.
        if (_badge != null && GodotObject.IsInstanceValid(_badge)) return;
        _badge = OfficialSkinPresets.EnsureKitChild<OfficialBadge>(
            this, "OfficialBadge",
            "res://client/scripts/ui/official_kit/OfficialBadge.tscn");
        _badge.MouseFilter = MouseFilterEnum.Ignore;
        _badge.MaxDisplayCount = 99;
    }

    private void UpdateView()
    {
        // Visibility is set before the badge check, so a zero count hides the overlay even when no
        // badge exists yet.
        Visible = _count > 0;
        if (_badge == null || !GodotObject.IsInstanceValid(_badge)) return;

        if (_count <= 0)
        {
            _badge.SetDot(false);
            return;
        }

        if (_count == 1)
        {
            _badge.SetDot(true);
        }
        else
        {
            // >1 显示动画数字
            _badge.SetCount(_count);
        }

        // 定位到右上角
        float badgeW = _badge.Size.X > 0 ? _badge.Size.X : _badge.CustomMinimumSize.X;
        // Unlaid-out sizes fall back to the minimum size or SIZE; a 12-wide badge in the 16-wide
        // box lands at x = 4, while a 24-wide one lands at x = −8 and sticks out to the left.
        float containerW = Size.X > 0 ? Size.X : SIZE;
        _badge.Position = OfficialSkinPresets.Vec(containerW - badgeW, 0);
    }
}
