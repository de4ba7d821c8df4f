/*
 * Defines the market's data shapes: a search filter, a listing model built from a server listing
 * DTO, and view models for bag items and player pets. FromDto maps each DTO field, turns the coin
 * code into an enum through MarketDisplayHelper.IntToCoin and turns Unix seconds into UTC. For pet
 * listings it also pulls kind, skill count and fallback level and model from the nested pet
 * detail. IsExpired and TimeRemaining read UtcNow, so ExpireAt must hold a UTC time, as FromDto
 * sets it.
 */
using System;
using System.Collections.Generic;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>搜索过滤参数，与 game/Core/MarketData.hx 中 MarketSearchFilter 对齐。</summary>
public struct MarketSearchFilter
{
	public string NameLike;
	public int LevelMin;
	public int LevelMax;
	public long PriceMin;
	public long PriceMax;
	public int ItemKind;
	public int CoinFilter;
	public int SlotsMin;
	public int SlotsMax;
	public int SkillNumMin;
	public int SkillNumMax;
	/// <summary>
	/// Empty sets ItemKind and CoinFilter to -1, while the level, price, slot and skill bounds stay
	/// at zero.
	/// </summary>
	public static MarketSearchFilter Empty => new MarketSearchFilter { NameLike = "", ItemKind = -1, CoinFilter = -1 };
}

/// <summary>游戏逻辑上架物品数据，与 game/Core/MarketData.hx 中 MarketItem 对齐。仅表示物品，个体属性由 game 或网络填。</summary>
public class MarketItem
{
	// 与 game/Core/MarketData.hx 及 MarketItem.fromDto 对齐的字段
	public long ListingId { get; set; }
	public string Id { get; set; }
	public MarketItemType Type { get; set; }
	public string Name { get; set; }
	public string IconEmoji { get; set; } = "";
	public MarketItemQuality Quality { get; set; }
	public MarketCoin Coin { get; set; }
	public long Price { get; set; }
	public string Seller { get; set; }
	public long SellerAccountId { get; set; }
	public bool IsMine { get; set; }
	public DateTime ExpireAt { get; set; }
	public int Stack { get; set; } = 1;
	public string Desc { get; set; } = "";
	public int ItemId { get; set; }
	public int ItemKind { get; set; }
	public int Level { get; set; }
	public string InstanceData { get; set; }
	public long Uid { get; set; }
	public string Model { get; set; } = "";
	public string Kind { get; set; } = "";
	public string Talent { get; set; } = "";
	public int SkillCount { get; set; }
	/// <summary>上架为宠物时由服务端解析；与 ItemKind 互斥（Category==1 才有）。</summary>
	public PetListItemDto PetDetail { get; set; }
	/// <summary>
	/// Once the listing has expired, TimeRemaining is zero or negative, and FormatTimeRemaining
	/// then returns its expired text.
	/// </summary>
	public bool IsExpired => DateTime.UtcNow >= ExpireAt;
	public TimeSpan TimeRemaining => ExpireAt - DateTime.UtcNow;

	/// <summary>网络层与游戏逻辑解析：从服务端 DTO 转为本类。</summary>
	public static MarketItem FromDto(MarketListingDto d)
	{
		var item = new MarketItem
		{
			ListingId = d.Id,
			Id = d.Id.ToString(),
			Type = d.Category == 1 ? MarketItemType.Pet : MarketItemType.Item,
			Name = d.DisplayName,
			Coin = MarketDisplayHelper.IntToCoin(d.Coin),
			Price = d.Price,
			Seller = d.SellerName,
			SellerAccountId = d.SellerAccountId,
			IsMine = d.IsMine,
			ExpireAt = DateTimeOffset.FromUnixTimeSeconds(d.ExpireAtUnix).UtcDateTime,
			ItemId = d.ItemId,
			ItemKind = d.ItemKind,
			Level = d.Level,
			Stack = Math.Max(1, d.ItemCount),
			InstanceData = d.InstanceData,
			Uid = d.Uid,
			Model = d.Model ?? ""
		};
		// This matches only a pet listing with non-null detail; a pet listing without detail keeps
		// the defaults for Kind and SkillCount.
		if (d.Category == 1 && d.PetDetail is { } pd)
		{
			item.PetDetail = pd;
			item.Kind = pd.Kind;
			item.SkillCount = pd.Skills?.Count ?? 0;
			// A positive listing level wins; a level of 0 or below takes the pet's level.
			if (item.Level <= 0)
				item.Level = pd.Level;
			if (string.IsNullOrEmpty(item.Model))
				item.Model = pd.Model;
		}
		return item;
	}
}

/// <summary>背包物品视图模型（与 Core/GameConfigCache 对齐），仅表示物品，不含宠物。</summary>
public class MarketBagItem
{
	public string Id { get; set; }
	public string Name { get; set; } = "";
	public string IconEmoji { get; set; } = "";
	public int Stack { get; set; } = 1;
	public string Desc { get; set; } = "";
	/// <summary>所在页签 0~3</summary>
	public int BagPage { get; set; }
	/// <summary>页内槽位 0~14（0,0 起点）</summary>
	public int Slot { get; set; }
	public int ItemId { get; set; }
	public MarketItemQuality Quality { get; set; }
	public int Level { get; set; }
	public bool Bound { get; set; }
	public bool Locked { get; set; }
	public string InstanceData { get; set; }
}

/// <summary>玩家宠物视图模型（仅表示界面展示，符合游戏逻辑域）。游戏内完整宠物见 Core/PetData；联机时由网络 DTO 转换。</summary>
/// <remarks>技能等级与加点只存于 FullPetData（PetSkillData.Level）。上架（PetPanel）传 Source + FullPetData；交易市场仅做列表展示，可传 FullPetData，由 MarketItem 固定正常状态。</remarks>
public class MarketPlayerPet
{
	/// <summary>服务器侧宠物主键，用于上架。</summary>
	public long PetId { get; set; }
	public string Id { get; set; }
	public string Name { get; set; } = "";
	public string Model { get; set; } = "";
	public string Kind { get; set; } = "";
	public int Level { get; set; }
	public MarketItemQuality Quality { get; set; }
	public PetPanel.PetData FullPetData { get; set; }
	public int SkillCount { get; set; }
	public bool InBattle { get; set; }
	public PetListItemDto Source { get; set; }
}
