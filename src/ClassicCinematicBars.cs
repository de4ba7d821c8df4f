/*
 * Shows two black bands that slide in from the top and bottom screen edges once the node is ready.
 * Their heights are fixed fractions of the control height: at 600 px that gives 70 and 140.
 * LayoutBars runs again on every resize and places the bands at their shown or hidden spots
 * according to _shown. SlideIn sets that flag and tweens both bands into view over 0.3 s.
 */
using Godot;

/// <summary>
/// 战斗/剧情浮层：上下两条黑色横带，创建后从屏幕边缘滑入。
/// </summary>
public partial class ClassicCinematicBars : Control
{
    private const float TOP_RATIO  = 70f / 600f;
    private const float BOT_RATIO  = 140f / 600f;
    private const float SLIDE_SEC = 0.30f;

    private ColorRect _top, _bot;
    private bool _shown;

    public override void _Ready()
    {
        MouseFilter = Control.MouseFilterEnum.Ignore;
        Position    = Vector2.Zero;
        Size        = new Vector2(UIManager.GAME_W, UIManager.GAME_H);

        _top = ClassicPanelTemplate.MakeTintMask(ClassicColorRules.With(ClassicColorRules.BLACK, 1f));
        _bot = ClassicPanelTemplate.MakeTintMask(ClassicColorRules.With(ClassicColorRules.BLACK, 1f));
        AddChild(_top);
        AddChild(_bot);

        Resized += LayoutBars;
        LayoutBars();

        SlideIn();
    }

    private void LayoutBars()
    {
        Vector2 sz = Size;
        float topH = sz.Y * TOP_RATIO;
        float botH = sz.Y * BOT_RATIO;
        _top.Size = new Vector2(sz.X, topH);
        _bot.Size = new Vector2(sz.X, botH);
        // When hidden, each band sits just outside its edge: the top band at -topH and the bottom
        // band at sz.Y.
        _top.Position = new Vector2(0, _shown ? 0f : -topH);
        _bot.Position = new Vector2(0, _shown ? sz.Y - botH : sz.Y);
    }

    private void SlideIn()
    {
        // The flag is set before tweening, so a resize during the slide lays the bands out at
        // their final positions.
        _shown = true;
        Vector2 sz = Size;
        float botH = sz.Y * BOT_RATIO;
        CreateTween().TweenProperty(_top, "position", new Vector2(0, 0), SLIDE_SEC)
            .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
        CreateTween().TweenProperty(_bot, "position", new Vector2(0, sz.Y - botH), SLIDE_SEC)
            .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
    }
}
