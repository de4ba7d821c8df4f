/*
 * Computes a horizontal shake offset: Start sets power, period and duration, then each Tick
 * advances one frame, applying a sine swing whose amplitude falls linearly to zero.
 */
namespace Lordemex.SharedLogic.ContentProcess;

/// <summary>
/// 经典屏幕震动：每物理帧 Tick 一次；Offset 为水平位移（px），
/// 振幅 power，一次完整摆动 speed 帧，持续 frames 帧并线性衰减到 0。
/// </summary>
public sealed class SourceScreenShake
{
    private int _power;
    private int _period;
    private int _total;
    private int _elapsed;

    public bool Active { get; private set; }
    public float Offset { get; private set; }

    public void Start(int power, int speed, int frames)
    {
        _power = Math.Max(0, power);
        _period = Math.Max(1, speed);
        _total = Math.Max(0, frames);
        _elapsed = 0;
        Offset = 0f;
        Active = _power > 0 && _total > 0;
    }

    public void Tick()
    {
        if (!Active) return;
        _elapsed++;
        if (_elapsed >= _total)
        {
            Offset = 0f;
            Active = false;
            return;
        }
        double damp = 1d - _elapsed / (double)_total;
        // Example: power 10, speed 4, frames 20; at frame 1 damp is 0.95 and sin(π/2) is 1, giving
        // 9.5 px.
        Offset = (float)(_power * damp * Math.Sin(2d * Math.PI * _elapsed / _period));
    }
}
