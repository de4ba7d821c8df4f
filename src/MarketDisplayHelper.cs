/*
 * Formats a remaining time as Chinese text and maps coins to integer codes, where 1 is Yuanbao and
 * any other code is Silver.
 */
using System;

/// <summary>与 game/Core/MarketData.hx 中的显示/转换方法对齐。游戏逻辑与网络数据放在 Core/Data。</summary>
public static class MarketDisplayHelper
{
	public static string FormatTimeRemaining(TimeSpan t)
	{
		if (t <= TimeSpan.Zero)
			return "已过期";
		// For example, 1 day 5 hours 30 minutes gives "1天 5时".
		if (t.TotalDays >= 1)
			return $"{(int)t.TotalDays}天 {t.Hours}时";
		if (t.TotalHours >= 1)
			return $"{(int)t.TotalHours}时 {t.Minutes}分";
		return $"{(int)t.TotalMinutes}分";
	}

	public static int CoinToInt(MarketCoin c) => c == MarketCoin.Yuanbao ? 1 : 0;
	public static MarketCoin IntToCoin(int c) => c == 1 ? MarketCoin.Yuanbao : MarketCoin.Silver;
}
