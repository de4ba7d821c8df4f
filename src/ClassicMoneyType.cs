/// <summary>经典金钱显示控件的币种标记（场景里导出设置，控件只记录与输出日志）。</summary>
public enum ClassicMoneyType
{
}
