/*
 * Holds the server-supplied forge-stone rules as two static tables: one maps an equipment part to
 * a stone name, and the other maps a level threshold to a stone quantity. TryInit sends the JSON
 * through ParseTables, which throws on any malformed or missing table. Only after that succeeds
 * does it replace both tables and set the loaded flag. TryValidate runs the same parse without
 * touching state. StoneOfPart and QtyOfLevel call EnsureLoaded, which only logs, so before a
 * successful Init they return "" and 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

/// 强化石规则语义源(纯数据/纯映射)· 权威源=服务端下发(由 StaticDataClient 拉取后经 Init 解析注入)
public static class ForgeStoneRule
{
	/// <summary>
	/// Set only after both tables have been copied in TryInit, and cleared by Reset.
	/// </summary>
	private static bool _loaded;

	/// 未注入时仅记错误日志(不抛出)
	public static void EnsureLoaded()
	{
		if (_loaded)
			return;
		// Nothing is thrown or returned here, so callers go on and read the empty tables.
		GameLog.E("[ForgeStoneRule] 未注入(强化石规则须登录后 StaticDataClient 拉取 Init)· 返空");
	}

	/// 重置为未注入并清空数据
	public static void Reset()
	{
		_loaded = false;
		_stoneByPart.Clear();
		_qtyByLevel.Clear();
	}

	/// 只读试解析(无副作用)· 语法与必需表同 TryInit
	public static bool TryValidate(string json)
	{
		if (string.IsNullOrWhiteSpace(json))
			return false;
		try
		{
			// The result is discarded, and because ParseTables builds fresh collections, the
			// static tables and the loaded flag are left unchanged.
			ParseTables(json);
			return true;
		}
		catch (Exception ex)
		{
			GameLog.E("[ForgeStoneRule] TryValidate 解析失败: " + ex.Message);
			return false;
		}
	}

	/// 解析并提交强化石数据(登录后 StaticDataClient 拉取 Init 调)· 任一必需表缺失→返回 false · 不回退本地常量
	public static bool TryInit(string json)
	{
		if (string.IsNullOrWhiteSpace(json))
		{
			GameLog.E("[ForgeStoneRule] Init · 空 json · 跳过");
			return false;
		}
		try
		{
			(Dictionary<string, string> stoneByPart, SortedDictionary<int, int> qtyByLevel) = ParseTables(json);

			// The copy starts only once ParseTables has returned, so a failed parse keeps the
			// previous tables and the loaded flag as they were.
			_stoneByPart.Clear();
			foreach (var kv in stoneByPart)
				_stoneByPart[kv.Key] = kv.Value;

			_qtyByLevel.Clear();
			foreach (var kv in qtyByLevel)
				_qtyByLevel[kv.Key] = kv.Value;

			_loaded = true;
			GameLog.D($"[ForgeStoneRule] Init · 部位石={_stoneByPart.Count} 等级档={_qtyByLevel.Count}(服务端源)");
			return true;
		}
		catch (Exception ex)
		{
			GameLog.E("[ForgeStoneRule] Init 解析失败: " + ex.Message);
			return false;
		}
	}

	/// 同 TryInit,忽略结果
	public static void Init(string json) => TryInit(json);

	private static (Dictionary<string, string> StoneByPart, SortedDictionary<int, int> QtyByLevel) ParseTables(string json)
	{
		using var doc = JsonDocument.Parse(json);
		var root = doc.RootElement;
		if (root.ValueKind != JsonValueKind.Object)
			throw new InvalidDataException("强化石规则根节点必须为 JSON 对象");

		var partsOut = new Dictionary<string, string>();
		var qtyOut = new SortedDictionary<int, int>();

		// GetProperty throws KeyNotFoundException when the key is absent, and the callers' catch
		// turns that into a false result.
		var parts = root.GetProperty("部位石映射");
		if (parts.ValueKind != JsonValueKind.Object)
			throw new InvalidDataException("强化石规则 部位石映射 必须为 JSON 对象");
		foreach (var p in parts.EnumerateObject())
		{
			// Keys that start with an underscore are skipped here and in the level table, so they
			// never reach the lookups.
			if (p.Name.StartsWith("_", StringComparison.Ordinal))
				continue;
			if (p.Value.ValueKind != JsonValueKind.String)
				throw new InvalidDataException("强化石规则 部位石映射 值必须为字符串: " + p.Name);
			string stone = p.Value.GetString();
			if (string.IsNullOrWhiteSpace(stone))
				throw new InvalidDataException("强化石规则 部位石映射 禁止空字符串: " + p.Name);
			partsOut[p.Name] = stone;
		}
		if (partsOut.Count == 0)
			throw new InvalidDataException("强化石规则 部位石映射 不能为空");
		// The map must contain "武器" plus every entry of _armorParts, which covers every part
		// PartOfType can return.
		if (!partsOut.TryGetValue("武器", out string weaponStone) || string.IsNullOrWhiteSpace(weaponStone))
			throw new InvalidDataException("强化石规则 部位石映射 缺少必需部位: 武器");
		foreach (string required in _armorParts)
		{
			if (!partsOut.TryGetValue(required, out string stone) || string.IsNullOrWhiteSpace(stone))
				throw new InvalidDataException("强化石规则 部位石映射 缺少必需部位: " + required);
		}

		var qty = root.GetProperty("等级消耗表");
		if (qty.ValueKind != JsonValueKind.Object)
			throw new InvalidDataException("强化石规则 等级消耗表 必须为 JSON 对象");
		foreach (var p in qty.EnumerateObject())
		{
			if (p.Name.StartsWith("_", StringComparison.Ordinal))
				continue;
			// Keys must parse as non-negative ints: "10" gives 10, while "-5" or "a" throws.
			if (!int.TryParse(p.Name, out int lv) || lv < 0)
				throw new InvalidDataException("强化石规则 等级消耗表 存在非法等级键: " + p.Name);
			// Values must be JSON numbers that fit in Int32 and are above zero, so 0, 2.5 or "3"
			// all throw.
			if (p.Value.ValueKind != JsonValueKind.Number || !p.Value.TryGetInt32(out int q) || q <= 0)
				throw new InvalidDataException("强化石规则 等级消耗表 存在非正数消耗配额: " + p.Name);
			// If a level key appears twice, the later entry overwrites the earlier one.
			qtyOut[lv] = q;
		}
		if (qtyOut.Count == 0)
			throw new InvalidDataException("强化石规则 等级消耗表 不能为空");
		return (partsOut, qtyOut);
	}

	/// 类型→部位 · 不属于防具部位集的一律视为武器
	public static string PartOfType(string type)
	{
		// This uses only the fixed armor set and needs no loaded data; any type outside that set
		// maps to "武器".
		if (!_armorParts.Contains(type))
			return "武器";
		return type;
	}

	/// 部位→石名 · 未注入或未知部位返空
	public static string StoneOfPart(string part)
	{
		EnsureLoaded();
		return _stoneByPart.TryGetValue(part, out string s) ? s : "";
	}

	/// 强化等级→所需强化石数量 · 等级按 10 取整并限定在 0..160
	public static int QtyOfLevel(int level)
	{
		EnsureLoaded();
		// Integer division truncates toward zero, so level 57 gives 50, level 175 gives 170 and is
		// clamped to 160, and level -15 gives -10 and is clamped to 0.
		int key = Math.Clamp(level / 10 * 10, 0, 160);
		if (_qtyByLevel.TryGetValue(key, out int qty))
			return qty;
		// 未命中键:取不大于该档的最大阈值,无则为 1
		int fallback = 1;
		// SortedDictionary enumerates keys in ascending order, so the loop ends holding the value
		// of the largest key not above key. For example, with table {0:1, 30:3}, level 57 becomes
		// key 50 and yields 3. If every key is larger, the result stays 1.
		foreach (var kv in _qtyByLevel)
		{
			if (kv.Key > key)
				break;
			fallback = kv.Value;
		}
		return fallback;
	}

	private static readonly Dictionary<string, string> _stoneByPart = new Dictionary<string, string>();
	private static readonly SortedDictionary<int, int> _qtyByLevel = new SortedDictionary<int, int>();
	/// <summary>
	/// This set drives both PartOfType and the required-part check in ParseTables.
	/// </summary>
	private static readonly HashSet<string> _armorParts = new HashSet<string> { "头盔", "项链", "衣服", "腰带", "鞋" };
}
