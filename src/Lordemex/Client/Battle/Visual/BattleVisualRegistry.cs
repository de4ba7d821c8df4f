/*
 * Keeps one process-wide table of effect visual settings keyed by effect name. Init fills it in
 * full from a JSON document whose root holds an "entries" array, and IngestSlice adds network
 * slice items one at a time; in both paths a later entry with the same name replaces an earlier
 * one. Lookups (GetEffect, Has, CountSequentialLayers) read the same static dictionary, so
 * ClearBattleScoped and Init both discard everything loaded before. The _initialized flag records
 * whether a load produced entries and is read only in the miss diagnostic.
 */
using Lordemex.SharedLogic.Network.Dto.Game;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Lordemex.Client.Battle.Visual
{
	public static class BattleVisualRegistry
	{
		private static bool _initialized;
		/// <summary>
		/// Keys compare ordinally and case-sensitively, as a default string-keyed Dictionary does.
		/// </summary>
		private static readonly Dictionary<string, EffectVisualConfig> _effectByName =new();

		public static void Init(string effectVisualJson)
		{
			// Clearing first makes Init replace the table outright rather than merge, so slice
			// items ingested earlier are dropped.
			_effectByName.Clear();

			var eOk = ParseEffect(effectVisualJson);

			// If parsing throws part way, the entries already added stay in the map while the flag
			// reports false.
			_initialized = eOk;

			GameLog.D($"[BattleVisualRegistry] Init · ok={eOk} · effect={_effectByName.Count}(服务端源)");

			GameLog.D($"[BattleVisualRegistry] 关键诊断 · 暴击={(_effectByName.ContainsKey("暴击") ? "Y" : "N")} · 反震={(_effectByName.ContainsKey("反震") ? "Y" : "N")} · 被击中={(_effectByName.ContainsKey("被击中") ? "Y" : "N")}");
		}

		public static void ClearBattleScoped()
		{
			_effectByName.Clear();

			_initialized = false;
		}

		public static void IngestSlice(IEnumerable<EffectVisualSliceItemDto> effects)
		{
			if (effects == null) return;

			var n = 0;

			foreach (var e in effects)
			{
				if (e == null || string.IsNullOrEmpty(e.Name)) continue;

				// Slice items carry no asset path, so AssetPath is blank. FloatText becomes the
				// effect's own name when the item's flag is set and is blank otherwise, and a
				// missing colour falls back to white. Example: {Name=X, FloatText=true,
				// Color=null} yields FloatText "X" and Color "#FFFFFF".
				_effectByName[e.Name] = new EffectVisualConfig
				{
					Name = e.Name,
					PackName = e.PackName,
					EntryUid = e.EntryUid,
					AssetPath = "",
					FloatText = e.FloatText ? e.Name : "",
					Color = string.IsNullOrEmpty(e.Color) ? "#FFFFFF" : e.Color,
					OffsetX = e.OffsetX,
					OffsetY = e.OffsetY,
					Class = e.Class ?? "",
				};

				n++;
			}

			// A slice with no usable items leaves the flag as it was, so it never undoes an
			// earlier successful load.
			if (n > 0) _initialized = true;

			GameLog.D($"[BattleVisualRegistry] IngestSlice · +{n} · total={_effectByName.Count}");
		}

		private static bool ParseEffect(string text)
		{
			try
			{
				if (string.IsNullOrEmpty(text))
				{
					GameLog.E("[BattleVisualRegistry] effect_visual 空 text");

					return false;
				}

				using var doc = JsonDocument.Parse(text);

				if (!doc.RootElement.TryGetProperty("entries", out var entries) || entries.ValueKind != JsonValueKind.Array)
				{
					GameLog.E("[BattleVisualRegistry] effect_visual.json 缺 entries 数组");

					return false;
				}

				var n = 0;

				foreach (var el in entries.EnumerateArray())
				{
					// Each array element is deserialized on its own. An element that fails to
					// convert throws and ends the whole parse through the catch below, and
					// elements registered before it remain.
					var model = JsonSerializer.Deserialize<EffectVisualConfig>(el.GetRawText());

					if (model == null || string.IsNullOrEmpty(model.Name)) continue;

					_effectByName[model.Name] = model;

					n++;
				}

				GameLog.D($"[BattleVisualRegistry] ParseEffect · {n} entries");

				// A well-formed file whose entries all lack a name still counts as a failure.
				return n > 0;
			}
			catch (Exception ex)
			{
				GameLog.E("[BattleVisualRegistry] ParseEffect 异常: " + ex.GetType().Name + " · " + ex.Message);

				GameLog.E("[BattleVisualRegistry] ParseEffect 栈: " + ex.StackTrace);

				return false;
			}
		}

		public static EffectVisualConfig GetEffect(string name)
		{
			if (string.IsNullOrEmpty(name)) return null;

			if (_effectByName.TryGetValue(name, out var c)) return c;

			// A miss is logged with the table size and load flag, which separates an unregistered
			// name from a table that was never loaded.
			GameLog.E($"[BattleVisualRegistry] GetEffect miss · name={name} · 注册表数={_effectByName.Count} · _initialized={_initialized}");

			return null;
		}

		public static bool Has(string name) => !string.IsNullOrEmpty(name) && _effectByName.ContainsKey(name);

		/// <summary>
		/// 若存在 <paramref name="prefix"/>1、<paramref name="prefix"/>2… 连续注册项，返回最大下标（至少为 1）；否则返回 0。
		/// </summary>
		public static int CountSequentialLayers(string prefix)
		{
			if (string.IsNullOrEmpty(prefix)) return 0;

			// Counting starts at 1 and stops at the first gap. Example: with prefix "P" and keys
			// P1, P2 and P4, i stops at 3 and the result is 2, so P4 is never seen; with no P1 the
			// loop never runs and the result is 0.
			var i = 1;

			while (_effectByName.ContainsKey($"{prefix}{i}")) i++;

			return i > 1 ? i - 1 : 0;
		}

		public static int EffectCount => _effectByName.Count;

		/// <summary>
		/// This returns the live values collection, so enumerating it while a load or clear
		/// modifies the dictionary throws.
		/// </summary>
		public static IEnumerable<EffectVisualConfig> GetAllEffects() => _effectByName.Values;
	}
}
