/*
 * Works with download manifests without any Godot dependency. It checks whether a local file's
 * SHA-256 matches the current manifest, looks up expected hashes, builds in-flight deduplication
 * keys, and validates entries given either as key-value pairs or as the sync-manifest files JSON.
 * A manifest counts only when it is non-null and its generation equals the expected one. Path
 * normalization is injected by the caller, and reserved-path checks run on the normalized path
 * through RuntimeCaseInsensitivePathResolver. Accepted hashes are trimmed and stored in lowercase,
 * in Ordinal-keyed dictionaries.
 */
using System.Text;
using System.Text.Json;

namespace DORSAREN.Network;

/// <summary>无需 Godot 运行时的清单成员判定。</summary>
public static class RuntimeManifestMembershipEvaluator
{
	public static bool MatchesCurrentManifest(
		IReadOnlyDictionary<string, string>? manifestFiles,
		long manifestGeneration,
		long expectedGeneration,
		string cleanRel,
		string actualSha)
	{
		// With no current manifest the file is not treated as a mismatch: generation 5 against
		// expected 6 returns true whatever the hash. A listed path with an empty hash returns
		// false.
		if (manifestFiles == null || manifestGeneration != expectedGeneration)
			return true;
		return manifestFiles.TryGetValue(cleanRel, out var expect)
			&& !string.IsNullOrEmpty(expect)
			&& string.Equals(expect, actualSha, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// 代际一致且路径在清单内时返回期望 SHA-256；否则 null。
	/// （不含本地文件存在性——由调用方用实路径判定）
	/// </summary>
	public static string? TryGetExpectedSha(
		IReadOnlyDictionary<string, string>? manifestFiles,
		long manifestGeneration,
		long expectedGeneration,
		string cleanRel,
		out bool hasManifest)
	{
		// hasManifest stays true even when the path is missing, which lets callers tell "not
		// listed" apart from "no manifest".
		hasManifest = manifestFiles != null && manifestGeneration == expectedGeneration;
		if (!hasManifest)
			return null;
		if (!manifestFiles!.TryGetValue(cleanRel, out var expect) || string.IsNullOrEmpty(expect))
			return null;
		return expect;
	}

	public static string BuildInFlightKey(bool includeWsFallback, SessionGenSnapshot snap, string cleanRel, string? expectedSha)
		=> $"{(includeWsFallback ? "full" : "http")}:{snap.Generation}:{snap.AccountId}:{snap.HttpBaseUrl}:{cleanRel}:{expectedSha ?? string.Empty}";

	public static bool IsValidSha256Hex(string? sha)
	{
		if (string.IsNullOrEmpty(sha) || sha.Length != 64)
			return false;
		for (var i = 0; i < sha.Length; i++)
		{
			var c = sha[i];
			// Only ASCII hex digits of either case are accepted, and the length must be exactly
			// 64.
			if (!(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'f') && !(c >= 'A' && c <= 'F'))
				return false;
		}
		return true;
	}

	/// <summary>
	/// 批量解析可信清单条目：完成路径/SHA 校验与规范化。
	/// 规范化函数注入以便与 <see cref="RuntimeCaseInsensitivePathResolver"/>（Godot 侧）共用真相。
	/// </summary>
	/// <remarks>
	/// <para>空路径与非 64 位十六进制 SHA-256 → <see cref="FormatException"/>。</para>
	/// <para>保留内部路径 → <see cref="ArgumentException"/>。</para>
	/// <para>同条目键规范后冲突 → 后者覆盖（Ordinal 字典语义）。</para>
	/// </remarks>
	public static Dictionary<string, string> ValidateAndNormalizeManifestEntries(
		IEnumerable<KeyValuePair<string, string>> entries,
		Func<string, string> normalizeRelPath)
	{
		if (entries == null)
			throw new ArgumentNullException(nameof(entries));
		if (normalizeRelPath == null)
			throw new ArgumentNullException(nameof(normalizeRelPath));
		var result = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var kv in entries)
		{
			if (string.IsNullOrWhiteSpace(kv.Key))
				throw new FormatException("manifest 条目路径不能为空");
			// Trimming happens before validation, so padded hashes pass and are stored without the
			// padding.
			var sha = kv.Value?.Trim();
			if (!IsValidSha256Hex(sha))
				throw new FormatException($"manifest 条目 SHA-256 摘要格式非法: {kv.Key} ({sha ?? "<null>"})");
			var rel = normalizeRelPath(kv.Key);
			// This input throws ArgumentException here, while ParseManifestFilesJson throws
			// FormatException for the same case.
			if (RuntimeCaseInsensitivePathResolver.IsReservedInternalRelPath(rel))
				throw new ArgumentException("manifest 条目禁止占用保留内部路径前缀: " + kv.Key);
			// When two keys normalize to the same path, the later entry's hash wins.
			result[rel] = sha!.ToLowerInvariant();
		}
		return result;
	}

	/// <summary>
	/// 解析服务端 sync-manifest/full 载荷的 <c>files</c> 对象，逐条执行
	/// 与 <see cref="ValidateAndNormalizeManifestEntries"/> 相同的校验（空路径/非法 SHA-256/保留路径 fail-closed）。
	/// 规范化函数注入以便与 <see cref="RuntimeCaseInsensitivePathResolver"/>（Godot 侧）共用真相。
	/// </summary>
	/// <remarks>
	/// <para>根非对象、<c>files</c> 缺失/非对象 → <see cref="FormatException"/>。</para>
	/// <para>空路径 / 非 64 位十六进制 SHA-256 / 保留内部路径 → <see cref="FormatException"/>。</para>
	/// </remarks>
	public static Dictionary<string, string> ParseManifestFilesJson(string json, Func<string, string> normalizeRelPath)
	{
		if (string.IsNullOrWhiteSpace(json))
			throw new FormatException("manifest JSON 不能为空");
		if (normalizeRelPath == null)
			throw new ArgumentNullException(nameof(normalizeRelPath));
		// Malformed JSON makes Parse throw a JsonException, which propagates to the caller because
		// nothing here catches it.
		using var doc = JsonDocument.Parse(json);
		if (doc.RootElement.ValueKind != JsonValueKind.Object)
			throw new FormatException($"manifest 根节点类型非法: {doc.RootElement.ValueKind}");
		if (!doc.RootElement.TryGetProperty("files", out var filesEl) || filesEl.ValueKind != JsonValueKind.Object)
			throw new FormatException("manifest 缺少合法的 files 对象");
		var result = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var entry in filesEl.EnumerateObject())
		{
			if (string.IsNullOrWhiteSpace(entry.Name))
				throw new FormatException("manifest 条目路径不能为空");
			// A non-string digest such as a number or null throws before any normalization takes
			// place.
			if (entry.Value.ValueKind != JsonValueKind.String)
				throw new FormatException($"manifest 条目摘要类型非法: {entry.Name} ({entry.Value.ValueKind})");
			var sha = entry.Value.GetString()?.Trim();
			if (!IsValidSha256Hex(sha))
				throw new FormatException($"manifest 条目 SHA-256 摘要格式非法: {entry.Name} ({sha ?? "<null>"})");
			var rel = normalizeRelPath(entry.Name);
			if (RuntimeCaseInsensitivePathResolver.IsReservedInternalRelPath(rel))
				throw new FormatException("manifest 条目禁止占用保留内部路径前缀: " + entry.Name);
			result[rel] = sha!.ToLowerInvariant();
		}
		return result;
	}
}
