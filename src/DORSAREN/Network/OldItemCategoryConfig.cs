/*
 * Parses the old item-category JSON into a ParsedOldItemCategoryConfig in one pass over a
 * JsonDocument, on an all-or-nothing basis. Any wrong value kind, any missing or blank name, or
 * any parse exception returns false with a fresh default config. All four top-level keys are
 * optional; when absent they default to 0, "其他", an empty set and an empty list. Each group takes
 * its shape from the first of id段, 合并cat and 类 that is present. A group with none of these keys is
 * still accepted, with Lo and Hi at 0 and both lists null.
 */
using System.Text.Json;

namespace DORSAREN.Network;

/// <summary>
/// 旧版道具分类配置（<c>旧道具类型.json</c>）到 enum-table 载荷的纯解析层。
/// 仅保留四个字段
/// （<c>min_item_id</c> / <c>其他组名</c> / <c>排除category</c> / <c>分组</c>）。
/// </summary>
public sealed class ParsedOldItemCategoryConfig
{
	public int MinItemId { get; init; }

	public string OtherGroup { get; init; } = "其他";

	public HashSet<int> ExcludeCat { get; init; } = new();

	public List<ParsedOldItemCategoryGroup> Groups { get; init; } = new();
}

public sealed class ParsedOldItemCategoryGroup
{
	public string Name { get; init; } = string.Empty;

	/// <summary>
	/// Only a positive Hi counts as a range, so id段 [5,0] or [0,0] is not treated as an id range.
	/// </summary>
	public bool IsIdRange => Hi > 0;

	public int Lo { get; init; }

	public int Hi { get; init; }

	public HashSet<int>? MergeCats { get; init; }

	public List<(HashSet<int> Cats, string Name)>? SubCats { get; init; }
}

public static class OldItemCategoryConfigParser
{
	/// <summary>解析旧版分类 JSON；任何结构/类型异常返回 false。</summary>
	public static bool TryParse(string json, out ParsedOldItemCategoryConfig parsed)
	{
		// The out value is assigned before any early return, so callers never see a partly filled
		// config on false.
		parsed = new ParsedOldItemCategoryConfig();
		if (string.IsNullOrWhiteSpace(json))
			return false;
		try
		{
			using var doc = JsonDocument.Parse(json);
			var root = doc.RootElement;
			if (root.ValueKind != JsonValueKind.Object)
				return false;

			int minId = 0;
			// When absent, minId stays 0; a non-number, or a number outside Int32, fails the whole
			// parse.
			if (root.TryGetProperty("min_item_id", out var minEl)
				&& (minEl.ValueKind != JsonValueKind.Number || !minEl.TryGetInt32(out minId)))
				return false;

			string otherGroup = "其他";
			if (root.TryGetProperty("其他组名", out var otherEl))
			{
				if (otherEl.ValueKind != JsonValueKind.String)
					return false;
				otherGroup = otherEl.GetString() ?? "其他";
			}

			var exclude = new HashSet<int>();
			if (root.TryGetProperty("排除category", out var exEl))
			{
				if (exEl.ValueKind != JsonValueKind.Array)
					return false;
				foreach (var v in exEl.EnumerateArray())
				{
					// A number that does not fit Int32 returns false here; a non-number element
					// makes TryGetInt32 throw, and the catch block turns that into false.
					if (!v.TryGetInt32(out int c))
						return false;
					exclude.Add(c);
				}
			}

			var groups = new List<ParsedOldItemCategoryGroup>();
			if (root.TryGetProperty("分组", out var groupsEl))
			{
				if (groupsEl.ValueKind != JsonValueKind.Array)
					return false;
				foreach (var g in groupsEl.EnumerateArray())
				{
					if (g.ValueKind != JsonValueKind.Object)
						return false;
					if (!g.TryGetProperty("组", out var nameEl) || nameEl.ValueKind != JsonValueKind.String)
						return false;
					string name = nameEl.GetString() ?? string.Empty;
					if (string.IsNullOrWhiteSpace(name))
						return false;

					int lo = 0, hi = 0;
					HashSet<int>? mergeCats = null;
					List<(HashSet<int> Cats, string Name)>? subCats = null;
					// If a group has several shape keys, id段 wins, then 合并cat, then 类; the others
					// are ignored.
					if (g.TryGetProperty("id段", out var idEl))
					{
						if (idEl.ValueKind != JsonValueKind.Array)
							return false;
						var pair = new List<int>();
						foreach (var v in idEl.EnumerateArray())
						{
							if (!v.TryGetInt32(out int n))
								return false;
							pair.Add(n);
						}
						// The range must hold exactly two integers; their order is not checked.
						if (pair.Count != 2)
							return false;
						lo = pair[0];
						hi = pair[1];
					}
					else if (g.TryGetProperty("合并cat", out var mergeEl))
					{
						if (mergeEl.ValueKind != JsonValueKind.Array)
							return false;
						mergeCats = new HashSet<int>();
						foreach (var v in mergeEl.EnumerateArray())
						{
							if (!v.TryGetInt32(out int c))
								return false;
							mergeCats.Add(c);
						}
					}
					else if (g.TryGetProperty("类", out var subs))
					{
						if (subs.ValueKind != JsonValueKind.Array)
							return false;
						subCats = new List<(HashSet<int> Cats, string Name)>();
						foreach (var sub in subs.EnumerateArray())
						{
							if (sub.ValueKind != JsonValueKind.Object)
								return false;
							if (!sub.TryGetProperty("名", out var subNameEl) || subNameEl.ValueKind != JsonValueKind.String)
								return false;
							string subName = subNameEl.GetString() ?? string.Empty;
							if (string.IsNullOrWhiteSpace(subName))
								return false;
							var cats = new HashSet<int>();
							// cats takes precedence over cat, and an empty cats array yields an
							// empty set that is still accepted; a sub-entry with neither key
							// fails.
							if (sub.TryGetProperty("cats", out var catsEl))
							{
								if (catsEl.ValueKind != JsonValueKind.Array)
									return false;
								foreach (var v in catsEl.EnumerateArray())
								{
									if (!v.TryGetInt32(out int c))
										return false;
									cats.Add(c);
								}
							}
							else if (sub.TryGetProperty("cat", out var catEl))
							{
								// A non-number cat throws inside TryGetInt32 and ends up in the
								// catch block as false.
								if (!catEl.TryGetInt32(out int c))
									return false;
								cats.Add(c);
							}
							else
							{
								return false;
							}
							subCats.Add((cats, subName));
						}
					}

					// Duplicate group names are all kept, in file order.
					groups.Add(new ParsedOldItemCategoryGroup
					{
						Name = name,
						Lo = lo,
						Hi = hi,
						MergeCats = mergeCats,
						SubCats = subCats,
					});
				}
			}

			parsed = new ParsedOldItemCategoryConfig
			{
				MinItemId = minId,
				OtherGroup = otherGroup,
				ExcludeCat = exclude,
				Groups = groups,
			};
			return true;
		}
		catch
		{
			// Covers exceptions such as malformed JSON thrown by JsonDocument.Parse.
			parsed = new ParsedOldItemCategoryConfig();
			return false;
		}
	}
}
