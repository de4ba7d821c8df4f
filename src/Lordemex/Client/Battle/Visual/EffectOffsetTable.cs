/*
 * Holds static position offsets for battle effects: one attack offset plus name-keyed spell and
 * status tables. The built-in fallback is (2, -31) for attack and zero for unknown names. Loading
 * has two phases: TryParse builds a ParsedConfig without touching current state, and ApplyParsed
 * swaps in all three values at once, so a rejected document leaves the previous tables in effect.
 * Parsing is strict, and any malformed section becomes a false return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Godot;

namespace Lordemex.Client.Battle.Visual
{
	public static class EffectOffsetTable
	{
		private static Vector2 _attackOffset = new Vector2(2, -31);
		/// <summary>
		/// Replaced wholesale rather than mutated, so a ParsedConfig's dictionaries become the live
		/// tables.
		/// </summary>
		private static Dictionary<string, Vector2> _spellEffects = new();
		private static Dictionary<string, Vector2> _statusEffects = new();

		/// <summary>
		/// 恢复默认偏移并清空查表。
		/// </summary>
		public static void Reset()
		{
			_attackOffset = new Vector2(2, -31);
			_spellEffects = new();
			_statusEffects = new();
		}

		/// <summary>
		/// 严格解析 effect_offsets JSON，不修改当前查表；解析结果经 <see cref="ApplyParsed"/> 落定。
		/// </summary>
		public static bool TryParse(string json, out ParsedConfig parsed)
		{
			parsed = null;
			// Blank JSON is not an error and parses to the defaults, though Init returns before
			// reaching this point.
			if (string.IsNullOrWhiteSpace(json))
			{
				parsed = new ParsedConfig(new Vector2(2, -31), new Dictionary<string, Vector2>(), new Dictionary<string, Vector2>());
				return true;
			}

			try
			{
				using var doc = JsonDocument.Parse(json);
				var root = doc.RootElement;
				if (root.ValueKind != JsonValueKind.Object)
					throw new InvalidDataException("effect_offsets 根节点必须为 JSON 对象");

				var attack = new Vector2(2, -31);
				// A missing attack key keeps the default, while one that is present but malformed
				// throws.
				if (root.TryGetProperty("attack", out var atkEl))
					attack = ReadOffsetVectorStrict(atkEl, "attack");

				// A missing spell or status section gives an empty map.
				var spell = ReadOffsetMapStrict(root, "spell");
				var status = ReadOffsetMapStrict(root, "status");
				parsed = new ParsedConfig(attack, spell, status);
				return true;
			}
			catch (Exception ex)
			{
				GameLog.E("[EffectOffsetTable] TryParse fail · " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// 落定解析结果到主查表。
		/// </summary>
		public static void ApplyParsed(ParsedConfig parsed)
		{
			if (parsed == null) throw new ArgumentNullException(nameof(parsed));
			_attackOffset = parsed.AttackOffset;
			_spellEffects = parsed.SpellEffects;
			_statusEffects = parsed.StatusEffects;
			GameLog.D($"[EffectOffsetTable] Init · attack={_attackOffset} spell={_spellEffects.Count} status={_statusEffects.Count}(服务端权威)");
		}

		/// <returns>解析与落定均成功为 true。</returns>
		public static bool TryInit(string json)
		{
			if (!TryParse(json, out var parsed) || parsed == null)
				return false;
			ApplyParsed(parsed);
			return true;
		}

		public static void Init(string json)
		{
			// Unlike TryInit, blank input leaves the current tables untouched instead of resetting
			// them to defaults; parse failures are only logged.
			if (string.IsNullOrWhiteSpace(json)) return;
			TryInit(json);
		}

		private static Vector2 ReadOffsetVectorStrict(JsonElement el, string fieldName)
		{
			// Elements past the second are ignored, e.g. [3, -40, 9] gives (3, -40).
			if (el.ValueKind != JsonValueKind.Array || el.GetArrayLength() < 2)
				throw new InvalidDataException($"effect_offsets {fieldName} 必须为长度 >= 2 的数值数组");

			if (el[0].ValueKind != JsonValueKind.Number || el[1].ValueKind != JsonValueKind.Number
				|| !el[0].TryGetDouble(out var dx) || !el[1].TryGetDouble(out var dy))
				throw new InvalidDataException($"effect_offsets {fieldName} 坐标元素必须为数字");

			// A double beyond float range becomes infinity and is rejected, e.g. 1e300.
			var x = (float)dx;
			var y = (float)dy;
			if (!float.IsFinite(x) || !float.IsFinite(y))
				throw new InvalidDataException($"effect_offsets {fieldName} 坐标包含非有限数值");

			return new Vector2(x, y);
		}

		private static Dictionary<string, Vector2> ReadOffsetMapStrict(JsonElement root, string key)
		{
			var map = new Dictionary<string, Vector2>();
			if (!root.TryGetProperty(key, out var obj))
				return map;
			if (obj.ValueKind != JsonValueKind.Object)
				throw new InvalidDataException($"effect_offsets {key} 必须为 JSON 对象");

			foreach (var prop in obj.EnumerateObject())
			{
				// Keys starting with an underscore are skipped and never parsed as offsets.
				if (prop.Name.StartsWith("_", StringComparison.Ordinal))
					continue;
				// Error messages name the field as section.key, e.g. "spell.X".
				map[prop.Name] = ReadOffsetVectorStrict(prop.Value, key + "." + prop.Name);
			}

			return map;
		}

		public static Vector2 GetAttack(string name) => _attackOffset;

		public static Vector2 GetSpell(string name, int unitHeight)
		{
			if (string.IsNullOrEmpty(name)) return Vector2.Zero;
			// This one name ignores the table and is placed from the unit height: height 80 gives
			// (0, -44).
			if (name == "紧箍咒") return new Vector2(0, -unitHeight / 2f - 4);
			if (_spellEffects.TryGetValue(name, out var v)) return v;
			return Vector2.Zero;
		}

		public static Vector2 GetStatus(string name, int unitHeight)
		{
			if (string.IsNullOrEmpty(name)) return Vector2.Zero;
			// The same height rule as GetSpell with x = 2: height 80 gives (2, -44).
			if (name == "紧箍咒") return new Vector2(2, -unitHeight / 2f - 4);
			if (_statusEffects.TryGetValue(name, out var v)) return v;
			return Vector2.Zero;
		}

		public static bool GetStatusCp(string name, bool isAlly)
		{
			// Empty and unlisted names return true. The first group below returns false for either
			// side, and the second returns true only for non-allies.
			if (string.IsNullOrEmpty(name)) return true;
			switch (name)
			{
				case "冰川怒伤": case "雷浪穿云": case "诸天看护": case "含情脉脉": case "一笑倾城":
				case "一苇渡江": case "似玉生香": case "乘风破浪": case "百万神兵": case "护法紫丝":
				case "红袖添香": case "天罗地网": case "苍白纸人": case "干将莫邪": case "莲步轻舞":
				case "莲心剑意": case "如花解语": case "北冥之渊": case "无畏布施": case "娉婷袅娜":
				case "其疾如风": case "披坚执锐": case "顺势而为": case "飞花摘叶": case "碎玉弄影":
				case "侵掠如火": case "魔音摄魂": case "落花成泥": case "横扫千军": case "太极护法":
				case "罗汉金钟": case "后发制人": case "四面埋伏": case "乾坤妙法": case "破釜沉舟":
				case "死亡召唤": case "法术防御": case "被动龙魂": case "冰川怒": case "失忆符":
				case "失心符": case "失魂符": case "催眠符": case "落魄符": case "追魂符":
				case "离魂符": case "碎甲符": case "夺魄令": case "定身符": case "分身术":
				case "凝神术": case "安神诀": case "镇妖": case "象形": case "逆鳞":
				case "错乱": case "迷瘴": case "轰鸣": case "血雨": case "威慑":
				case "乾坤玄火塔": case "不动如山 ":
					return false;
				case "五彩娃娃": case "混元伞": case "盾气": case "护盾":
					return !isAlly;
				case "金刚护体":
					return true;
				default:
					return true;
			}
		}

		/// <summary>
		/// effect_offsets 的解析结果。
		/// </summary>
		public sealed class ParsedConfig
		{
			internal Vector2 AttackOffset { get; }
			internal Dictionary<string, Vector2> SpellEffects { get; }
			internal Dictionary<string, Vector2> StatusEffects { get; }

			internal ParsedConfig(
				Vector2 attackOffset,
				Dictionary<string, Vector2> spellEffects,
				Dictionary<string, Vector2> statusEffects)
			{
				AttackOffset = attackOffset;
				SpellEffects = spellEffects;
				StatusEffects = statusEffects;
			}
		}
	}
}
