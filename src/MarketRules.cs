/*
 * Computes market fees, tax, seller proceeds and remaining-time text from the arguments and the
 * constants here alone.
 */
using System;

/// <summary>账号市场 —— 手续费/税收/过期纯函数。无副作用，无后端依赖。</summary>
public static class MarketRules
{
    /// <summary>挂单固定手续费（银票）</summary>
    public const int LISTING_FEE_FIXED = 200_000;
    /// <summary>挂单按比例手续费率</summary>
    public const double LISTING_FEE_RATE = 0.01;
    /// <summary>成交税率</summary>
    public const double SETTLEMENT_TAX_RATE = 0.09;
    /// <summary>价格上限</summary>
    public const long MAX_PRICE = 9_999_999_999L;

    /// <summary>计算挂单手续费</summary>
    public static long CalcListingFee(long price)
    {
        // The rate part is truncated toward zero. Example: price 1,000,000 gives 200,000 + 10,000
        // = 210,000.
        return LISTING_FEE_FIXED + (long)(price * LISTING_FEE_RATE);
    }

    /// <summary>计算成交税金额</summary>
    public static long CalcTax(long price)
    {
        // Truncation rounds the tax down: price 99 gives 8.91, stored as 8.
        return (long)(price * SETTLEMENT_TAX_RATE);
    }

    /// <summary>计算卖家实收</summary>
    public static long CalcSellerNet(long price)
    {
        // The truncated remainder stays with the seller: price 99 nets 91, and 1,000,000 nets
        // 910,000.
        return price - CalcTax(price);
    }

    /// <summary>相对时间显示</summary>
    public static string FormatTimeRemaining(TimeSpan t)
    {
        if (t <= TimeSpan.Zero) return "已过期";
        // Only the two largest units are shown; for 1 day 5 hours 30 minutes the minutes are
        // dropped.
        if (t.TotalDays >= 1) return $"{(int)t.TotalDays}天 {t.Hours}时";
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours}时 {t.Minutes}分";
        // Under one hour seconds are dropped, so 59 seconds shows as zero minutes.
        return $"{(int)t.TotalMinutes}分";
    }

    /// <summary>币种 (Silver/Yuanbao) 与 int 互转</summary>
    public static int CoinToInt(MarketCoin c) => c == MarketCoin.Yuanbao ? 1 : 0;
    /// <summary>
    /// Any value other than 1 maps to Silver.
    /// </summary>
    public static MarketCoin IntToCoin(int c) => c == 1 ? MarketCoin.Yuanbao : MarketCoin.Silver;
}
