/*
 * Resolves skill keys to icon textures through a shared, lock-guarded cache. Official summon icons
 * are tried first, and the local registry is used only for keys not flagged as official. Keys
 * whose local lookup fails go into a negative set, so later Load calls return null quickly.
 * Caching a texture, ingesting tokens or refs, or the test reset removes those marks.
 * LoadOrRequest asks OfficialSummonSkillIcons to fetch pending token keys and reruns Load when
 * they arrive. The Bind methods stamp a meta value on the node so late results for a freed or
 * reused node are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DORSAREN.Data;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>经典技能格统一图标入口：只识原版官封装文本 token / atlas / 官动画；禁止合成 PNG 与 skill 包补页。</summary>
public static class OfficialSkillIconLoader
{
	/// <summary>节点复用时识别是否过期（LoadOrRequest 异步回掉若 key 已变直接丢弃）。</summary>
	private const string SlotMetaKey = "_m6_skill_icon_key";

	/// <summary>仅读缓存，不异步加载（用于 _Draw 等快速路径）。</summary>
	public static Texture2D? TryGetCached(string skillKey)
	{
		// Blank keys are never cached, so they return null without taking the lock.
		if (string.IsNullOrWhiteSpace(skillKey))
		{
			return null;
		}
		lock (CacheGate)
		{
			// This only reads the cache and never triggers a lookup; an uncached key yields null.
			var cached = IconCache.TryGetValue(skillKey, out var c);
			return cached ? c : null;
		}
	}

	/// <summary>按技能名取经典图标；仅官方文本 token/atlas；原版无官图则返回 null，禁止合成补页。</summary>
	public static Texture2D? Load(string skillKey)
	{
		if (string.IsNullOrWhiteSpace(skillKey))
		{
			return null;
		}
		lock (CacheGate)
		{
			// A cache hit returns before any official or local lookup runs.
			if (IconCache.TryGetValue(skillKey, out var cached))
			{
				return cached;
			}
		}
		// 先尝试官服封装文本 token / dyn: key（官召唤棋子 ActiveSkillId）。
		if (OfficialSummonSkillIcons.TryLoad(skillKey, out var officialIcon) && officialIcon != null)
		{
			CacheTexture(skillKey, officialIcon);
			return officialIcon;
		}
		// Keys starting with "官服" or "official_id:", or keys with a registered token, stop here
		// with null. They are not added to FailedLocalIcons, so a later Load can still succeed
		// once the token's icon arrives.
		if (skillKey.StartsWith("官服", StringComparison.Ordinal) ||
			skillKey.StartsWith("official_id:", StringComparison.Ordinal) ||
			OfficialSummonSkillIcons.HasToken(skillKey))
		{
			return null;
		}
		lock (CacheGate)
		{
			// The negative mark skips the local registry for keys that already failed in this
			// process.
			if (FailedLocalIcons.Contains(skillKey))
			{
				return null;
			}
		}
		// The local lookup runs outside the lock, so two threads may load the same key at once;
		// CacheTexture keeps whichever writes last.
		var icon = SkillDisplayRegistry.LoadLocalIconInternal(skillKey);
		if (icon == null)
		{
			lock (CacheGate)
			{
				// The mark stays until CacheTexture, IngestTokens, IngestRefs or
				// ClearSpecsKeepTokensForTest removes it.
				FailedLocalIcons.Add(skillKey);
			}
			GameLog.D($"[OfficialSkillIconLoader·Load] 无图标 · {skillKey} → 渲染层首字(待补美术)");
			ResourceLoadReporter.Missing(skillKey, "技能图标");
			return null;
		}
		CacheTexture(skillKey, icon);
		return icon;
	}

	/// <summary>求取并复用：缓存命中直接返回；未命中且 token 待下载时注册回调、下载完成后 invoke(onLoaded)。返回当前可用图标。</summary>
	public static Texture2D? LoadOrRequest(string skillKey, Action<Texture2D>? onLoaded = null)
	{
		if (string.IsNullOrWhiteSpace(skillKey))
		{
			return null;
		}
		// Load includes the local fallback. A hit returns here and does not invoke onLoaded.
		var cached = Load(skillKey);
		if (cached != null)
		{
			return cached;
		}
		// A deferred request is made only when onLoaded is given and the key has a token.
		// Otherwise null is final for this call.
		if (onLoaded != null && OfficialSummonSkillIcons.HasToken(skillKey))
		{
			// 官图 token 未下载：保持空图，下载完成后补图。
			var capturedKey = skillKey;
			OfficialSummonSkillIcons.RequestIcons(new[] { capturedKey }, () =>
			{
				// Load runs again after the download so the icon goes through the cache. If it is
				// still null, onLoaded is not called.
				var arrived = Load(capturedKey);
				if (arrived != null)
				{
					onLoaded(arrived);
				}
			});
		}
		// Null is returned even when a request was registered; callers show an empty icon until
		// onLoaded fires.
		return null;
	}

	/// <summary>候选 key 自然求值：按序取第一个可加载的官图 key；无图返回 null（空白，渲染首字兜底）。</summary>
	public static Texture2D? LoadOrRequest(IEnumerable<string>? candidateKeys, Action<Texture2D>? onLoaded = null)
	{
		if (candidateKeys == null)
		{
			return null;
		}
		List<string>? tokenKeys = null;
		// Keys are deduplicated ordinally after trimming, so " A" and "A" are tried once.
		var tried = new HashSet<string>(StringComparer.Ordinal);
		foreach (var raw in candidateKeys)
		{
			if (string.IsNullOrWhiteSpace(raw))
			{
				continue;
			}
			var key = raw.Trim();
			if (!tried.Add(key))
			{
				continue;
			}
			// The first key that loads wins, and later candidates are neither tried nor requested.
			var icon = Load(key);
			if (icon != null)
			{
				return icon;
			}
			if (onLoaded != null && OfficialSummonSkillIcons.HasToken(key))
			{
				// Only failed keys that carry a token are collected, in candidate order.
				tokenKeys ??= [];
				tokenKeys.Add(key);
			}
		}
		if (tokenKeys != null && tokenKeys.Count > 0 && onLoaded != null)
		{
			// A single request covers all pending keys. The callback reloads them in candidate
			// order and passes onLoaded only the first hit. Example: with [a, b] both pending and
			// only b arriving, onLoaded receives b.
			OfficialSummonSkillIcons.RequestIcons(tokenKeys, () =>
			{
				foreach (var key in tokenKeys)
				{
					var arrived = Load(key);
					if (arrived != null)
					{
						onLoaded(arrived);
						break;
					}
				}
			});
		}
		return null;
	}

	/// <summary>通用统一入口：把 skillKey 记入 owner 的 meta；异步回调时若 owner 已销毁或已被复用到其他 key，则丢弃结果。</summary>
	public static Texture2D? BindNode(Node? owner, string skillKey, Action<Texture2D?> applyTexture)
	{
		// A null key becomes empty and is still written to the meta, so callbacks pending for the
		// node's previous key are discarded.
		var key = skillKey ?? string.Empty;
		// owner 为 null（static 调用）不设 meta，守卫上方 `owner != null` 链整体短路。
		if (owner != null && GodotObject.IsInstanceValid(owner))
		{
			// The meta is set before loading, so a late callback compares against whatever key the
			// most recent BindNode call on this node wrote.
			owner.SetMeta(SlotMetaKey, key);
		}
		if (string.IsNullOrWhiteSpace(key))
		{
			applyTexture(null);   // 空 key 显式清空，防止旧图残留。
			return null;
		}
		var loaded = LoadOrRequest(key, asyncTex =>
		{
			if (owner != null)
			{
				// If the owner is null, there is nothing to check for staleness, and the result is
				// always applied.
				if (!GodotObject.IsInstanceValid(owner) ||
					!string.Equals(owner.GetMeta(SlotMetaKey, "").AsString(), key, StringComparison.Ordinal))
				{
					return;       // owner 已销毁 或 节点已被复用到其他 key，丢弃异步结果。
				}
			}
			applyTexture(asyncTex);
		});
		// applyTexture runs synchronously even when loaded is null, which clears any old image.
		// The async path may call it again later.
		applyTexture(loaded);
		return loaded;
	}

	/// <summary>候选 key 变体（或许 key 列表 / 别名链）+ slot 复用保护的自然求值绑定。</summary>
	public static Texture2D? BindNode(Node? owner, IEnumerable<string>? candidateKeys, Action<Texture2D?> applyTexture)
	{
		// Blanks are dropped, keys are trimmed, and ordinal duplicates are removed while order is
		// kept.
		var keys = candidateKeys?.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()).Distinct(StringComparer.Ordinal).ToList() ?? [];
		// The signature acts as the slot key, e.g. ["a","b"] gives "a|b". Reordering the same keys
		// produces a different signature and invalidates pending callbacks.
		var sig = string.Join("|", keys);
		if (owner != null && GodotObject.IsInstanceValid(owner))
		{
			owner.SetMeta(SlotMetaKey, sig);
		}
		if (keys.Count == 0)
		{
			applyTexture(null);
			return null;
		}
		var loaded = LoadOrRequest(keys, asyncTex =>
		{
			if (owner != null)
			{
				if (!GodotObject.IsInstanceValid(owner) ||
					!string.Equals(owner.GetMeta(SlotMetaKey, "").AsString(), sig, StringComparison.Ordinal))
				{
					return;       // owner 已销毁 或 节点已被复用到其他候选链，丢弃异步结果。
				}
			}
			applyTexture(asyncTex);
		});
		applyTexture(loaded);
		return loaded;
	}

	/// <summary>绑定 TextureRect 与 skillKey：缓存命中则直接呈现，否则呈现空图并在异步下载完成后回填。</summary>
	public static Texture2D? BindTexture(TextureRect target, string skillKey, Action<Texture2D>? onLoaded = null)
	{
		// 传 owner 让节点复用场景自动防过期（详见 BindNode）；applyTexture 带 IsInstanceValid 防 core 释放后的 NRE。
		return BindNode(target, skillKey, tex =>
		{
			// The target may have been freed before an async texture arrives.
			if (target != null && GodotObject.IsInstanceValid(target))
			{
				target.Texture = tex;
			}
			// onLoaded fires only for real textures, not for the synchronous clearing call with
			// null.
			if (tex is not null)
			{
				onLoaded?.Invoke(tex);
			}
		});
	}

	/// <summary>把 ClassicSkillCell 的图标源统一收口到借壳统一接口：无静态 StaticIcon 时按 skillKey 走借壳接口取图（缓存命中 → 直 set；未命中 → 异步下载完成回填）。</summary>
	public static ClassicSkillCell BindSkillCell(ClassicSkillCell cell, string? iconKey = null, bool dimmed = false, Action<Texture2D>? onLoaded = null)
	{
		if (cell == null)
		{
			return cell!;
		}
		// Dimming is applied independently of the icon, either now or once the cell becomes ready.
		if (dimmed)
		{
			if (cell.IsNodeReady())
			{
				ApplyDimmed(cell);
			}
			else
			{
				// Each dimmed call on a cell that is not ready yet subscribes one more Ready
				// handler.
				cell.Ready += () => ApplyDimmed(cell);
			}
		}
		// When iconKey is null or empty, the key falls back to HoverSkillName.
		var key = string.IsNullOrEmpty(iconKey) ? cell.HoverSkillName ?? "" : iconKey;
		// Cells that already have a StaticIcon, an empty key, or a key without a token are
		// returned unchanged.
		if (cell.StaticIcon != null || string.IsNullOrEmpty(key) || !OfficialSummonSkillIcons.HasToken(key))
		{
			return cell;
		}
		Action<Texture2D> applyIcon = loadedIcon =>
		{
			if (!GodotObject.IsInstanceValid(cell))
			{
				return;
			}
			cell.StaticIcon = loadedIcon;
			if (cell.IsNodeReady())
			{
				// 节点已 setup_direct / Bind 过：回填图标后必须再调 Ready 路径，否则 IconRect.Texture 仍可能保持空白。
				// 用 cell 自身的 field 重 Bind（保留原 CooldownTurns / SkillName），让正常绑定逻辑再走一遍。
				cell.Bind(cell.IconWasPath, cell.CooldownTurns, cell.SkillName);
				// 补一次 RebindHover 把 hover 元数据也更新到当前 key，避免 hover tooltip 仍读到旧快照。
				cell.RebindHover(string.IsNullOrEmpty(cell.HoverSkillName) ? key : cell.HoverSkillName);
				if (dimmed)
				{
					ApplyDimmed(cell);
				}
			}
			onLoaded?.Invoke(loadedIcon);
		};
		// LoadOrRequest does not call its callback on a synchronous hit, so the hit is applied
		// explicitly below.
		var loaded = LoadOrRequest(key, applyIcon);
		if (loaded != null)
		{
			applyIcon(loaded);
		}
		return cell;
	}

	/// <summary>主动预拉一组 key 的官图（表格/许愿台进场时调用）；回调在全部就绪后执行，调用方随后立即应用。</summary>
	public static void Prewarm(IEnumerable<string>? skillKeys, Action? onReady = null)
	{
		if (skillKeys == null)
		{
			return;
		}
		// Nothing is loaded or cached here; icons enter the cache on later Load calls.
		OfficialSummonSkillIcons.RequestIcons(skillKeys, onReady);
	}

	/// <summary>key 是否挂着服内并行官图 token（尚未下载前的过渡态，不产生占位图）。</summary>
	public static bool HasToken(string? skillKey) => OfficialSummonSkillIcons.HasToken(skillKey);

	/// <summary>按 official_id 公式取官图 key；不产生文字占位。</summary>
	public static string? GetIconKeyByOfficialId(int officialId) => OfficialSummonSkillIcons.GetIconKeyByOfficialId(officialId);

	/// <summary>仅官服封装文本 token 素材：优先释放动画 ANI/complex_ani（UI 三张 + Panel 画布轨）输出原版动作路径，与是否已预取图标解耦。</summary>
	public static bool TryAnimationPath(string skillKey, out string path)
	{
		path = string.Empty;
		// A blank key short-circuits, leaving path empty.
		return !string.IsNullOrWhiteSpace(skillKey) && OfficialSummonSkillIcons.TryAnimationPath(skillKey, out path);
	}

	/// <summary>仅加载官服原版图标 token/atlas（召唤棋子签名 source=official 的主 fx_id 用）：只识原版图标合集，禁止合成 PNG。小写文本 key 视作官服隔离键参与强制隔离拦截。</summary>
	public static bool TryLoadOfficialOnly(string? skillKey, out Texture2D? icon)
	{
		icon = null;
		if (string.IsNullOrWhiteSpace(skillKey))
		{
			return false;
		}
		// Unlike Load, this never falls back to the local registry, but a hit is still cached.
		if (OfficialSummonSkillIcons.TryLoad(skillKey, out icon) && icon != null)
		{
			CacheTexture(skillKey, icon);
			return true;
		}
		return false;
	}

	/// <summary>官封装文本清单：仅 token，已下载的立即成图，没下载的不产生文字占位。</summary>
	public static void IngestTokens(IReadOnlyDictionary<string, string>? tokens)
	{
		if (tokens is { Count: > 0 })
		{
			// 来了官图就清掉"本次进程内曾经找不到"标记，否则后续回执已经补图仍被吃掉。
			lock (CacheGate)
			{
				foreach (var kv in tokens)
				{
					if (string.IsNullOrWhiteSpace(kv.Key))
					{
						continue;
					}
					var trimmed = kv.Key.Trim();
					// For a "dyn:"-prefixed key, both the full key and the part after the prefix
					// are unmarked, e.g. "dyn:X" clears "dyn:X" and "X".
					FailedLocalIcons.Remove(trimmed);
					if (trimmed.StartsWith("dyn:", StringComparison.Ordinal))
					{
						FailedLocalIcons.Remove(trimmed[4..]);
					}
				}
			}
		}
		OfficialSummonSkillIcons.IngestTokens(tokens);
	}

	/// <summary>官方资源摘要目录（base64 + pack_file_name）：ingest 后渲染层视作已知 key，点图必有归因。</summary>
	public static void IngestRefs(IReadOnlyDictionary<string, OfficialAssetRefDto>? icons)
	{
		// 回灌官图目录时必须清掉本进程早前记录的缺失标记，否则永远锁住"未找到"。
		if (icons is { Count: > 0 })
		{
			lock (CacheGate)
			{
				// Any non-empty catalogue clears every negative mark, not only the matching keys.
				FailedLocalIcons.Clear();
			}
		}
		// Null or empty input is still forwarded.
		OfficialSummonSkillIcons.Ingest(icons);
	}

	/// <summary>按技能名取展示元数据（别名归一 → qudao 分身剔除 → 同名最新职业生效版胜出）。</summary>
	public static bool TryGetDisplay(string skillName, out SkillDisplayRegistry.SkillDisplayInfo? info)
	{
		// An empty name yields null without querying the registry.
		info = string.IsNullOrEmpty(skillName) ? null : SkillDisplayRegistry.Get(skillName);
		return info != null;
	}

	/// <summary>按官服 skill_id 取展示元数据。</summary>
	public static bool TryGetDisplayById(int skillId, out SkillDisplayRegistry.SkillDisplayInfo? info)
	{
		// Non-positive ids yield null without a lookup.
		info = skillId > 0 ? SkillDisplayRegistry.GetById(skillId) : null;
		return info != null;
	}

	public static string? GetArtLabel(string? skillName)
	{
		if (string.IsNullOrEmpty(skillName))
		{
			return null;
		}
		var info = SkillDisplayRegistry.Get(skillName);
		// Only the file name is returned. Without a registered IconPath, it is built from the
		// skill name, e.g. "Foo" gives "Foo_图标.png".
		return Path.GetFileName(info != null && !string.IsNullOrEmpty(info.IconPath)
			? info.IconPath
			: "client/assets/技能/" + skillName + "_图标.png");
	}

	/// <summary>测试隔离：只清服内官封装技能图标规格（token 保留）。</summary>
	public static void ClearSpecsKeepTokensForTest()
	{
		// Cached textures are dropped as well, so the next Load resolves every key again.
		OfficialSummonSkillIcons.ClearSpecsKeepTokensInternal();
		lock (CacheGate)
		{
			IconCache.Clear();
			// 新一轮图标采集前先把"本次进程内曾经找不到"标记清掉，否则 Load 先读 FailedLocalIcons 就短路。
			FailedLocalIcons.Clear();
		}
	}

	/// <summary>
	/// This single lock guards both IconCache and FailedLocalIcons.
	/// </summary>
	private static readonly object CacheGate = new();

	/// <summary>
	/// Keys are matched ordinally and exactly as given; single-key Load does not trim.
	/// </summary>
	private static readonly Dictionary<string, Texture2D?> IconCache = new(StringComparer.Ordinal);

	/// <summary>本进程内"无图标"技能 key 集合：避免反复触发本地图标加载。</summary>
	private static readonly HashSet<string> FailedLocalIcons = new(StringComparer.Ordinal);

	/// <summary>
	/// The negative mark is removed and the cache entry written under one lock, so readers never
	/// see both at once.
	/// </summary>
	internal static void CacheTexture(string skillKey, Texture2D texture)
	{
		lock (CacheGate)
		{
			// 解析成功立即清掉"该 key 之前被标记为无图标"的历史状态；否则后续再加载路径会短路返回 null。
			FailedLocalIcons.Remove(skillKey);
			IconCache[skillKey] = texture;
		}
	}

	/// <summary>
	/// This passes straight through to the registry's pack reader.
	/// </summary>
	internal static byte[]? ReadPackBytes(string assetKey) => SkillDisplayRegistry.ReadSkillIconPackBytes(assetKey);

	private static void ApplyDimmed(ClassicSkillCell cell)
	{
		if (!GodotObject.IsInstanceValid(cell))
		{
			return;
		}
		// Every TextureRect descendant is tinted, including nested ones, not just the icon.
		foreach (var tex in cell.FindChildren("*", nameof(TextureRect), true, false).OfType<TextureRect>())
		{
			tex.Modulate = DORSAREN.UI.OfficialKit.OfficialKitAssets.Rgb(0x8A847C, 255);    // 褪色 #8A847C
		}
	}
}
