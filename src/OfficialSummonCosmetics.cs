/*
 * Resolves summon-pet cosmetics (child forms and their jinyi outfits, mengying themes, ornament
 * and variant stages, avatars, action layers and battle actor files) from server-sent
 * ModelEntityViewDto views. Most lookups first pass the model name through NormalizeBaseModel.
 * TryGetView then checks SeededViews under the Gate lock, and after that BaseModelHd under
 * "pet_codex:" plus the key and under the bare key. The records returned are built from view
 * fields, with empty arrays, dictionaries or strings wherever the view has no matching data.
 * SeededViews and PalettedTextureCache are the only shared state; both are guarded by Gate and
 * emptied by Reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 召唤兽官方外观统一入口（服务器下发的 <see cref="ModelEntityViewDto"/>）。
/// 不读 GameData、不写 off、不扫 .was；公开方法名保留以配合调用方。
/// </summary>
public static class OfficialSummonCosmetics
{
	/// <summary>首包 prewarm（懒路径；本轮不主动扫描）。</summary>
	public static void Prewarm()
	{
	}

	/// <summary>
	/// Clears both caches under the same lock used by readers. Afterwards views are found only
	/// through BaseModelHd until SeedFromView is called again.
	/// </summary>
	public static void Reload()
	{
		lock (Gate)
		{
			PalettedTextureCache.Clear();
			SeededViews.Clear();
		}
	}

	/// <summary>外形条目：服务器 Tier1/Tier2/Ornament 分槽。</summary>
	public sealed record ShapeEntry(
		string Key,
		int Shape,
		int SourceShape,
		string[] Actions,
		Dictionary<string, OfficialModelAssembly.Recipe> ActionRecipes);

	/// <summary>种族变种方案（来自 variantSchemes）。</summary>
	public sealed record VariantScheme(
		int Index,
		int PackedDesc,
		string ActorFile,
		Dictionary<string, string> AvatarPalettes,
		Dictionary<string, string> PortraitPalettes);

	/// <summary>变化方案表（origin / jinjie）；方案数 = variantSchemes.Length。</summary>
	public sealed record VariantStage(
		int BaseShape,
		int MutatedShape,
		string ActorFile,
		VariantScheme[] Schemes);

	/// <summary>
	/// Stage falls back to the other stage when the requested one is null, so it returns null only
	/// when both are missing.
	/// </summary>
	public sealed record VariantEntry(string Model, VariantStage? Origin, VariantStage? Jinjie)
	{
		public VariantStage? Stage(bool advanced)
			=> advanced ? Jinjie ?? Origin : Origin ?? Jinjie;
	}

	public sealed record MengyingThemeInfo(int Id, string Name, string Desc);

	public sealed record MengyingEntry(
		int ThemeId,
		string Series,
		string Name,
		string VesselName,
		string ShortDesc,
		string StoryDesc,
		int OriShape,
		int VirtualShape,
		string ShapeKey,
		int PackedDesc,
		string ItemIconAssetPath,
		string ItemIconPalette,
		string ActorFile,
		Dictionary<string, string> Avatars,
		Dictionary<string, string> Portraits);

	public sealed record ChildJinyiEntry(
		int Shape,
		int SuitId,
		string Name,
		string ShapeKey,
		int PackedDesc,
		int PhotoShape,
		string ItemIconAssetPath,
		string ActorFile);

	public sealed record ChildEntry(
		string Name,
		string Race,
		string Gender,
		int InitialShape,
		int AdvancedShape,
		string InitialActorFile,
		string AdvancedActorFile,
		ChildJinyiEntry[] Jinyi);

	public sealed record OrnamentStageEntry(
		int BaseShape,
		string[] ShapeKeys,
		string[] ActorFiles,
		int MutatedShape,
		string[] MutatedShapeKeys,
		string[][] MutatedActorFiles);

	public sealed record OrnamentModelEntry(string Model, OrnamentStageEntry? Origin, OrnamentStageEntry? Jinjie)
	{
		/// <summary>
		/// Unlike VariantEntry.Stage, there is no fallback here: a missing requested stage yields
		/// null.
		/// </summary>
		public OrnamentStageEntry? Stage(bool advanced) => advanced ? Jinjie : Origin;
	}

	/// <summary>
	/// Names that count as children even when no view exists; they are matched ordinally against
	/// the already-normalized key.
	/// </summary>
	static readonly HashSet<string> CanonicalChildren = new(StringComparer.Ordinal)
	{
		"小毛头", "小丫丫", "小魔头", "小精灵", "小神灵", "小仙女"
	};

	static readonly object Gate = new();

	/// <summary>
	/// Keyed by asset key plus palette hash. A null texture is cached when decoding produced no
	/// frame, so that pair is not decoded again until Reload.
	/// </summary>
	static readonly Dictionary<(string AssetKey, string PalSha), ImageTexture?> PalettedTextureCache = new();

	/// <summary>宠物图鉴 baked views（按基础 model 名 Ordinal）。</summary>
	static readonly Dictionary<string, ModelEntityViewDto> SeededViews = new(StringComparer.Ordinal);

	/// <summary>把已解析的官方 view 写入缓存，供 prefetch / Sample / 战斗消费。</summary>
	public static void SeedFromView(string model, ModelEntityViewDto view)
	{
		// Blank names and null views are ignored silently.
		if (string.IsNullOrWhiteSpace(model) || view == null)
		{
			return;
		}

		// Keys are stored in normalized form, so "进阶X", "变异X" and "X" all overwrite the same
		// entry.
		var key = NormalizeBaseModel(model, out _, out _);
		if (string.IsNullOrEmpty(key))
		{
			return;
		}

		lock (Gate)
		{
			SeededViews[key] = view;
		}
	}

	static bool TryGetView(string model, out ModelEntityViewDto view)
	{
		view = null!;
		var key = NormalizeBaseModel(model, out _, out _);
		if (string.IsNullOrEmpty(key))
		{
			return false;
		}

		lock (Gate)
		{
			if (SeededViews.TryGetValue(key, out var v))
			{
				view = v;
				return true;
			}
		}

		// Seeded views win over BaseModelHd, and the prefixed codex key is tried before the bare
		// key. Views found this way are not copied into SeededViews.
		foreach (var lookup in new[] { $"pet_codex:{key}", key })
		{
			if (BaseModelHd.TryGetView(lookup, out view!) && view != null)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Trims the name and removes one trailing "_普通" (three characters). It then repeatedly strips
	/// leading "进阶" and "变异" in any order and sets the matching flag. Example: "变异进阶X_普通" becomes
	/// "变异进阶X", then "进阶X", then "X", with both flags true. The Length &gt; 2 guard leaves a bare
	/// prefix such as "进阶" unchanged.
	/// </summary>
	public static string NormalizeBaseModel(string? raw, out bool impliedAdvanced, out bool impliedMutated)
	{
		impliedAdvanced = false;
		impliedMutated = false;
		if (string.IsNullOrWhiteSpace(raw))
		{
			return "";
		}

		var model = raw.Trim();
		if (model.EndsWith("_普通", StringComparison.Ordinal))
		{
			model = model[..^3];
		}

		var progressed = true;
		while (progressed)
		{
			progressed = false;
			if (model.StartsWith("进阶", StringComparison.Ordinal) && model.Length > 2)
			{
				impliedAdvanced = true;
				model = model[2..];
				progressed = true;
			}

			if (model.StartsWith("变异", StringComparison.Ordinal) && model.Length > 2)
			{
				impliedMutated = true;
				model = model[2..];
				progressed = true;
			}
		}

		return model;
	}

	/// <summary>
	/// Uses a fixed 17/31 rolling hash instead of string.GetHashCode, which .NET randomizes per
	/// process, so the same seed picks the same index on every run. Example: seed "A", count 3:
	/// 17*31+65 = 592; 592 ^ 0x5BD1 = 22913; 22913 % 3 = 2.
	/// </summary>
	public static int StableIndexFromSeed(string? seed, int count)
	{
		if (count <= 1 || string.IsNullOrEmpty(seed))
		{
			return 0;
		}

		int h = 17;
		foreach (var ch in seed)
		{
			h = unchecked((h * 31) + ch);
		}

		h ^= 0x5BD1;
		// Masking the sign bit keeps the modulo result in 0..count-1 even after the unchecked
		// multiply wraps negative.
		return (h & 0x7FFFFFFF) % count;
	}

	/// <summary>
	/// The canonical list is checked first, so those names never need a view; otherwise the view's
	/// summary flag decides.
	/// </summary>
	public static bool IsChild(string model)
	{
		var key = NormalizeBaseModel(model, out _, out _);
		if (string.IsNullOrEmpty(key))
		{
			return false;
		}

		if (CanonicalChildren.Contains(key))
		{
			return true;
		}

		if (TryGetView(key, out var view))
		{
			return view.CosmeticSummary?.IsChild == true;
		}

		return false;
	}

	/// <summary>
	/// Canonical names succeed even without a view, giving shape 0 and empty actor files. A view
	/// whose summary has IsChild not true rejects a non-canonical name, but a view with no summary
	/// is accepted. Actor files are named "{shape}.json".
	/// </summary>
	public static bool TryGetChild(string model, out ChildEntry child)
	{
		child = null!;
		var key = NormalizeBaseModel(model, out _, out _);
		if (string.IsNullOrEmpty(key))
		{
			return false;
		}

		var isCanonical = CanonicalChildren.Contains(key);
		if (!TryGetView(key, out var view) && !isCanonical)
		{
			return false;
		}

		var summary = view?.CosmeticSummary;
		if (summary != null && summary.IsChild != true && !isCanonical)
		{
			return false;
		}

		var shape = view?.ShapeId ?? 0;
		// With no advanced shape, the advanced form reuses the base shape, and so the same actor
		// file.
		var advShape = view?.AdvancedShapeId ?? shape;
		var jinyi = summary?.ChildJinyiOptions == null
			? Array.Empty<ChildJinyiEntry>()
			: summary.ChildJinyiOptions.Select(j => new ChildJinyiEntry(
				j.Shape,
				j.SuitId,
				j.Name,
				j.Shape.ToString(),
				0,
				j.Shape,
				j.ItemIcon?.Sha256 ?? string.Empty,
				string.Empty)).ToArray();

		child = new ChildEntry(
			key,
			string.Empty,
			string.Empty,
			shape,
			advShape,
			shape > 0 ? $"{shape}.json" : string.Empty,
			advShape > 0 ? $"{advShape}.json" : string.Empty,
			jinyi);
		return true;
	}

	/// <summary>
	/// child may already be filled when this returns false, for example when jinyiShapeId is not
	/// positive or no option matches; the first matching shape wins.
	/// </summary>
	public static bool TryGetChildJinyi(string model, int jinyiShapeId, out ChildEntry child, out ChildJinyiEntry jinyi)
	{
		jinyi = null!;
		if (!TryGetChild(model, out child) || jinyiShapeId <= 0)
		{
			return false;
		}

		foreach (var j in child.Jinyi)
		{
			if (j.Shape == jinyiShapeId)
			{
				jinyi = j;
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Each option takes the view's base shape as OriShape and its own shape as VirtualShape; actor
	/// file, avatars and portraits are left empty.
	/// </summary>
	public static IReadOnlyList<MengyingEntry> GetMengyingOptions(string model)
	{
		if (!TryGetView(model, out var view) || view.CosmeticSummary?.MengyingOptions == null)
		{
			return Array.Empty<MengyingEntry>();
		}

		return view.CosmeticSummary.MengyingOptions.Select(m => new MengyingEntry(
			m.ThemeId,
			m.Series,
			m.Name,
			m.VesselName,
			m.ShortDesc,
			m.StoryDesc,
			view.ShapeId,
			m.ShapeId,
			m.ShapeId.ToString(),
			0,
			m.ItemIcon?.Sha256 ?? string.Empty,
			m.ItemIcon?.PaletteSha256 ?? string.Empty,
			string.Empty,
			new Dictionary<string, string>(),
			new Dictionary<string, string>())).ToArray();
	}

	/// <summary>
	/// Non-positive theme ids are rejected before any lookup; the first option with the id wins.
	/// </summary>
	public static bool TryGetMengying(string model, int themeId, out MengyingEntry entry)
	{
		entry = null!;
		if (themeId <= 0)
		{
			return false;
		}

		var options = GetMengyingOptions(model);
		for (var i = 0; i < options.Count; i++)
		{
			if (options[i].ThemeId == themeId)
			{
				entry = options[i];
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Advanced is used when the caller asks for it or the name carries the "进阶" prefix. The stage
	/// exists only if the summary's matching ornament flag is set. The mutated shape equals the
	/// base shape, and only one key, "ornament_{shape}", is built.
	/// </summary>
	public static bool TryGetOrnamentStage(string model, bool advanced, out OrnamentStageEntry stage)
	{
		stage = null!;
		var key = NormalizeBaseModel(model, out var impliedAdv, out _);
		if (string.IsNullOrEmpty(key) || !TryGetView(key, out var view) || view.CosmeticSummary == null)
		{
			return false;
		}

		var wantAdvanced = advanced || impliedAdv;
		var hasSet = wantAdvanced
			? view.CosmeticSummary.HasOrnamentJinjie
			: view.CosmeticSummary.HasOrnamentOrigin;
		if (!hasSet)
		{
			return false;
		}

		var baseShape = !wantAdvanced ? view.ShapeId : view.AdvancedShapeId ?? view.ShapeId;
		stage = new OrnamentStageEntry(
			baseShape,
			new[] { $"ornament_{baseShape}" },
			Array.Empty<string>(),
			baseShape,
			Array.Empty<string>(),
			Array.Empty<string[]>());
		return true;
	}

	/// <summary>种族变种表（找方案表，不猜颜色描述）。</summary>
	public static bool TryGetVariantStage(string model, bool advanced, out VariantStage stage)
	{
		// Builds SchemeCount placeholder schemes whose PackedDesc is index*73 (scheme 2 gets 146).
		// Base and mutated shape are the same, with advanced falling back to ShapeId.
		stage = null!;
		var key = NormalizeBaseModel(model, out var impliedAdv, out _);
		if (string.IsNullOrEmpty(key) || !TryGetView(key, out var view) || view.CosmeticSummary == null)
		{
			return false;
		}

		var n = view.CosmeticSummary.SchemeCount;
		if (n <= 0)
		{
			return false;
		}

		var schemes = new VariantScheme[n];
		for (var i = 0; i < n; i++)
		{
			schemes[i] = new VariantScheme(i, i * 73, string.Empty, new Dictionary<string, string>(), new Dictionary<string, string>());
		}

		var wantAdvanced = advanced || impliedAdv;
		var baseShape = !wantAdvanced ? view.ShapeId : view.AdvancedShapeId ?? view.ShapeId;
		stage = new VariantStage(baseShape, baseShape, string.Empty, schemes);
		return true;
	}

	/// <summary>
	/// Returns 0 whenever the stage cannot be resolved, including an unknown model or zero schemes.
	/// </summary>
	public static int GetVariantSchemeCount(string model, bool advanced)
	{
		return TryGetVariantStage(model, advanced, out var stage) ? stage.Schemes.Length : 0;
	}

	/// <summary>
	/// <paramref name="variantColorIndex"/> &gt;= 0：方案下标，查 Schemes[i]。
	/// &lt; 0：自动 = hash(authSeed)%方案数。
	/// </summary>
	public static int ResolveVariantSchemeIndex(VariantStage stage, int variantColorIndex, string? authSeed)
	{
		// Example with 4 schemes: index 6 wraps to 2, while -1 goes to the seed hash. One scheme
		// or none always resolves to 0, and a null or empty seed also resolves to 0.
		var n = stage.Schemes.Length;
		if (n <= 1)
		{
			return 0;
		}

		if (variantColorIndex >= 0)
		{
			return (variantColorIndex % n + n) % n;
		}

		return StableIndexFromSeed(authSeed, n);
	}

	/// <summary>
	/// Non-child models are checked only under the "pet_codex:" key in BaseModelHd; SeededViews and
	/// the bare key are not consulted here.
	/// </summary>
	public static bool HasModel(string model)
	{
		var key = NormalizeBaseModel(model, out _, out _);
		if (string.IsNullOrEmpty(key))
		{
			return false;
		}

		return IsChild(key) || BaseModelHd.TryGetView($"pet_codex:{key}", out _);
	}

	/// <summary>
	/// Queries BaseModelHd with the raw model string, not the normalized key, and SeededViews is
	/// not consulted. Only the mapped action slot and the view's entity key choose the layers; the
	/// audio shape prefers the voice shape.
	/// </summary>
	public static bool TryLoadActionLayers(
		string model,
		bool advanced,
		bool mutated,
		int variantColorIndex,
		string? authSeed,
		int mengyingThemeId,
		int childJinyiShapeId,
		string action,
		out List<WasReader> layers,
		out int audioShape,
		out string[] availableActions,
		bool hasAccessory = false,
		int accessoryColorIndex = 0)
	{
		layers = null!;
		audioShape = 0;
		availableActions = Array.Empty<string>();
		if (string.IsNullOrWhiteSpace(model))
		{
			return false;
		}

		// Known Chinese action names become slot ids; any other string, such as an English slot
		// name, is passed through unchanged.
		var slot = MapCnActionToSlot(action);
		if (BaseModelHd.TryGetView(model, out var view) && view != null
			&& OfficialModelLoader.TryLoadAction(view.EntityKey, slot, out var loaded))
		{
			layers = loaded.ToCompositeLayers();
			audioShape = view.VoiceShapeId ?? view.ShapeId;
			availableActions = view.AvailableActions ?? Array.Empty<string>();
			return true;
		}

		return false;
	}

	/// <summary>
	/// Reports success only when a positive audio shape was found, even though the view itself
	/// resolved.
	/// </summary>
	public static bool TryResolveDisplayMeta(
		string model,
		bool advanced,
		bool mutated,
		int variantColorIndex,
		string? authSeed,
		int mengyingThemeId,
		int childJinyiShapeId,
		out int audioShape,
		out string[] availableActions,
		bool hasAccessory = false,
		int accessoryColorIndex = 0)
	{
		audioShape = 0;
		availableActions = Array.Empty<string>();
		if (!TryGetView(model, out var view))
		{
			return false;
		}

		audioShape = view.VoiceShapeId ?? view.ShapeId;
		availableActions = view.AvailableActions ?? Array.Empty<string>();
		return audioShape > 0;
	}

	/// <summary>
	/// Uses a view asset ref when BaseModelHd knows the raw model name and has any avatar ref;
	/// otherwise it falls back to the name-based official avatar loader.
	/// </summary>
	public static ImageTexture? TryGetAvatar(
		string model,
		OfficialAvatarTier tier,
		bool advanced = false,
		bool mutated = false,
		int variantColorIndex = -1,
		string? authSeed = null,
		int mengyingThemeId = 0,
		int childJinyiShapeId = 0)
	{
		if (!string.IsNullOrWhiteSpace(model) && BaseModelHd.TryGetView(model, out var viewA) && viewA != null)
		{
			// Each tier prefers its own size and falls back to the others: Medium tries medium,
			// small, large; Large tries large, medium, small; any other tier tries small, medium,
			// large.
			var assetRef = tier switch
			{
				OfficialAvatarTier.Medium => viewA.AvatarMediumRef ?? viewA.AvatarSmallRef ?? viewA.AvatarLargeRef,
				OfficialAvatarTier.Large => viewA.AvatarLargeRef ?? viewA.AvatarMediumRef ?? viewA.AvatarSmallRef,
				_ => viewA.AvatarSmallRef ?? viewA.AvatarMediumRef ?? viewA.AvatarLargeRef,
			};
			if (assetRef != null)
			{
				return OfficialAvatarLoader.LoadAssetRefTexture(assetRef);
			}
		}

		return OfficialAvatarLoader.LoadOfficialAvatar(model ?? string.Empty, tier, advanced);
	}

	public static string? ResolveBattleActorFile(
		string model,
		bool advanced,
		bool mutated,
		int variantColorIndex,
		string? authSeed,
		int mengyingThemeId,
		int childJinyiShapeId,
		bool hasAccessory = false,
		int accessoryColorIndex = 0)
	{
		// An empty ActorFileId is treated the same as a missing view and gives null.
		if (TryGetView(model, out var view) && !string.IsNullOrEmpty(view.ActorFileId))
		{
			return view.ActorFileId;
		}

		return null;
	}

	public static WasReader? LoadUiWas(string uiAssetKey)
	{
		return null;
	}

	public static ImageTexture? LoadMengyingItemIcon(MengyingEntry my)
	{
		// The paletted decode is tried only when both the palette hash and the asset are set; on
		// any failure the asset is loaded directly without a palette.
		if (!string.IsNullOrEmpty(my.ItemIconPalette) && !string.IsNullOrEmpty(my.ItemIconAssetPath))
		{
			var tex = LoadPalettedAssetTexture(my.ItemIconAssetPath, my.ItemIconPalette);
			if (tex != null)
			{
				return tex;
			}
		}

		return LoadDirectAssetTexture(my.ItemIconAssetPath);
	}

	public static ImageTexture? LoadChildJinyiItemIcon(ChildJinyiEntry jy)
	{
		return LoadDirectAssetTexture(jy.ItemIconAssetPath);
	}

	public static ImageTexture? LoadDirectAssetTexture(string assetRef)
	{
		if (string.IsNullOrWhiteSpace(assetRef))
		{
			return null;
		}

		var reader = LoadDirectWasReader(assetRef);
		// Returns the first frame of the first direction through the shared frame-texture cache.
		return reader is null ? null : LayeredWasStack.GetCachedFrameTexture(reader, 0, 0);
	}

	public static WasReader? LoadDirectWasReader(string assetRef)
	{
		if (string.IsNullOrWhiteSpace(assetRef))
		{
			return null;
		}
		// Backslashes become slashes so the file-name stem can be pulled from Windows-style paths.
		var normalized = assetRef.Trim().Replace('\\', '/');
		var hex = ExtractHexSha(normalized);
		// Only a 64-hex-digit SHA stem is readable; any other ref and any read or parse exception
		// give null.
		if (hex.Length == 64 && hex.All(Uri.IsHexDigit))
		{
			try
			{
				return WasReader.FromBytes(OfficialAssetLibrary.Read(OfficialAssetLibrary.Describe(hex)));
			}
			catch
			{
				return null;
			}
		}

		return null;
	}

	static ImageTexture? LoadPalettedAssetTexture(string assetKey, string palSha)
	{
		lock (Gate)
		{
			// The lock is released during decoding, so callers racing on the same pair may each
			// decode; the later write replaces the earlier entry.
			if (PalettedTextureCache.TryGetValue((assetKey, palSha), out var cached))
			{
				return cached;
			}
		}

		// A missing palette returns null without caching, so it is retried on the next call.
		if (!OfficialModelAssembly.TryGetPalette(palSha, out var pal) || pal is null)
		{
			return null;
		}

		try
		{
			var hex = ExtractHexSha(assetKey);
			var reader = WasReader.WithOfficialPalette(OfficialAssetLibrary.Read(OfficialAssetLibrary.Describe(hex)), pal);
			ImageTexture? tex = null;
			if (reader.IsValid && reader.FrameNum > 0)
			{
				var f = reader.GetFrame(0, 0);
				if (f?.Img is not null)
				{
					tex = ImageTexture.CreateFromImage(f.Value.Img);
				}
			}

			lock (Gate)
			{
				PalettedTextureCache[(assetKey, palSha)] = tex;
			}

			return tex;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Returns the lowercased stem when the file name without extension is exactly 64 hex digits
	/// (for example "dir/ABCD…64.was"); otherwise it returns the input unchanged.
	/// </summary>
	static string ExtractHexSha(string assetKey)
	{
		var file = System.IO.Path.GetFileNameWithoutExtension(assetKey);
		return file.Length == 64 && file.All(Uri.IsHexDigit) ? file.ToLowerInvariant() : assetKey;
	}

	static string MapCnActionToSlot(string cn) => cn switch
	{
		"站立" => "stand",
		"行走" => "walk",
		"待机" => "idle",
		"攻击" => "attack",
		"攻击二" => "attack2",
		"施法" => "magic",
		"施法二" => "magic2",
		"防御" => "defend",
		"挨打" => "hit",
		"死亡" => "die",
		_ => cn,
	};
}
