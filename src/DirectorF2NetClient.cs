/*
 * Connects a director control panel to server-side handlers. Each public request method wraps a
 * typed DTO under a fixed request-type string and sends it through SendRequestAsync. That method
 * returns either a deserialized response or an error message, never both. GetCatalogAsync also
 * caches the benchmark levels, tiers, lineups and quota cells in static collections, which the
 * Find and Snap lookups read; while those collections are empty, the lookups fall back to default
 * keys or placeholder records. IngestMovieScriptModels pushes a loaded movie script's map
 * manifests, BGM handles, model views, bindings and aliases into client autoloads. Nested records
 * and classes define the wire shapes.
 */
using System.Text.Json.Serialization;
using Godot;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto.Common;
using Lordemex.SharedLogic.Network.Serialization;

/// <summary>
/// 导演 F1 导调台 → 服务端 DirectorF2 处理器的客户端桥。
/// 协议类型名与 server/src/Ability/DirectorF2/DirectorF2RequestHandler.cs 对齐，
/// DTO 定义保持最小化（仅承载面板实际字段），避免跨增量引用 SharedLogic 的强类型 DTO。
/// </summary>
public static class DirectorF2NetClient
{
	/// <summary>
	/// Each constant is sent verbatim as the message type by SendRequestAsync; the narrative jump,
	/// narrative toggle and run abort calls further down pass their type strings as inline literals
	/// rather than using constants here.
	/// </summary>
	public const string CatalogRequestType          = "director.f2.catalog_req";
	public const string SetOverrideRequestType      = "director.f2.set_override_req";
	public const string StagePresetRequestType      = "director.f2.stage_preset_req";
	public const string JumpToSpawnRequestType      = "director.f2.jump_to_spawn_req";
	public const string ApplyBenchmarkTierRequestType = "director.f2.apply_benchmark_tier_req";
	/// <summary>UGC A 窄口 · 蓝图库列表 / 启动。</summary>
	public const string ListBlueprintsRequestType    = "director.f2.list_blueprints_req";
	public const string LaunchBlueprintRequestType   = "director.f2.launch_blueprint_req";
	public const string MovieScriptListRequestType   = "director.f2.movie_script_list_req";
	public const string MovieScriptLoadRequestType   = "director.f2.movie_script_load_req";
	/// <summary>与服务端 F2CatalogResponseDto.IsAdminAuthorized 同源；首屏目录未返回前为 false。</summary>
	public static bool HasBenchmarkCatalog =>
		_benchmarkLevels.Count > 0 && _benchmarkTiers.Count > 0 && _benchmarkLineups.Count > 0;

	/// <summary>
	/// These properties expose the cached lists as read-only views, so a caller sees later catalog
	/// refreshes through them. HasBenchmarkCatalog is true only when all three lists are non-empty,
	/// and it does not look at quota cells.
	/// </summary>
	public static IReadOnlyList<BenchmarkLevelMeta> BenchmarkLevels => _benchmarkLevels;

	public static IReadOnlyList<BenchmarkTierMeta> BenchmarkTiers => _benchmarkTiers;

	public static IReadOnlyList<BenchmarkLineupMeta> BenchmarkLineups => _benchmarkLineups;

	/// <summary>
	/// The quota key is the level and the trimmed tier key joined by a colon, and a blank tier
	/// means the default tier. For example, (109, " 80_graduated ") gives "109:80_graduated" and
	/// (69, null) gives "69:80_graduated". Both the catalog writer and FindBenchmarkQuota build
	/// keys here, so stored and looked-up keys always agree.
	/// </summary>
	private static string BuildQuotaKey(int level, string tierKey)
	{
		var key = string.IsNullOrWhiteSpace(tierKey) ? DefaultBenchmarkTierKey : tierKey.Trim();
		return $"{level}:{key}";
	}

	/// <summary>与服务端 DirectorF2Catalog.FindBenchmarkQuotaCell(level,tierKey) 同源</summary>
	public static F2BenchmarkQuotaCellDto? FindBenchmarkQuota(int level, string tierKey)
	{
		// Returns null both before any catalog is cached and when the server sent no cell for this
		// level and tier pair; the dictionary ignores tier-key case.
		var k = BuildQuotaKey(level, tierKey);
		return _quotaCells.TryGetValue(k, out var q) ? q : null;
	}

	/// <summary>
	/// Never returns null. It tries an exact level match, then the nearest catalog level, then the
	/// first catalog entry, and finally a placeholder record that carries the requested level in
	/// its captions.
	/// </summary>
	public static BenchmarkLevelMeta FindBenchmarkLevel(int level)
	{
		for (var i = 0; i < _benchmarkLevels.Count; i++)
		{
			if (_benchmarkLevels[i].Level == level)
				return _benchmarkLevels[i];
		}

		// With catalog levels 69, 89 and 109, an input of 95 has distances 26, 6 and 14, so it
		// snaps to 89 and the second loop finds that entry.
		var snapped = SnapToNearestBenchmarkLevel(level);
		for (var i = 0; i < _benchmarkLevels.Count; i++)
		{
			if (_benchmarkLevels[i].Level == snapped)
				return _benchmarkLevels[i];
		}

		// Reached with a non-empty catalog only when the level is zero or negative and the snap
		// returned DefaultBenchmarkLevel, which the catalog does not list; with an empty catalog,
		// control goes straight to the placeholder.
		if (_benchmarkLevels.Count > 0)
			return _benchmarkLevels[0];
		return new BenchmarkLevelMeta(level, $"{level}级", $"{level}级（等待服务端目录）", "等待服务端同步", "等待服务端同步");
	}

	/// <summary>对齐服务端 GetNearestBenchmarkLevelMeta（Num 键入非档位等级 → 最近档）。</summary>
	public static int SnapToNearestBenchmarkLevel(int level)
	{
		// A non-positive level or an empty catalog yields DefaultBenchmarkLevel even if that level
		// is not in the catalog.
		if (level <= 0 || _benchmarkLevels.Count == 0)
			return DefaultBenchmarkLevel;

		var best = _benchmarkLevels[0].Level;
		var bestDist = int.MaxValue;
		for (var i = 0; i < _benchmarkLevels.Count; i++)
		{
			var dist = Math.Abs(_benchmarkLevels[i].Level - level);
			// A strict less-than keeps the earlier entry on ties, so levels 60 and 80 with input
			// 70 give 60. Starting at int.MaxValue guarantees the first entry becomes the initial
			// best.
			if (dist < bestDist)
			{
				bestDist = dist;
				best = _benchmarkLevels[i].Level;
			}
		}

		return best;
	}

	/// <summary>
	/// Keys match after trimming and ignoring case. When there is no match, this returns the
	/// default tier's entry rather than the first one; the placeholder echoes the requested key, or
	/// the default key if the request was blank.
	/// </summary>
	public static BenchmarkTierMeta FindBenchmarkTier(string? tierKey)
	{
		if (!string.IsNullOrWhiteSpace(tierKey))
		{
			var normalized = tierKey.Trim();
			for (var i = 0; i < _benchmarkTiers.Count; i++)
			{
				if (string.Equals(_benchmarkTiers[i].Key, normalized, StringComparison.OrdinalIgnoreCase))
					return _benchmarkTiers[i];
			}
		}

		// FindBenchmarkTierIndex cannot return -1 here because the list is non-empty, so the
		// indexer stays in range.
		if (_benchmarkTiers.Count > 0)
			return _benchmarkTiers[FindBenchmarkTierIndex(DefaultBenchmarkTierKey)];

		var key = string.IsNullOrWhiteSpace(tierKey) ? DefaultBenchmarkTierKey : tierKey.Trim();
		return new BenchmarkTierMeta(key, key, "等待服务端目录同步", "等待服务端同步", "等待服务端同步");
	}

	/// <summary>对齐服务端 TryGetBenchmarkTierMetaByIndex；无目录时为 -1。</summary>
	public static int FindBenchmarkTierIndex(string? tierKey)
	{
		// Only an empty catalog gives -1. Otherwise the result is always a valid index: the
		// matched key, else the position of the default tier key, else 0. For example, tiers [x,
		// 80_graduated] with input "zz" give 1.
		if (_benchmarkTiers.Count == 0)
			return -1;

		if (!string.IsNullOrWhiteSpace(tierKey))
		{
			var normalized = tierKey.Trim();
			for (var i = 0; i < _benchmarkTiers.Count; i++)
			{
				if (string.Equals(_benchmarkTiers[i].Key, normalized, StringComparison.OrdinalIgnoreCase))
					return i;
			}
		}

		for (var i = 0; i < _benchmarkTiers.Count; i++)
		{
			if (string.Equals(_benchmarkTiers[i].Key, DefaultBenchmarkTierKey, StringComparison.OrdinalIgnoreCase))
				return i;
		}

		return 0;
	}

	/// <summary>
	/// Unlike tiers, an unmatched lineup key falls back to the first catalog entry, not to
	/// DefaultBenchmarkLineupKey; the placeholder uses "-" for the leader school.
	/// </summary>
	public static BenchmarkLineupMeta FindBenchmarkLineup(string? lineupKey)
	{
		if (!string.IsNullOrWhiteSpace(lineupKey))
		{
			var normalized = lineupKey.Trim();
			for (var i = 0; i < _benchmarkLineups.Count; i++)
			{
				if (string.Equals(_benchmarkLineups[i].Key, normalized, StringComparison.OrdinalIgnoreCase))
					return _benchmarkLineups[i];
			}
		}

		if (_benchmarkLineups.Count > 0)
			return _benchmarkLineups[0];

		var key = string.IsNullOrWhiteSpace(lineupKey) ? DefaultBenchmarkLineupKey : lineupKey.Trim();
		return new BenchmarkLineupMeta(key, key, "等待服务端目录同步", "-", "等待服务端同步", "等待服务端同步");
	}

	/// <summary>对齐服务端 TryGetBenchmarkLineupMetaByIndex；无目录时为 -1。</summary>
	public static int FindBenchmarkLineupIndex(string? lineupKey)
	{
		// As with tiers, -1 means there is no catalog. An unmatched or blank key gives 0, the
		// first entry, without looking for the default lineup key.
		if (_benchmarkLineups.Count == 0)
			return -1;

		if (!string.IsNullOrWhiteSpace(lineupKey))
		{
			var normalized = lineupKey.Trim();
			for (var i = 0; i < _benchmarkLineups.Count; i++)
			{
				if (string.Equals(_benchmarkLineups[i].Key, normalized, StringComparison.OrdinalIgnoreCase))
					return i;
			}
		}

		return 0;
	}

	/// <summary>测试变量 · 等级×队伍规格一键注入。tierKey 对齐 DirectorF2Catalog.BenchmarkTierSpecs。</summary>
	public static Task<(F2ApplyBenchmarkTierResponseDto? Response, string? ErrorMessage)> ApplyBenchmarkTierAsync(
		string tierKey,
		int? customLevel = null,
		string lineupKey = "L01_balanced_5sect") =>
		SendRequestAsync<F2ApplyBenchmarkTierRequestDto, F2ApplyBenchmarkTierResponseDto>(
			ApplyBenchmarkTierRequestType,
			new F2ApplyBenchmarkTierRequestDto
			{
				TierKey = string.IsNullOrWhiteSpace(tierKey) ? DefaultBenchmarkTierKey : tierKey.Trim(),
				CustomLevel = customLevel,
				LineupKey = string.IsNullOrWhiteSpace(lineupKey) ? DefaultBenchmarkLineupKey : lineupKey.Trim()
			});

	/// <summary>
	/// Applies the same null-and-open test that SendRequestAsync runs before every send.
	/// </summary>
	public static bool IsConnected
	{
		get
		{
			var net = DORSAREN.Autoload.NetworkAutoload.Instance;
			return net is not null && net.IsOpen;
		}
	}

	/// <summary>
	/// There are three outcomes for the cache. An authorized success replaces it. Any response
	/// reporting no authorization clears it. A failed but authorized response, or a null response
	/// from a transport error, timeout or parse failure, leaves it as it was. The result tuple is
	/// returned unchanged in every case.
	/// </summary>
	public static async Task<(F2CatalogResponseDto? Response, string? ErrorMessage)> GetCatalogAsync()
	{
		var result = await SendRequestAsync<F2CatalogRequestDto, F2CatalogResponseDto>(
			CatalogRequestType,
			new F2CatalogRequestDto());

		if (result.Response is { Success: true, IsAdminAuthorized: true })
		{
			ApplyServerBenchmarkCatalog(result.Response);
		}
		else if (result.Response is { IsAdminAuthorized: false })
		{
			ClearServerBenchmarkCatalog();
		}

		return result;
	}

	/// <summary>
	/// Each list is cleared before it is refilled, so a list the server sent empty or null empties
	/// that cache instead of keeping the old entries; nothing is merged across catalogs.
	/// </summary>
	private static void ApplyServerBenchmarkCatalog(F2CatalogResponseDto catalog)
	{
		_benchmarkLevels.Clear();
		if (catalog.BenchmarkLevels is { Count: > 0 })
			_benchmarkLevels.AddRange(catalog.BenchmarkLevels);

		_benchmarkTiers.Clear();
		if (catalog.BenchmarkTiers is { Count: > 0 })
			_benchmarkTiers.AddRange(catalog.BenchmarkTiers);

		_benchmarkLineups.Clear();
		if (catalog.BenchmarkLineups is { Count: > 0 })
			_benchmarkLineups.AddRange(catalog.BenchmarkLineups);

		_quotaCells.Clear();
		if (catalog.BenchmarkQuotaCells is { Count: > 0 })
		{
			foreach (var q in catalog.BenchmarkQuotaCells)
			{
				// Null cells are skipped. Cells that collapse to the same level and tier key (tier
				// case and surrounding spaces are ignored) overwrite each other, and the last one
				// wins.
				if (q is null) continue;
				_quotaCells[BuildQuotaKey(q.Level, q.TierKey)] = q;
			}
		}
	}

	/// <summary>
	/// After this call HasBenchmarkCatalog is false, FindBenchmarkQuota returns null, the index
	/// lookups return -1 and the Find methods return placeholders or defaults.
	/// </summary>
	public static void ClearServerBenchmarkCatalog()
	{
		_benchmarkLevels.Clear();
		_benchmarkTiers.Clear();
		_benchmarkLineups.Clear();
		_quotaCells.Clear();
	}

	/// <summary>
	/// The overrides dictionary is sent as given, and null values are allowed in it. clearExisting
	/// is forwarded so the server can decide whether to replace or add to its active overrides,
	/// which come back in the response.
	/// </summary>
	public static Task<(F2SetOverrideResponseDto? Response, string? ErrorMessage)> SetOverridesAsync(
		Dictionary<string, string?> overrides, bool clearExisting) =>
		SendRequestAsync<F2SetOverrideRequestDto, F2SetOverrideResponseDto>(
			SetOverrideRequestType,
			new F2SetOverrideRequestDto { Overrides = overrides, ClearExisting = clearExisting });

	/// <summary>
	/// extraOverrides and customLevel are optional and go into the request as given, including when
	/// they are null.
	/// </summary>
	public static Task<(F2StagePresetResponseDto? Response, string? ErrorMessage)> StagePresetAsync(
		string presetId, Dictionary<string, string?>? extraOverrides, int? customLevel = null) =>
		SendRequestAsync<F2StagePresetRequestDto, F2StagePresetResponseDto>(
			StagePresetRequestType,
			new F2StagePresetRequestDto { PresetId = presetId, CustomLevel = customLevel, ExtraOverrides = extraOverrides });

	/// <summary>F2 总览台「回当前场景起始位置」按钮 · 让服务端用其 activeCase.SceneId / SpawnX / SpawnY 算 snapshot 传回客户端 Controls.GoToScene。</summary>
	public static Task<(F2JumpToSpawnResponseDto? Response, string? ErrorMessage)> JumpToActiveSpawnAsync(string? gameplayId = null) =>
		SendRequestAsync<F2JumpToSpawnRequestDto, F2JumpToSpawnResponseDto>(
			JumpToSpawnRequestType,
			new F2JumpToSpawnRequestDto { GameplayId = gameplayId });

	/// <summary>F2 NarrativeJump · FromScene 创建 runtime entry + 自动激活 + 给前置 flag + 推 narrative.trigger_hint。
	/// 玩家无需物理走位 / 讲武堂 PvP 赢 / 跑大唐流程；F2 游戏客 NarratorBubble 立刻弹 entry.DialogueText + responses 选项。
	/// 建议先调 NarrativeToggleAsync(BypassPassTicketGate: true) 让 AI 议事 dialogue 立刻能跑完（atomic Advance 守门 cancel dialogue），
	/// 或在 entry.PrerequisiteFlags 留空（builder HideUntilPrerequisiteMet=false）让 atomic Advance 完全可用。</summary>
	public static Task<(Lordemex.SharedLogic.Network.Dto.Game.DirectorF2NarrativeJumpResponseDto? Response, string? ErrorMessage)> NarrativeJumpSceneAsync(
		string sceneKey, bool autoStartFlow = true, bool grantPrerequisiteFlags = true, string? entryId = null) =>
		SendRequestAsync<Lordemex.SharedLogic.Network.Dto.Game.DirectorF2NarrativeJumpRequestDto,
			Lordemex.SharedLogic.Network.Dto.Game.DirectorF2NarrativeJumpResponseDto>(
			"director.f2.narrative_jump_req",
			new Lordemex.SharedLogic.Network.Dto.Game.DirectorF2NarrativeJumpRequestDto
			{
				SceneKey = sceneKey ?? string.Empty,
				EntryId = entryId,
				AutoStartFlow = autoStartFlow,
				GrantPrerequisiteFlags = grantPrerequisiteFlags
			});

	/// <summary>NarrativeJump 之后剧情卡片仍锁住时：按需批量关 run（DiscardRunWithoutPush · 服务端不会推 result）。</summary>
	public static Task<(Lordemex.SharedLogic.Network.Dto.Content.ContentRunAbortResponseDto? Response, string? ErrorMessage)> AbortNarrativeRunAsync(
		string? runId = null, bool abortAllActive = true) =>
		SendRequestAsync<Lordemex.SharedLogic.Network.Dto.Content.ContentRunAbortRequestDto,
			Lordemex.SharedLogic.Network.Dto.Content.ContentRunAbortResponseDto>(
			"content_run_abort_request",
			new Lordemex.SharedLogic.Network.Dto.Content.ContentRunAbortRequestDto
			{
				RunId = runId,
				AbortAllActive = abortAllActive
			});

	/// <summary>F2 NarrativeJump 顶栏 toggle 锁定/解锁 runs（全量 / B17 single-fire）。
	/// BypassPassTicketGate=true / B17ForceNextWildNarrative=true 是 F2 拍摄引流新接口，参见 DTO 文档。
	/// LLM 议事推进 cancel 主因（service 层 CheckPassTicketGateAsync）+ B17 引导弹窗被 LLM 唠叨顶的问题彻底跳过。</summary>
	public static Task<(Lordemex.SharedLogic.Network.Dto.Game.DirectorF2NarrativeToggleResponseDto? Response, string? ErrorMessage)> NarrativeToggleAsync(
		bool? bypassPassTicketGate = null,
		bool? b17ForceNextWildNarrative = null,
		string? b17ForcedEncounterId = null) =>
		SendRequestAsync<Lordemex.SharedLogic.Network.Dto.Game.DirectorF2NarrativeToggleRequestDto,
			Lordemex.SharedLogic.Network.Dto.Game.DirectorF2NarrativeToggleResponseDto>(
			"director.f2.narrative_toggle_req",
			new Lordemex.SharedLogic.Network.Dto.Game.DirectorF2NarrativeToggleRequestDto
			{
				BypassPassTicketGate = bypassPassTicketGate,
				B17ForceNextWildNarrative = b17ForceNextWildNarrative,
				B17ForcedEncounterId = b17ForcedEncounterId
			});

	/// <summary>UGC A 窄口（ugc/ugc-a-narrow-mvp）· 列蓝图库（F2 调导台二次开发 Tab1）。
	/// 对齐服务端 DirectorF2RequestHandler.HandleListBlueprintsRequest（直挂 director.f2.list_blueprints_req）。</summary>
	public static Task<(Lordemex.SharedLogic.Network.Dto.Game.DirectorF2ListBlueprintsAckDto? Response, string? ErrorMessage)> ListBlueprintsAsync(
		string? categoryFilter = null) =>
		SendRequestAsync<Lordemex.SharedLogic.Network.Dto.Game.DirectorF2ListBlueprintsRequestDto,
			Lordemex.SharedLogic.Network.Dto.Game.DirectorF2ListBlueprintsAckDto>(
			ListBlueprintsRequestType,
			new Lordemex.SharedLogic.Network.Dto.Game.DirectorF2ListBlueprintsRequestDto
			{
				CategoryFilter = categoryFilter
			});

	/// <summary>UGC A 窄口 · 启动蓝图（F2 调导台二次开发 Tab1 卡片「启动」）。
	/// 与 narrative.launch_purchasable_req 区分 · 服务端 ugc_blueprint_handler 直挂注册 director.f2.launch_blueprint_req。
	/// 服务端 LaunchBlueprintAsync 的 tierPresetId（Fanpai Director 档位）≠ DirectorF2 调导台 benchmarkTier 别名；
	/// UI 侧把「1/3/5/20」映射为 24sect_fanpai_* 再下发，避免 RequireAny(balanced_board_1v1) 静默 no-op。</summary>
	public static Task<(Lordemex.SharedLogic.Network.Dto.Game.DirectorF2LaunchBlueprintAckDto? Response, string? ErrorMessage)> LaunchBlueprintAsync(
		string gameplayId,
		string? tierPresetId = null,
		string? benchmarkTier = null,
		bool autoGrantPrerequisites = true) =>
		SendRequestAsync<Lordemex.SharedLogic.Network.Dto.Game.DirectorF2LaunchBlueprintRequestDto,
			Lordemex.SharedLogic.Network.Dto.Game.DirectorF2LaunchBlueprintAckDto>(
			LaunchBlueprintRequestType,
			new Lordemex.SharedLogic.Network.Dto.Game.DirectorF2LaunchBlueprintRequestDto
			{
				GameplayId = gameplayId,
				TierPresetId = tierPresetId,
				BenchmarkTier = benchmarkTier,
				AutoGrantPrerequisites = autoGrantPrerequisites
			});

	/// <summary>VCD-S（ugc/ugc-script-editor-moviescript-vcd-s）· 列服务端内置剧本。</summary>
	public static Task<(F2MovieScriptListResponseDto? Response, string? ErrorMessage)> ListMovieScriptsAsync() =>
		SendRequestAsync<F2MovieScriptListRequestDto, F2MovieScriptListResponseDto>(
			MovieScriptListRequestType,
			new F2MovieScriptListRequestDto());

	/// <summary>VCD-S · 读取剧本 document_json 并预晋升模型；不播放镜头（VCD-S2 再接）。</summary>
	public static Task<(F2MovieScriptLoadResponseDto? Response, string? ErrorMessage)> LoadMovieScriptAsync(string scriptId) =>
		SendRequestAsync<F2MovieScriptLoadRequestDto, F2MovieScriptLoadResponseDto>(
			MovieScriptLoadRequestType,
			new F2MovieScriptLoadRequestDto { ScriptId = scriptId ?? string.Empty });

	/// <summary>VCD-S · 把 LoadMovieScript 的 alias/views/bindings/maps/bgm 写进 Autoload，
	/// 与 client/autoload/ModelHd.cs 既有 3D 模型系统衔接（共用 ModelEntityViewDto DTO + ModelBindingDto）。
	/// 复用 BaseModelHd.IngestView / RegisterEntityAlias + ClientStore.ApplyMapResourceManifest，
	/// 让模型直接重新挂载到新场景（无需后续 ServerPush）。</summary>
	public static void IngestMovieScriptModels(F2MovieScriptLoadResponseDto resp)
	{
		// Steps run in a fixed order. Maps and BGM are applied first. Views come next and are
		// indexed by entity key, and aliases come last because each alias is resolved against that
		// index.
		if (resp == null) return;

		// 1) MapBgms → Dictionary<int,...> 方便取用
		Dictionary<int, Lordemex.SharedLogic.Network.Dto.Game.MapBgmHandleDto>? mapBgmById = null;
		// BGM handles are indexed by map id. Null entries and non-positive ids are dropped, and a
		// repeated id keeps the last handle.
		if (resp.MapBgms is { Count: > 0 })
		{
			mapBgmById = new Dictionary<int, Lordemex.SharedLogic.Network.Dto.Game.MapBgmHandleDto>(resp.MapBgms.Count);
			foreach (var b in resp.MapBgms)
				if (b is not null && b.MapId > 0) mapBgmById[b.MapId] = b;
		}

		// 2) MapManifests → 每个 mapId 调一次 ClientStore.ApplyMapResourceManifest
		HashSet<int>? coveredMaps = null;
		// coveredMaps records which maps already received their BGM together with a manifest, so
		// the pass below does not apply them twice.
		if (resp.MapManifests is { Count: > 0 })
		{
			coveredMaps = new HashSet<int>();
			foreach (var m in resp.MapManifests)
			{
				if (m is null || m.MapId <= 0) continue;
				Lordemex.SharedLogic.Network.Dto.Game.MapBgmHandleDto? h = null;
				// h stays null when there is no BGM list or no handle for this map, and the
				// manifest is then applied without music.
				mapBgmById?.TryGetValue(m.MapId, out h);
				// If the store instance is missing, the call is skipped, but the map is still
				// marked as covered.
				DORSAREN.Autoload.ClientStore.Instance?.ApplyMapResourceManifest(m.MapId, m, h, null);
				coveredMaps.Add(m.MapId);
			}
		}

		// MapBgms 可能比 MapManifests 多（没有 NPC 但有 BGM 的 map），单独补一次
		if (mapBgmById is not null)
		{
			foreach (var kv in mapBgmById)
			{
				// With manifests for map 1001 and BGM for 1001 and 1002, map 1001 was already
				// applied with both, so only 1002 is applied here, with a null manifest.
				if (coveredMaps is not null && coveredMaps.Contains(kv.Key)) continue;
				DORSAREN.Autoload.ClientStore.Instance?.ApplyMapResourceManifest(kv.Key, null, kv.Value, null);
			}
		}

		// 3) Views → 直接喂给 3D 模型系统（与 ModelSync ServerPush.ModelPush 等价路径）
		var viewsByEntityKey = new Dictionary<string, Lordemex.SharedLogic.Network.Dto.Game.ModelEntityViewDto>(StringComparer.Ordinal);
		// Entity keys are compared case-sensitively. If a key repeats, every copy is still
		// ingested, but alias lookup sees only the last one.
		if (resp.Views is { Count: > 0 })
		{
			foreach (var v in resp.Views)
			{
				if (v is null || string.IsNullOrWhiteSpace(v.EntityKey)) continue;
				viewsByEntityKey[v.EntityKey] = v;
				// The full bindings list goes with every view, and each view is also handed to the
				// avatar loader.
				BaseModelHd.IngestView(v, resp.Bindings, isOnDemand: true);
				OfficialAvatarLoader.IngestModelView(v);
			}
		}
		else if (resp.Bindings is { Count: > 0 })
		{
			// 剧本可能只有绑定（故意先绑再 push 视图），仍喂进去等后续 push 用
			BaseModelHd.IngestView(null, resp.Bindings, isOnDemand: true);
		}

		// 4) Aliases → RegisterEntityAlias（按 entityKey 反查 view 拿完整 ModelEntityViewDto）
		if (resp.Aliases is not null)
		{
			foreach (var a in resp.Aliases)
			{
				// An alias is registered only when both of its fields are non-blank and its entity
				// key matches a view in this same response; aliases to entities outside the
				// response are dropped.
				if (a is null || string.IsNullOrWhiteSpace(a.Alias) || string.IsNullOrWhiteSpace(a.EntityKey)) continue;
				if (!viewsByEntityKey.TryGetValue(a.EntityKey, out var v)) continue;
				BaseModelHd.RegisterEntityAlias(a.Alias, v);
			}
		}
	}

	/// <summary>
	/// There are four failure results and one success. They are: no connection, a null raw reply
	/// (reported as a timeout after timeoutMs, 30000 by default), an error-type message, a payload
	/// that fails to deserialize, and a deserialized response. The Success flag inside TResp is not
	/// checked here, so callers must inspect it.
	/// </summary>
	private static async Task<(TResp? Response, string? ErrorMessage)> SendRequestAsync<TReq, TResp>(
		string requestType,
		TReq payload,
		int timeoutMs = 30000)
		where TReq : class
		where TResp : class
	{
		var net = DORSAREN.Autoload.NetworkAutoload.Instance;
		if (net is null || !net.IsOpen)
			return (null, "未连接游戏服务器（请确认游戏服已启动）");

		var gameMsg = await net.SendRequestRawAsync(requestType, payload, timeoutMs);
		if (gameMsg is null)
			return (null, "等待游戏服务器处理超时（整队换装数据量较大，请稍候重试）");

		if (gameMsg.Type == "error")
		{
			var err = NetworkSerializer.DeserializePayload<ErrorDto>(gameMsg.Payload);
			// If the error payload is missing or has a blank message, the code is not shown and a
			// generic server-error text is used instead.
			var detail = !string.IsNullOrWhiteSpace(err?.Message) ? $"[{err!.Code}] {err.Message}" : "服务端返回错误";
			return (null, detail);
		}

		var response = NetworkSerializer.DeserializePayload<TResp>(gameMsg.Payload);
		return response is null ? (null, "响应报文解析失败") : (response, null);
	}

	// ---------------- 最小 DTO 定义（本地化，不引用 SharedLogic 强类型）----------------

	private static readonly List<BenchmarkLevelMeta> _benchmarkLevels = new();
	/// <summary>
	/// These four static collections are filled only by ApplyServerBenchmarkCatalog, emptied by
	/// ClearServerBenchmarkCatalog and read by the lookup methods. The quota dictionary ignores
	/// case, so only the tier part of a key is affected; the level part is numeric.
	/// </summary>
	private static readonly List<BenchmarkTierMeta> _benchmarkTiers = new();
	private static readonly List<BenchmarkLineupMeta> _benchmarkLineups = new();
	private static readonly Dictionary<string, F2BenchmarkQuotaCellDto> _quotaCells = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// These defaults apply when a key is blank, when a level is non-positive or no catalog is
	/// cached, and as the initial values of the matching request and catalog response properties.
	/// </summary>
	public const int DefaultBenchmarkLevel = 109;
	public const string DefaultBenchmarkTierKey = "80_graduated";
	public const string DefaultBenchmarkLineupKey = "L01_balanced_5sect";

	/// <summary>
	/// These are positional records filled from the catalog payload. FindBenchmarkLevel builds a
	/// placeholder of the same shape when there is no entry to return.
	/// </summary>
	public sealed record BenchmarkLevelMeta(
		int Level,
		string ShortCaption,
		string FullLabel,
		string RealmAndCapZh,
		string GearAndPetSummaryZh);

	/// <summary>
	/// FootprintZh is an init-only extra rather than a positional member, so the placeholders built
	/// by FindBenchmarkTier leave it empty.
	/// </summary>
	public sealed record BenchmarkTierMeta(
		string Key,
		string ShortCaption,
		string FullLabel,
		string PositionSummary,
		string AssetSummary)
	{
		/// <summary>档位占用摘要（目录下发，换装按钮旁提示）。</summary>
		public string FootprintZh { get; init; } = "";
	}

	/// <summary>
	/// FindBenchmarkLineup's placeholder fills all six members, with the requested key used as both
	/// the key and the short caption.
	/// </summary>
	public sealed record BenchmarkLineupMeta(
		string Key,
		string ShortCaption,
		string FullLabel,
		string LeaderSchool,
		string PartyRosterZh,
		string PetTacticsZh);

	/// <summary>
	/// LineupKey fixes its wire name with JsonPropertyName, while the other properties follow
	/// whatever naming the serializer applies. Both keys start as the class defaults.
	/// </summary>
	public sealed class F2ApplyBenchmarkTierRequestDto
	{
		public string TierKey { get; set; } = DefaultBenchmarkTierKey;
		public int? CustomLevel { get; set; }

		[JsonPropertyName("lineupKey")]
		public string LineupKey { get; set; } = DefaultBenchmarkLineupKey;
	}

	/// <summary>
	/// Only the two lineup fields carry explicit wire names. Unlike the request, string fields here
	/// start empty rather than at the defaults.
	/// </summary>
	public sealed class F2ApplyBenchmarkTierResponseDto
	{
		public bool Success { get; set; }
		public int TargetLevel { get; set; }
		public string TierKey { get; set; } = "";
		public string TierLabelZh { get; set; } = "";
		public int PartyCount { get; set; }
		public string LeaderSummaryZh { get; set; } = "";
		public int LeaderMaxHp { get; set; }
		public int LeaderDamage { get; set; }
		public int LeaderMagicDamage { get; set; }
		public int LeaderDefense { get; set; }
		public int LeaderSpeed { get; set; }

		[JsonPropertyName("lineupKey")]
		public string LineupKey { get; set; } = "";

		[JsonPropertyName("lineupLabel")]
		public string LineupLabel { get; set; } = "";
		public string MessageZh { get; set; } = "";
	}

	/// <summary>
	/// TargetLevel and SceneId keep their non-zero initial values when the payload omits them,
	/// while the NPC id and teleport coordinates stay at zero.
	/// </summary>
	public sealed class F2PresetItemDto
	{
		public string PresetId { get; set; } = string.Empty;
		public string LabelZh { get; set; } = string.Empty;
		public string GameplayId { get; set; } = string.Empty;
		public int TargetLevel { get; set; } = 69;
		public int SceneId { get; set; } = 1001;
		public string SceneNameZh { get; set; } = string.Empty;
		public string TargetNpcNameZh { get; set; } = string.Empty;
		public int TargetNpcId { get; set; }
		public int TeleportX { get; set; }
		public int TeleportY { get; set; }
	}

	/// <summary>
	/// Has no members; the request type alone selects the catalog.
	/// </summary>
	public sealed class F2CatalogRequestDto { }

	/// <summary>
	/// Each cell is stored in the quota cache under BuildQuotaKey(Level, TierKey), so a cell with a
	/// blank TierKey is filed under the default tier.
	/// </summary>
	public sealed class F2BenchmarkQuotaCellDto
	{
		public string TierKey { get; set; } = string.Empty;
		public int Level { get; set; }
		public int PetsPerMember { get; set; }
		public int TotalPets { get; set; }
		public int ShenShouCount { get; set; }
		public string SummaryZh { get; set; } = string.Empty;
	}

	/// <summary>
	/// GetCatalogAsync reads only the two flags and the four benchmark lists from this response.
	/// Presets, active overrides, the default fields and the message reach the caller untouched,
	/// and the default fields start from the class constants.
	/// </summary>
	public sealed class F2CatalogResponseDto
	{
		public bool Success { get; set; }
		public bool IsAdminAuthorized { get; set; }
		public List<F2PresetItemDto> Presets { get; set; } = new();
		public Dictionary<string, string> ActiveOverrides { get; set; } = new();
		public int DefaultBenchmarkLevel { get; set; } = DirectorF2NetClient.DefaultBenchmarkLevel;
		public string DefaultBenchmarkTierKey { get; set; } = DirectorF2NetClient.DefaultBenchmarkTierKey;
		public string DefaultBenchmarkLineupKey { get; set; } = DirectorF2NetClient.DefaultBenchmarkLineupKey;
		public List<BenchmarkLevelMeta> BenchmarkLevels { get; set; } = new();
		public List<BenchmarkTierMeta> BenchmarkTiers { get; set; } = new();
		public List<BenchmarkLineupMeta> BenchmarkLineups { get; set; } = new();
		public List<F2BenchmarkQuotaCellDto> BenchmarkQuotaCells { get; set; } = new();
		public string MessageZh { get; set; } = string.Empty;
	}

	/// <summary>
	/// Overrides is declared non-null with default!, and SetOverridesAsync always assigns it from
	/// its argument.
	/// </summary>
	public sealed class F2SetOverrideRequestDto
	{
		public Dictionary<string, string?> Overrides { get; set; } = default!;
		public bool ClearExisting { get; set; }
	}

	public sealed class F2SetOverrideResponseDto
	{
		public bool Success { get; set; }
		public Dictionary<string, string> ActiveOverrides { get; set; } = new();
		public string MessageZh { get; set; } = string.Empty;
	}

	public sealed class F2StagePresetRequestDto
	{
		public string PresetId { get; set; } = string.Empty;
		public int? CustomLevel { get; set; }
		public Dictionary<string, string?>? ExtraOverrides { get; set; }
	}

	/// <summary>
	/// AutoCloseF2Panel and ReleaseMouseToPlayer default to true, so a payload that omits them
	/// still closes the panel and releases the mouse.
	/// </summary>
	public sealed class F2StagePresetResponseDto
	{
		public bool Success { get; set; }
		public string PresetId { get; set; } = string.Empty;
		public int TargetLevel { get; set; }
		public int SceneId { get; set; }
		public string SceneNameZh { get; set; } = string.Empty;
		public int TargetNpcId { get; set; }
		public string TargetNpcNameZh { get; set; } = string.Empty;
		public int TeleportX { get; set; }
		public int TeleportY { get; set; }
		public bool CooldownCleared { get; set; }
		public bool AutoCloseF2Panel { get; set; } = true;
		public bool ReleaseMouseToPlayer { get; set; } = true;
		public string MessageZh { get; set; } = string.Empty;

		/// <summary>测试变量 · 阵容 benchmarkTier。对齐服务端 F2StagePresetResponseDto.BenchmarkTier。</summary>
		public string? BenchmarkTier { get; set; }

		/// <summary>对齐服务端 F2StagePresetResponseDto.AutoLaunchBaiguiBattle。</summary>
		public bool AutoLaunchBaiguiBattle { get; set; }
	}

	/// <summary>F2 总览台「回当前场景起始位置」按钮 · 服务端复用 snapshot 查 active case 算传送坐标。</summary>
	public sealed class F2JumpToSpawnRequestDto
	{
		public string? GameplayId { get; set; }
	}

	/// <summary>
	/// Here AutoCloseF2Panel defaults to false, unlike the stage preset response, so the panel
	/// stays open unless the server sets the flag.
	/// </summary>
	public sealed class F2JumpToSpawnResponseDto
	{
		public bool Success { get; set; }
		public int SceneId { get; set; }
		public int X { get; set; }
		public int Y { get; set; }
		public bool AutoCloseF2Panel { get; set; }
		public string MessageZh { get; set; } = string.Empty;
	}

	// ---------------- VCD-S .moviescript 列表/读取 DTO（与服务端 DirectorF2LoadMovieScript*Response 同源）----------------

	public sealed class F2MovieScriptListRequestDto { }

	/// <summary>
	/// Scenes defaults to an empty array and InitialSceneId to zero when the payload omits them.
	/// </summary>
	public sealed class F2MovieScriptSummaryDto
	{
		/// <summary>剧本 ID · 客户端用此字段调 F2MovieScriptLoadRequestDto.ScriptId 拉整份 document_json。</summary>
		public string ScriptId { get; set; } = string.Empty;
		public string Name { get; set; } = string.Empty;
		public string Description { get; set; } = string.Empty;
		public string SourceFormat { get; set; } = string.Empty;
		public string SourceOrigin { get; set; } = string.Empty;
		public int TotalDurationMs { get; set; }
		public int EventCount { get; set; }
		public int[] Scenes { get; set; } = Array.Empty<int>();

		/// <summary>剧本起播场景 ID（服务端从 DocumentJson 的 movieLoadEvent.sceneId 抽出）。</summary>
		public int InitialSceneId { get; set; }

		/// <summary>官方 UGC id。</summary>
		public int? OfficialId { get; set; }
	}

	/// <summary>
	/// Scripts starts empty, so a response without a list still enumerates without a null check.
	/// </summary>
	public sealed class F2MovieScriptListResponseDto
	{
		public bool Success { get; set; }
		public string MessageZh { get; set; } = string.Empty;
		public List<F2MovieScriptSummaryDto> Scripts { get; set; } = new();
	}

	public sealed class F2MovieScriptLoadRequestDto
	{
		public string ScriptId { get; set; } = string.Empty;
	}

	/// <summary>
	/// Used in the alias step of IngestMovieScriptModels, where an alias counts only if EntityKey
	/// matches a view in the same load response.
	/// </summary>
	public sealed class F2MovieScriptAliasDto
	{
		public string Alias { get; set; } = string.Empty;
		public string EntityKey { get; set; } = string.Empty;
	}

	/// <summary>
	/// IngestMovieScriptModels consumes Views, Bindings, Aliases, MapManifests and MapBgms.
	/// DocumentJson, Party and MagicAssets are not read by this class and pass through to whoever
	/// holds the response.
	/// </summary>
	public sealed class F2MovieScriptLoadResponseDto
	{
		public bool Success { get; set; }
		public string ScriptId { get; set; } = string.Empty;
		public string DocumentJson { get; set; } = string.Empty;
		public List<Lordemex.SharedLogic.Network.Dto.Game.ModelEntityViewDto> Views { get; set; } = new();
		public List<Lordemex.SharedLogic.Network.Dto.Game.ModelBindingDto> Bindings { get; set; } = new();
		public List<F2MovieScriptAliasDto> Aliases { get; set; } = new();
		public List<Lordemex.SharedLogic.Network.Dto.Game.MapTileManifestDto> MapManifests { get; set; } = new();
		public List<Lordemex.SharedLogic.Network.Dto.Game.MapBgmHandleDto> MapBgms { get; set; } = new();
		public string MessageZh { get; set; } = string.Empty;

		/// <summary>多人夹具 · 服务端下发的队伍成员快照；单人档时为空。</summary>
		public List<Lordemex.SharedLogic.Network.Dto.Content.MovieScriptPartyMemberSnapshotDto> Party { get; set; } = new();

		/// <summary>服务端注入的 pN.moster 魔法资产；剧本未声明 MONSTER_MAGIC 段时为空。</summary>
		public List<Lordemex.SharedLogic.Network.Dto.Content.MovieScriptMagicAssetDto> MagicAssets { get; set; } = new();
	}
}
