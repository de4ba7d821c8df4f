/*
 * The explicit values 0 and 1 pin down each model's numeric form.
 */
namespace Lordemex.SharedLogic.OverworldStatus;

/// <summary>跑图状态的计量方式：时长态走秒显示剩余时间，储量态显示持有量。</summary>
public enum StatusDurationModel
{
    Timed = 0,
    Stock = 1,
}
