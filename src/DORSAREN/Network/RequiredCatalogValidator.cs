/*
 * Validates downloaded catalog JSON text with bool-returning checks that turn any exception into
 * false. Required catalogs (npcs, scene_names) fail on null or blank input. Optional catalogs
 * (map_points, teleport_points, map_connections, generic) accept null or blank as empty and
 * validate only content that is present. Typed catalogs deserialize through the shared Opts, while
 * map points and map connections walk a JsonDocument. The two Parse methods also return their
 * result through an out parameter, which holds an empty dictionary on failure.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DORSAREN.Network;

/// <summary>
/// 与服务端 bootstrap 必需 catalog 判定语义一致：下载完成后必须通过校验。
/// — 数组型 catalog 要求非空（与 npcs 一致）；
/// — 对象型 catalog 要求非空对象；
/// — 删除场景/生成损坏 JSON 视为校验失败。
/// <para>静态 <see cref="Opts"/> 与 <see cref="NpcCatalogEntrySchema"/> 为单一解析口径，避免 JSON 选项漂移。</para>
/// </summary>
public static class RequiredCatalogValidator
{
	/// <summary>
	/// Property names match regardless of case, and quoted numbers such as "Id":"3" are read as
	/// numbers.
	/// </summary>
	private static readonly JsonSerializerOptions Opts = new() { PropertyNameCaseInsensitive = true, NumberHandling = JsonNumberHandling.AllowReadingFromString };

	public static bool TryValidateNpcsJson(string? json)
	{
		if (string.IsNullOrWhiteSpace(json))
			return false;
		try
		{
			var list = JsonSerializer.Deserialize<List<NpcCatalogEntrySchema>>(json, Opts);
			if (list == null || list.Count == 0)
				return false;
			for (int i = 0; i < list.Count; i++)
			{
				var e = list[i];
				// A single entry that is null or has a non-positive Id or SceneId fails the whole
				// list.
				if (e == null || e.Id <= 0 || e.SceneId <= 0)
					return false;
			}
			return true;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>scene_names 是对象 catalog：必须存在并含至少一个可解析 sceneId 的非空条目。</summary>
	public static bool TryParseSceneNamesJson(string? json, out Dictionary<int, string> parsed)
	{
		parsed = new Dictionary<int, string>();
		if (string.IsNullOrWhiteSpace(json))
			return false;
		try
		{
			var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json, Opts);
			if (dict == null || dict.Count == 0)
				return false;
			var next = new Dictionary<int, string>(dict.Count);
			int validWithName = 0;
			foreach (var kv in dict)
			{
				// Non-integer keys are skipped rather than failing: {"a":"x","3":"Town"} yields
				// {3:"Town"} and true, while {"3":""} returns false because no entry has a name.
				if (!int.TryParse(kv.Key, out int sid))
					continue;
				// 保留服务端原文（含 null/空白）。
				next[sid] = kv.Value;
				if (!string.IsNullOrWhiteSpace(kv.Value))
					validWithName++;
			}
			if (validWithName == 0)
				return false;
			parsed = next;
			return true;
		}
		catch
		{
			return false;
		}
	}

	public static bool TryValidateSceneNamesJson(string? json)
	{
		return TryParseSceneNamesJson(json, out _);
	}

	/// <summary>map_points：场景 ID → 坐标 [x,y] 数组（同一场景可多行）。</summary>
	public static bool TryParseMapPointsJson(string? json, out Dictionary<int, List<int[]>> parsed)
	{
		parsed = new Dictionary<int, List<int[]>>();
		if (string.IsNullOrWhiteSpace(json))
			return false;
		try
		{
			using var doc = JsonDocument.Parse(json);
			if (doc.RootElement.ValueKind != JsonValueKind.Object)
				return false;
			var next = new Dictionary<int, List<int[]>>();
			foreach (var prop in doc.RootElement.EnumerateObject())
			{
				if (prop.Value.ValueKind != JsonValueKind.Array)
					return false;
				// An entry whose key is not an integer must still have well-formed points, but it
				// is dropped from the result; an empty object parses as true with an empty
				// dictionary.
				bool keyOk = int.TryParse(prop.Name, out int sid);
				var pts = new List<int[]>();
				foreach (var el in prop.Value.EnumerateArray())
				{
					if (el.ValueKind != JsonValueKind.Array)
						return false;
					var pair = new List<int>(2);
					foreach (var xy in el.EnumerateArray())
					{
						// Each coordinate may be an Int32 number or a numeric string; 1.5 or true
						// fails the whole catalog.
						if (xy.ValueKind == JsonValueKind.Number && xy.TryGetInt32(out int n))
							pair.Add(n);
						else if (xy.ValueKind == JsonValueKind.String && int.TryParse(xy.GetString(), out int m))
							pair.Add(m);
						else
							return false;
					}
					// Points with more than two components are kept whole; [[1,2],[3]] fails at
					// the second point.
					if (pair.Count < 2)
						return false;
					pts.Add(pair.ToArray());
				}
				if (keyOk)
					next[sid] = pts;
			}
			parsed = next;
			return true;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>map_points 文件不存在时源端可为空对象；存在且有内容必须可解析。</summary>
	public static bool TryValidateOptionalMapPointsJson(string? json)
	{
		if (string.IsNullOrWhiteSpace(json))
			return true;
		return TryParseMapPointsJson(json, out _);
	}

	/// <summary>teleport_points 文件不存在时源端可为空数组；存在且有内容必须可解析且坐标各≥2分量。</summary>
	public static bool TryValidateOptionalTeleportPointsJson(string? json)
	{
		if (string.IsNullOrWhiteSpace(json))
			return true;
		try
		{
			var list = JsonSerializer.Deserialize<List<TeleportPointCatalogEntrySchema>>(json, Opts);
			// The literal null deserializes to null and is rejected; an entry without TriggerCells
			// passes.
			if (list == null)
				return false;
			for (int i = 0; i < list.Count; i++)
			{
				var e = list[i];
				if (e == null)
					return false;
				if (e.TriggerCells != null)
				{
					for (int j = 0; j < e.TriggerCells.Count; j++)
					{
						var c = e.TriggerCells[j];
						if (c == null || c.Length < 2)
							return false;
					}
				}
			}
			return true;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>map_connections：文件不存在时源端为空 []，下载后校验接受。</summary>
	public static bool TryValidateOptionalMapConnectionsJson(string? json)
	{
		if (string.IsNullOrWhiteSpace(json))
			return true;
		try
		{
			using var doc = JsonDocument.Parse(json);
			if (doc.RootElement.ValueKind != JsonValueKind.Array)
				return false;
			foreach (var el in doc.RootElement.EnumerateArray())
			{
				if (el.ValueKind != JsonValueKind.Object)
					return false;
				// All six fields must be JSON numbers; unlike Opts-based parsing, numeric strings
				// are rejected here.
				if (!HasNumericProperty(el, "fromScene") || !HasNumericProperty(el, "toScene")
					|| !HasNumericProperty(el, "x") || !HasNumericProperty(el, "y")
					|| !HasNumericProperty(el, "tx") || !HasNumericProperty(el, "ty"))
					return false;
			}
			return true;
		}
		catch
		{
			return false;
		}
	}

	private static bool HasNumericProperty(JsonElement obj, string name)
	{
		return obj.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number
			&& p.TryGetDouble(out _);
	}

	/// <summary>
	/// 通用可选 JSON 目录校验：缺失（null/空白）视为"目录为空"，合法。
	/// 存在则必须可解析为合法 JSON。
	/// </summary>
	public static bool TryValidateOptionalJson(string? json)
	{
		if (string.IsNullOrWhiteSpace(json))
			return true;
		try
		{
			// Any well-formed JSON passes, including a bare scalar or an empty array.
			using var _ = JsonDocument.Parse(json);
			return true;
		}
		catch
		{
			return false;
		}
	}

}
