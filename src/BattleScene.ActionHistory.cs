/*
 * Builds the battle action bar and status state from the unit entity map, the latest battle
 * snapshot and per-unit action counts, and records what each actor did on a turn from incoming
 * event streams. _SyncOfficialBattleUi rebuilds bar entries and status units on each call and
 * pushes the entries to the action bar every time. It publishes battle state only when a hash of
 * visible unit state changes or a publish is forced. _TryRecordStreamActionHistory reads an action
 * script from server_timeline events first; failing that, it reads legacy action_start segments
 * or, if there are none, status, summon, recall and escape events. Both paths turn each action
 * into a kind, skill id, display name and target, and hand the resulting records to the action
 * bar.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Linq;
using System.Text;
using System.Text.Json;
using Lordemex.SharedLogic.BattleProcess.Script;
using Lordemex.SharedLogic.BattleProcess.Stream;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network.Dto.Game;
using DORSAREN.Data;
using GdArray = Godot.Collections.Array;
using LocalFileAccess = Godot.FileAccess;
using Vector2 = Godot.Vector2;
using GdColor = Godot.Color;

public partial class BattleScene : Node2D
{
	/// <summary>
	/// Refreshes the bar after predictor progress changes; does nothing until both the predictor
	/// and the unit map exist.
	/// </summary>
	private void _RefreshActionBarUiFromPredictor()
	{
		if (_actionBarPredictor == null || _unitEntityMap == null)
		{
			return;
		}

		// A held resume snapshot is kept up to date with the service's snapshot, so it stays
		// current for any later sync where the service yields none; when none is held, nothing is
		// stored.
		if (_resumeSnapshot != null)
		{
			var snap = _battleService?.GetSnapshot();
			if (snap != null)
			{
				_resumeSnapshot = snap;
			}
		}

		// Passing forcePublish false means status state is published only if the state hash
		// computed in the sync has changed.
		_SyncOfficialBattleUi(forcePublish: false);
	}

	/// <summary>forceLog 记一行同步摘要；animateCards 让行动条重播当前行动者的焦点扫光。</summary>
	private void _SyncOfficialBattleUi(bool forcePublish = false, bool forceLog = false, bool animateCards = false)
	{
		if (_unitEntityMap == null || _unitEntityMap.Count == 0)
		{
			return;
		}

		// The live service snapshot wins; the resume snapshot is used only when the service is
		// absent or returns null.
		var snapshot = _battleService?.GetSnapshot() ?? _resumeSnapshot;
		// The round only moves forward, so an older snapshot can never rewind the displayed round.
		if (snapshot != null && snapshot.CurrentRound > _officialBattleRound)
		{
			_officialBattleRound = snapshot.CurrentRound;
		}

		var clientStore = DORSAREN.Autoload.ClientStore.Instance;
		// The first character in the client store counts as the main character; with no characters
		// the id is 0 and no unit is flagged as main.
		long mainCharacterId = clientStore?.Characters != null && clientStore.Characters.Count > 0
			? clientStore.Characters[0].Id
			: 0L;

		// Both lists are fields reused between calls, so they are cleared before being refilled.
		_officialBarEntries.Clear();
		_officialStatusUnits.Clear();

		// Seeds the state hash with the round, so identical unit state in a new round still counts
		// as a change; for round 3 the seed is 3027.
		long fingerprint = _officialBattleRound * 1009L;
		foreach (var kv in _unitEntityMap)
		{
			var unitNum = kv.Key;
			var ent = kv.Value;
			// Freed nodes, units marked removed and entities whose instance id begins with visual_
			// are skipped, so none of them reach the bar, the status list or the hash.
			if (ent == null || !GodotObject.IsInstanceValid(ent))
			{
				continue;
			}
			if (_removedUnitNumbers.Contains(unitNum))
			{
				continue;
			}
			if (ent.InstanceId.StartsWith("visual_", StringComparison.Ordinal))
			{
				continue;
			}

			// The action ratio comes from the predictor, with 0 when there is none.
			float ratio = _actionBarPredictor != null ? _actionBarPredictor.GetProgress(unitNum) : 0f;
			bool isCurrent = _currentActor != null && _currentActor.UnitNumber == unitNum;
			BattleSessionUnitDto snapshotUnit = null;
			if (snapshot?.Units != null)
			{
				for (int i = 0; i < snapshot.Units.Count; i++)
				{
					if (snapshot.Units[i].Number == unitNum)
					{
						snapshotUnit = snapshot.Units[i];
						break;
					}
				}
			}
			// A down-dead entity is never alive; otherwise the entity's own hit points decide when
			// its maximum is known, else the snapshot unit's flag, and with neither the unit
			// counts as alive.
			bool isAlive = !ent.IsDownDead && (ent.最大气血 > 0 ? ent.气血 > 0 : snapshotUnit?.IsAlive ?? true);
			bool isPlayerMain = !ent.IsEnemy && !ent.IsPet && mainCharacterId > 0 && ent.CharacterId == mainCharacterId;
			// Units with no recorded actions show a count of 0.
			int actionCount = _unitActionCount.TryGetValue(unitNum, out var exactCount) ? exactCount : 0;
			// A missing formation slot falls back to the unit number.
			int formationSlot = ent.FormationSlot > 0 ? ent.FormationSlot : unitNum;
			int speed = _ResolveAllyUnitSpeed(ent, clientStore);
			_officialBarEntries.Add(new Lordemex.Client.Battle.UI.OfficialBattleActionBar.UnitEntry
			{
				UnitNumber = unitNum,
				FormationSlot = formationSlot,
				UnitName = ent.UnitName,
				ModelKey = string.IsNullOrEmpty(ent.DataModel) ? ent.ModelKey : ent.DataModel,
				CharacterId = ent.CharacterId,
				PetId = ent.PetId,
				IsEnemy = ent.IsEnemy,
				IsPet = ent.IsPet,
				IsAlive = isAlive,
				IsHidden = ent.IsHidden,
				IsCurrentActor = isCurrent,
				IsPlayerMain = isPlayerMain,
				School = ent.门派 ?? string.Empty,
				Hp = ent.最大气血 > 0 ? ent.气血 : snapshotUnit?.Hp ?? 0,
				MaxHp = ent.最大气血 > 0 ? ent.最大气血 : snapshotUnit?.MaxHp ?? 0,
				Speed = speed,
				ActionCount = actionCount,
				ActionRatio = ratio,
			});
			_officialStatusUnits.Add(ent);
		}

		// Orders the bar with the current actor first, then higher action ratio, then lower unit
		// number. For example, unit 5 as current actor plus units 2 and 1 both at 0.8 sorts as 5,
		// 1, 2.
		_officialBarEntries.Sort((a, b) =>
		{
			int cmp = b.IsCurrentActor.CompareTo(a.IsCurrentActor);
			if (cmp != 0) return cmp;
			cmp = b.ActionRatio.CompareTo(a.ActionRatio);
			if (cmp != 0) return cmp;
			return a.UnitNumber.CompareTo(b.UnitNumber);
		});
		// Status units are sorted by unit number so the hash does not depend on the map's
		// enumeration order.
		_officialStatusUnits.Sort((a, b) => a.UnitNumber.CompareTo(b.UnitNumber));
		for (int i = 0; i < _officialStatusUnits.Count; i++)
		{
			var unit = _officialStatusUnits[i];
			int actionCount = _unitActionCount.TryGetValue(unit.UnitNumber, out var exactCount) ? exactCount : 0;
			// Each field is folded into the hash with multiplier 31 in long arithmetic, which
			// wraps in the default unchecked context; the current actor adds 7, so a change of
			// turn alone alters the hash.
			fingerprint = fingerprint * 31L + unit.UnitNumber;
			fingerprint = fingerprint * 31L + unit.气血;
			fingerprint = fingerprint * 31L + unit.最大气血;
			fingerprint = fingerprint * 31L + unit.魔法;
			fingerprint = fingerprint * 31L + unit.愤怒;
			fingerprint = fingerprint * 31L + (unit.IsDownDead ? 1 : 0);
			fingerprint = fingerprint * 31L + unit.状态特效字典.Count;
			fingerprint = fingerprint * 31L + ((_currentActor != null && _currentActor.UnitNumber == unit.UnitNumber) ? 7 : 0);
			fingerprint = fingerprint * 31L + actionCount;
		}

		// The bar is updated on every call, whether or not state is republished.
		_officialBattleActionBar?.UpdateUnits(_officialBattleRound, _officialBarEntries, animateCards);
		if (forceLog)
			ClientDiag.V($"[BattleScene·SyncOfficialUi] round={_officialBattleRound} units={_officialBarEntries.Count} actor=#{_currentActor?.UnitNumber ?? 0} fingerprint={fingerprint}");
		// Publishes only when forced or when the hash differs from the last published one, and
		// stores the new hash first.
		if (forcePublish || fingerprint != _lastOfficialStateFingerprint)
		{
			_lastOfficialStateFingerprint = fingerprint;
			Lordemex.Client.Battle.UI.OfficialBattleAssetResolver.PublishBattleState(
				_officialBattleRound,
				true,
				_officialStatusUnits,
				_unitActionCount);
		}
	}

	/// <summary>
	/// Finds the display speed for allied units only; enemies and any unmatched unit get 0.
	/// Characters are matched by character id first, then by exact name; pets go through the UI
	/// manager's active pet lookup.
	/// </summary>
	private static int _ResolveAllyUnitSpeed(BattleUnitEntity entity, DORSAREN.Autoload.ClientStore store)
	{
		if (entity == null || entity.IsEnemy)
		{
			return 0;
		}

		if (!entity.IsPet)
		{
			var characters = store?.Characters;
			if (characters != null)
			{
				for (int i = 0; i < characters.Count; i++)
				{
					var character = characters[i];
					// The id match needs a positive CharacterId, so units without one fall through
					// to the name pass.
					if (character != null && entity.CharacterId > 0 && character.Id == entity.CharacterId)
					{
						return character.Derived?.Speed ?? 0;
					}
				}
				for (int i = 0; i < characters.Count; i++)
				{
					var character = characters[i];
					if (character != null && string.Equals(character.Name, entity.UnitName, StringComparison.Ordinal))
					{
						return character.Derived?.Speed ?? 0;
					}
				}
			}
			return 0;
		}

		var ui = UIManager.Instance;
		if (ui == null)
		{
			return 0;
		}

		// For a pet with a known owner, that owner's active pet is accepted when the unit has no
		// pet id, or when either the id or the name matches.
		if (entity.CharacterId > 0)
		{
			var ownerPetItem = ui.GetActivePet(entity.CharacterId);
			if (ownerPetItem != null && (entity.PetId <= 0 || ownerPetItem.Id == entity.PetId || string.Equals(ownerPetItem.Name, entity.UnitName, StringComparison.Ordinal)))
			{
				return ownerPetItem.Speed;
			}
		}

		// Otherwise scans every stored character's active pet for a pet id or name match; the
		// first hit wins.
		var characterList = store?.Characters;
		if (characterList != null)
		{
			for (int i = 0; i < characterList.Count; i++)
			{
				var character = characterList[i];
				if (character == null)
				{
					continue;
				}

				var petItem = ui.GetActivePet(character.Id);
				if (petItem == null)
				{
					continue;
				}

				if ((entity.PetId > 0 && petItem.Id == entity.PetId) || string.Equals(petItem.Name, entity.UnitName, StringComparison.Ordinal))
				{
					return petItem.Speed;
				}
			}
		}

		return 0;
	}

	/// <summary>
	/// Records one turn actor's actions on the action bar. Action-script records take priority, and
	/// the legacy event reading runs only if no script yielded records. Nothing is recorded when no
	/// actor or no record is found.
	/// </summary>
	private void _TryRecordStreamActionHistory(BattleEventStream stream)
	{
		if (_officialBattleActionBar == null || stream?.Events == null || stream.Events.Count == 0)
		{
			return;
		}

		// The turn actor id may be a number or an instance id; an unresolved id gives 0, which the
		// extractors treat as unknown.
		int turnActorNum = _ResolveStreamUnitNumber(stream.TurnActorId);
		int actorNum = 0;
		var records = new List<Lordemex.Client.Battle.UI.OfficialBattleActionBar.UnitActionRecord>();

		// 优先：来自 server_timeline 的 ActionScript
		for (int i = 0; i < stream.Events.Count; i++)
		{
			var evt = stream.Events[i];
			if (evt?.Type != "server_timeline" || evt.Fields == null)
			{
				continue;
			}
			if (!_TryExtractActionScript(evt.Fields, out var script) || script?.Root == null)
			{
				continue;
			}
			// The records list is shared across attempts, so a script that yields no actor or no
			// record has its partial output cleared and the next server_timeline event starts
			// empty.
			actorNum = _ExtractRecordsFromActionScript(script, turnActorNum, records);
			if (actorNum != 0 && records.Count > 0)
			{
				break;
			}
			records.Clear();
		}

		// 兼容回退：旧事件流拼接
		if (records.Count == 0)
		{
			actorNum = _ExtractRecordsFromLegacyStream(stream, turnActorNum, records);
		}

		if (actorNum == 0 || records.Count == 0)
		{
			return;
		}
		// An actor's first recorded action sets its count to 1 and resyncs the bar, so the count
		// shows before the records are added; existing counts are left unchanged.
		if (!_unitActionCount.ContainsKey(actorNum))
		{
			_unitActionCount[actorNum] = 1;
			_SyncOfficialBattleUi();
		}
		_officialBattleActionBar.RecordUnitActions(actorNum, records);
	}

	/// <summary>
	/// Accepts the action_script field either as an already typed object or as a JsonElement to
	/// deserialize; a deserialization exception or a null result returns false with script null.
	/// </summary>
	private static bool _TryExtractActionScript(Dictionary<string, object> fields, out ActionScript script)
	{
		script = null;
		if (fields == null || !fields.TryGetValue("action_script", out var raw) || raw == null)
		{
			return false;
		}
		if (raw is ActionScript direct)
		{
			script = direct;
			return true;
		}
		if (raw is JsonElement el)
		{
			try
			{
				script = JsonSerializer.Deserialize<ActionScript>(el.GetRawText());
				return script != null;
			}
			catch
			{
				return false;
			}
		}
		return false;
	}

	/// <summary>
	/// Turns one action script into records for its acting unit and returns that unit number, or 0
	/// when there is no positive actor or no record. The root's own actor wins over the turn actor.
	/// </summary>
	private int _ExtractRecordsFromActionScript(
		ActionScript script,
		int turnActorNum,
		List<Lordemex.Client.Battle.UI.OfficialBattleActionBar.UnitActionRecord> outRecords)
	{
		var root = script.Root;
		int actorNum = root.Actor > 0 ? root.Actor : turnActorNum;
		if (actorNum <= 0)
		{
			return 0;
		}

		// 逐段进度条：主动作节点 + 同 actor 的子节点
		var candidates = new List<ActionNode>();
		// Collects the root's direct children acted by the same unit that are not reactions;
		// reaction nodes are never recorded.
		var actorChildren = new List<ActionNode>();
		if (root.Children != null)
		{
			for (int i = 0; i < root.Children.Count; i++)
			{
				var child = root.Children[i];
				if (child != null && child.Actor == actorNum && string.IsNullOrEmpty(child.ReactionType))
				{
					actorChildren.Add(child);
				}
			}
		}
		// When such children exist, each becomes its own segment. The root is kept too only if it
		// has a rule skill id or strikes and is not a combo or multicast node without strikes. For
		// example, a combo root without strikes and two same-actor children yields two records,
		// while a root with a rule id and two children yields three.
		if (actorChildren.Count > 0)
		{
			string rootKind = (root.Kind ?? string.Empty).Trim().ToLowerInvariant();
			bool rootHasRuleCast = !string.IsNullOrWhiteSpace(root.RuleSkillId) || (root.Strikes?.Count ?? 0) > 0;
			bool rootIsMulticastShortcut =
				(rootKind == "combo" || rootKind == "multicast")
				&& (root.Strikes?.Count ?? 0) == 0;
			if (rootHasRuleCast && !rootIsMulticastShortcut)
			{
				candidates.Add(root);
			}
			candidates.AddRange(actorChildren);
		}
		else if (string.IsNullOrEmpty(root.ReactionType))
		{
			// With no same-actor children the root alone is used, unless it is itself a reaction.
			candidates.Add(root);
		}

		for (int ci = 0; ci < candidates.Count; ci++)
		{
			var node = candidates[ci];
			string rawKind = (node.Kind ?? string.Empty).Trim().ToLowerInvariant();
			string ruleId = (node.RuleSkillId ?? string.Empty).Trim();
			// Idle nodes with no rule skill and no strikes are passed over.
			if (rawKind == "idle" && string.IsNullOrWhiteSpace(ruleId) && (node.Strikes?.Count ?? 0) == 0)
			{
				continue;
			}

			var meta = _ResolveActionNodeMeta(rawKind, ruleId);
			string actionKind = meta.actionKind;
			if (string.IsNullOrEmpty(actionKind))
			{
				continue;
			}
			// Skill records with neither a skill id nor a display name are dropped.
			if (actionKind == "skill" && string.IsNullOrEmpty(meta.skillId) && string.IsNullOrEmpty(meta.actionName))
			{
				continue;
			}

			// Defend and escape never carry a target.
			int targetNum = actionKind == "defend" || actionKind == "escape"
				? 0
				: _ResolveActionNodeTarget(node, actorNum);
			outRecords.Add(_BuildOfficialUnitActionRecord(actorNum, actionKind, meta.skillId, meta.actionName, targetNum));
		}

		// Counts the whole shared list, so this returns 0 only when nothing has been added to it.
		if (outRecords.Count <= 0)
		{
			return 0;
		}
		return actorNum;
	}

	/// <summary>
	/// Maps a node kind and rule skill id to an action kind, skill id and display name. Named kinds
	/// set a fixed skill id, except attack, which keeps a given rule id and uses 普攻 only when none
	/// is given, and item, which keeps the rule id. For unknown kinds, a rule id of 10001, 普攻 or
	/// attack (any case) means attack; any other id goes through _ClassifyOfficialActionKind.
	/// </summary>
	private static (string actionKind, string skillId, string actionName) _ResolveActionNodeMeta(string rawKind, string ruleId)
	{
		string actionKind;
		string skillId = ruleId;
		switch (rawKind)
		{
			case "defend": actionKind = "defend"; skillId = "防御"; break;
			case "protect": actionKind = "protect"; skillId = "保护"; break;
			case "summon": actionKind = "summon"; skillId = "召唤"; break;
			case "recall":
			case "unsummon": actionKind = "recall"; skillId = "召还"; break;
			case "capture":
			case "catch": actionKind = "capture"; skillId = "捕捉"; break;
			case "escape":
			case "flee": actionKind = "escape"; skillId = "逃跑"; break;
			case "attack":
				actionKind = "attack";
				if (string.IsNullOrEmpty(skillId)) skillId = "普攻";
				break;
			case "item": actionKind = "item"; break;
			default:
				if (skillId == "10001" || skillId == "普攻" || string.Equals(skillId, "attack", StringComparison.OrdinalIgnoreCase))
				{
					actionKind = "attack";
					skillId = string.IsNullOrEmpty(skillId) ? "10001" : skillId;
				}
				else
				{
					actionKind = _ClassifyOfficialActionKind(skillId);
				}
				break;
		}
		var actionName = _ResolveOfficialActionDisplayName(actionKind, skillId, string.Empty);
		return (actionKind, skillId, actionName);
	}

	/// <summary>
	/// Picks the target in this order: the first positive entry in Targets; the first positive
	/// strike hit target other than the actor; the actor itself if it was the only hit target; the
	/// first post step that summons an existing unit other than the actor; otherwise 0. With actor
	/// 3 and hits on 3 then 6 it returns 6, and with hits only on 3 it returns 3.
	/// </summary>
	private int _ResolveActionNodeTarget(ActionNode node, int actorNum)
	{
		if (node.Targets != null)
		{
			for (int com = 0; com < node.Targets.Count; com++)
			{
				int candidate = node.Targets[com];
				if (candidate > 0)
				{
					return candidate;
				}
			}
		}
		int fallback = 0;
		if (node.Strikes != null)
		{
			for (int si = 0; si < node.Strikes.Count; si++)
			{
				var hits = node.Strikes[si]?.Hits;
				if (hits == null)
				{
					continue;
				}
				for (int hi = 0; hi < hits.Count; hi++)
				{
					int candidate = hits[hi].Target;
					if (candidate <= 0)
					{
						continue;
					}
					if (candidate != actorNum)
					{
						return candidate;
					}
					if (fallback == 0)
					{
						fallback = candidate;
					}
				}
			}
		}
		if (fallback > 0)
		{
			return fallback;
		}
		if (node.Post != null)
		{
			for (int pi = 0; pi < node.Post.Count; pi++)
			{
				var post = node.Post[pi];
				int candidate = post?.Unit ?? 0;
				if (post?.Summon != null && candidate > 0 && candidate != actorNum && ResolveEntityByUnitNumber(candidate) != null)
				{
					return candidate;
				}
			}
		}
		return 0;
	}

	/// <summary>
	/// Reads legacy events for the turn. If action_start events exist, each one that belongs to the
	/// actor becomes a record, built from the events up to the next action_start of any actor.
	/// Without them, a single non-skill action is inferred from status, summon, recall and escape
	/// events.
	/// </summary>
	private int _ExtractRecordsFromLegacyStream(
		BattleEventStream stream,
		int turnActorNum,
		List<Lordemex.Client.Battle.UI.OfficialBattleActionBar.UnitActionRecord> outRecords)
	{
		int actorNum = turnActorNum;

		// 优先：action_start 给出的 actor_id + skill_id
		var actionStartIndices = new List<int>();
		var actionStartOrder = new List<int>();
		for (int i = 0; i < stream.Events.Count; i++)
		{
			var evt = stream.Events[i];
			if (evt?.Type != "action_start")
			{
				continue;
			}
			actionStartOrder.Add(i);
			int evtActor = _ResolveEventFieldUnitNumber(evt.Fields, "actor_id");
			// With no turn actor, the first action_start naming a positive actor fixes it; later
			// starts by other actors are not recorded, but starts without an actor id are.
			if (actorNum == 0 && evtActor > 0)
			{
				actorNum = evtActor;
			}
			if (actorNum == 0 || evtActor == 0 || evtActor == actorNum)
			{
				actionStartIndices.Add(i);
			}
		}

		if (actionStartIndices.Count > 0)
		{
			for (int si = 0; si < actionStartIndices.Count; si++)
			{
				int startIdx = actionStartIndices[si];
				// A segment ends at the next action_start in stream order, even one by another
				// actor. For example, starts at 1 and 5 in a 9-event stream give segments 2 to 4
				// and 6 to 8.
				int nextStart = stream.Events.Count;
				for (int ni = 0; ni < actionStartOrder.Count; ni++)
				{
					if (actionStartOrder[ni] > startIdx)
					{
						nextStart = actionStartOrder[ni];
						break;
					}
				}
				var evt = stream.Events[startIdx];
				var evtFields = evt.Fields;
				string skillId = _ReadEventFieldStr(evtFields, "skill_id");
				string actionCategory = _ReadEventFieldStr(evtFields, "action_category");
				string itemIconId = _ReadEventFieldStr(evtFields, "item_icon_id");
				int startTargetNum = _ReadActionStartTarget(evtFields);
				string banner = string.Empty;
				int targetNum = 0;
				for (int segIdx = startIdx + 1; segIdx < nextStart; segIdx++)
				{
					var seg = stream.Events[segIdx];
					if (seg == null)
					{
						continue;
					}
					var segFields = seg.Fields;
					// Only the first skill banner is kept, as fallback display text.
					if (seg.Type == "skill_banner" && string.IsNullOrEmpty(banner))
					{
						banner = _ReadEventFieldStr(segFields, "text");
						continue;
					}
					// The first damage or heal target is used; failing that, the first status,
					// protect-block or capture-walk target. A target on the action_start itself
					// still takes precedence below.
					if (targetNum == 0 && (seg.Type == "damage" || seg.Type == "heal"))
					{
						targetNum = _ResolveEventFieldUnitNumber(segFields, "to");
						continue;
					}
					if (targetNum == 0 && (seg.Type == "status_added" || seg.Type == "protect_block" || seg.Type == "capture_walk"))
					{
						targetNum = _ResolveEventFieldUnitNumber(segFields, "target_id");
						if (targetNum == 0)
						{
							targetNum = _ResolveEventFieldUnitNumber(segFields, "at");
						}
					}
				}

				// A non-empty action_category other than skill is classified directly; otherwise
				// the skill id decides, and anything unrecognised becomes skill.
				string actionKind = _ClassifyOfficialActionKind(!string.IsNullOrWhiteSpace(actionCategory) && !string.Equals(actionCategory, "skill", StringComparison.OrdinalIgnoreCase)
					? actionCategory
					: skillId);
				// Items with no skill id use the item icon id, so the display name lookup has a
				// value to resolve.
				if (actionKind == "item" && string.IsNullOrEmpty(skillId) && !string.IsNullOrEmpty(itemIconId))
				{
					skillId = itemIconId;
				}
				// Skills without an id are not recorded.
				if (string.IsNullOrEmpty(skillId) && actionKind == "skill")
				{
					continue;
				}

				string actionName = _ResolveOfficialActionDisplayName(actionKind, skillId, banner);
				int recordTarget = (actionKind == "defend" || actionKind == "escape")
					? 0
					: (startTargetNum > 0 ? startTargetNum : targetNum);
				outRecords.Add(_BuildOfficialUnitActionRecord(actorNum, actionKind, skillId, actionName, recordTarget));
			}
			// Returns the actor even if every segment was skipped, and the caller then checks the
			// record count.
			return actorNum;
		}

		// 回退：无 action_start 时推断防御/保护/召唤等非技能动作
		bool haveDefend = false;
		// These flags collect evidence for the inference fallback when no action_start exists.
		bool haveProtect = false;
		bool haveSummon = false;
		bool haveRecall = false;
		bool haveEscape = false;
		int protectActor = 0;
		int protectTarget = 0;
		int nestedProtectTarget = 0;
		for (int i = 0; i < stream.Events.Count; i++)
		{
			var evt = stream.Events[i];
			if (evt == null)
			{
				continue;
			}
			if (evt.Type == "status_added")
			{
				var evtFields = evt.Fields;
				string statusId = _ReadEventFieldStr(evtFields, "status_id");
				int targetNum = _ResolveEventFieldUnitNumber(evtFields, "target_id");
				// The 防御中 status marks defend and, if the actor is still unknown, makes the unit
				// carrying it the actor.
				if (statusId == "防御中")
				{
					haveDefend = true;
					if (actorNum == 0 && targetNum > 0)
					{
						actorNum = targetNum;
					}
				}
				else if (statusId == "保护中")
				{
					// With 保护中 the unit carrying it is the protector and may become the actor; a
					// protect target nested in the event's inner fields is remembered, and the
					// last such event wins.
					haveProtect = true;
					protectActor = targetNum;
					if (actorNum == 0 && targetNum > 0)
					{
						actorNum = targetNum;
					}
					int nested = _ReadNestedProtectTargetUnitNumber(evtFields);
					if (nested > 0)
					{
						nestedProtectTarget = nested;
					}
				}
				else if (statusId == "被保护")
				{
					// The first unit with 被保护 is kept as a second source for the protect target.
					if (protectTarget == 0 && targetNum > 0)
					{
						protectTarget = targetNum;
					}
				}
				continue;
			}
			if (evt.Type == "summon_enter")
			{
				haveSummon = true;
				continue;
			}
			if (evt.Type == "recall_vanish")
			{
				haveRecall = true;
				continue;
			}
			if (evt.Type == "escape_run" || evt.Type == "escape_fail")
			{
				haveEscape = true;
				continue;
			}
		}

		// Without an actor nothing can be recorded.
		if (actorNum == 0)
		{
			return 0;
		}
		// Only one action is inferred, chosen by priority: protect, defend, summon, recall, then
		// escape.
		if (haveProtect)
		{
			// The nested target wins over the 被保护 target, unless it names the protector itself
			// while a 被保护 unit is known.
			int targetNum = nestedProtectTarget > 0 ? nestedProtectTarget : protectTarget;
			if (targetNum == protectActor && protectTarget > 0)
			{
				targetNum = protectTarget;
			}
			outRecords.Add(_BuildOfficialUnitActionRecord(actorNum, "protect", "保护", "保护", targetNum));
		}
		else if (haveDefend)
		{
			outRecords.Add(_BuildOfficialUnitActionRecord(actorNum, "defend", "防御", "防御", 0));
		}
		else if (haveSummon)
		{
			outRecords.Add(_BuildOfficialUnitActionRecord(actorNum, "summon", "召唤", "召唤", 0));
		}
		else if (haveRecall)
		{
			outRecords.Add(_BuildOfficialUnitActionRecord(actorNum, "recall", "召还", "召还", 0));
		}
		else if (haveEscape)
		{
			outRecords.Add(_BuildOfficialUnitActionRecord(actorNum, "escape", "逃跑", "逃跑", 0));
		}

		if (outRecords.Count <= 0)
		{
			return 0;
		}
		return actorNum;
	}

	/// <summary>
	/// Builds one record and looks up the target entity only for a positive target. A found
	/// non-enemy target is flagged as allied, the model key prefers the data model, and the slot
	/// falls back to the target number when the entity is missing or has no slot.
	/// </summary>
	private Lordemex.Client.Battle.UI.OfficialBattleActionBar.UnitActionRecord _BuildOfficialUnitActionRecord(
		int actorNum,
		string actionKind,
		string skillId,
		string actionName,
		int targetNum)
	{
		var targetEntity = targetNum > 0 ? ResolveEntityByUnitNumber(targetNum) : null;
		return new Lordemex.Client.Battle.UI.OfficialBattleActionBar.UnitActionRecord(
			actorNum,
			actionKind ?? string.Empty,
			skillId ?? string.Empty,
			actionName ?? string.Empty,
			targetNum,
			targetEntity != null && !targetEntity.IsEnemy,
			targetEntity == null ? string.Empty : (string.IsNullOrEmpty(targetEntity.DataModel) ? targetEntity.ModelKey : targetEntity.DataModel),
			targetEntity?.UnitName ?? string.Empty,
			_officialBattleRound,
			targetEntity != null ? (targetEntity.FormationSlot > 0 ? targetEntity.FormationSlot : targetNum) : targetNum);
	}

	/// <summary>
	/// A positive integer is returned as is, without checking the map; any other text, including 0
	/// or negatives, is matched against entity instance ids by exact ordinal comparison. Blank or
	/// unmatched input gives 0.
	/// </summary>
	private int _ResolveStreamUnitNumber(string raw)
	{
		if (string.IsNullOrWhiteSpace(raw))
		{
			return 0;
		}
		string value = raw.Trim();
		if (int.TryParse(value, out int byNumber) && byNumber > 0)
		{
			return byNumber;
		}
		foreach (var kv in _unitEntityMap)
		{
			var ent = kv.Value;
			if (ent == null)
			{
				continue;
			}
			if (string.Equals(ent.InstanceId, value, StringComparison.Ordinal))
			{
				return kv.Key;
			}
		}
		return 0;
	}

	/// <summary>
	/// JSON numbers must be positive 32-bit ints; JSON strings go through _ResolveStreamUnitNumber;
	/// other JSON kinds give 0; non-JSON values are converted to text first.
	/// </summary>
	private int _ResolveEventFieldUnitNumber(Dictionary<string, object> fields, string key)
	{
		if (fields == null || !fields.TryGetValue(key, out var raw) || raw == null)
		{
			return 0;
		}
		if (raw is JsonElement jsonEl)
		{
			if (jsonEl.ValueKind == JsonValueKind.Number && jsonEl.TryGetInt32(out int value) && value > 0)
			{
				return value;
			}
			if (jsonEl.ValueKind == JsonValueKind.String)
			{
				return _ResolveStreamUnitNumber(jsonEl.GetString());
			}
			return 0;
		}
		return _ResolveStreamUnitNumber(Convert.ToString(raw));
	}

	/// <summary>
	/// Target precedence on an action_start is target_id, then target_number, then the first
	/// positive entry of targets, which may be a JSON array or any other non-string collection.
	/// </summary>
	private int _ReadActionStartTarget(Dictionary<string, object> fields)
	{
		int target = _ResolveEventFieldUnitNumber(fields, "target_id");
		if (target > 0)
		{
			return target;
		}
		target = _ResolveEventFieldUnitNumber(fields, "target_number");
		if (target > 0)
		{
			return target;
		}
		if (fields == null || !fields.TryGetValue("targets", out var raw) || raw == null)
		{
			return 0;
		}
		if (raw is JsonElement jsonEl)
		{
			if (jsonEl.ValueKind == JsonValueKind.Array)
			{
				foreach (var item in jsonEl.EnumerateArray())
				{
					int resolved = item.ValueKind switch
					{
						JsonValueKind.String => _ResolveStreamUnitNumber(item.GetString()),
						JsonValueKind.Number when item.TryGetInt32(out int num) && num > 0 => num,
						_ => 0,
					};
					if (resolved > 0)
					{
						return resolved;
					}
				}
			}
			return 0;
		}
		if (raw is System.Collections.IEnumerable enumerable && raw is not string)
		{
			foreach (var item in enumerable)
			{
				int resolved = _ResolveStreamUnitNumber(Convert.ToString(item));
				if (resolved > 0)
				{
					return resolved;
				}
			}
		}
		return 0;
	}

	/// <summary>
	/// Reads the protect target from the event's nested fields map, which may be a mutable
	/// dictionary, a read-only dictionary or a JSON object. An unparsable value gives 0, but a
	/// parsed zero or negative is returned, so callers check for a positive result.
	/// </summary>
	private static int _ReadNestedProtectTargetUnitNumber(Dictionary<string, object> fields)
	{
		if (fields == null || !fields.TryGetValue("fields", out var raw) || raw == null)
		{
			return 0;
		}
		if (raw is IDictionary<string, object> dict && dict.TryGetValue("保护目标_unit_number", out var targetNum))
		{
			return int.TryParse(Convert.ToString(targetNum), out int value) ? value : 0;
		}
		if (raw is IReadOnlyDictionary<string, object> roDict && roDict.TryGetValue("保护目标_unit_number", out var targetNum2))
		{
			return int.TryParse(Convert.ToString(targetNum2), out int value) ? value : 0;
		}
		if (raw is JsonElement jsonEl
			&& jsonEl.ValueKind == JsonValueKind.Object
			&& jsonEl.TryGetProperty("保护目标_unit_number", out var targetEl))
		{
			if (targetEl.ValueKind == JsonValueKind.Number && targetEl.TryGetInt32(out int value))
			{
				return value;
			}
			if (targetEl.ValueKind == JsonValueKind.String && int.TryParse(targetEl.GetString(), out int value2))
			{
				return value2;
			}
		}
		return 0;
	}

	/// <summary>
	/// Checks run in order, and anything unmatched, including blank text, is a skill. The prefixes
	/// item: (any case) and 道具_ mark items.
	/// </summary>
	private static string _ClassifyOfficialActionKind(string skillOrCmd)
	{
		var text = (skillOrCmd ?? string.Empty).Trim();
		if (text == "普攻" || text == "10001" || string.Equals(text, "attack", StringComparison.OrdinalIgnoreCase)) return "attack";
		if (text == "防御" || string.Equals(text, "defend", StringComparison.OrdinalIgnoreCase)) return "defend";
		if (text == "保护" || string.Equals(text, "protect", StringComparison.OrdinalIgnoreCase)) return "protect";
		if (text == "召唤" || string.Equals(text, "summon", StringComparison.OrdinalIgnoreCase)) return "summon";
		if (text == "召还" || string.Equals(text, "recall", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "unsummon", StringComparison.OrdinalIgnoreCase)) return "recall";
		if (text == "捕捉" || string.Equals(text, "capture", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "catch", StringComparison.OrdinalIgnoreCase)) return "capture";
		if (text == "逃跑" || string.Equals(text, "flee", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "escape", StringComparison.OrdinalIgnoreCase)) return "escape";
		if (text.StartsWith("item:", StringComparison.OrdinalIgnoreCase) || text.StartsWith("道具_", StringComparison.Ordinal) || string.Equals(text, "item", StringComparison.OrdinalIgnoreCase)) return "item";
		return "skill";
	}

	/// <summary>
	/// Fixed kinds return fixed labels. For items, a 道具_ prefix yields its payload, and a positive
	/// numeric id, optionally after item:, is looked up in item data; otherwise the payload itself
	/// is used, then the banner, then 道具. For skills, a positive numeric id is looked up, then the
	/// banner is used, then the raw skill id.
	/// </summary>
	private static string _ResolveOfficialActionDisplayName(string actionKind, string skillId, string bannerText)
	{
		if (actionKind == "attack") return "普攻";
		if (actionKind == "defend") return "防御";
		if (actionKind == "protect") return "保护";
		if (actionKind == "summon") return "召唤";
		if (actionKind == "recall") return "召还";
		if (actionKind == "capture") return "捕捉";
		if (actionKind == "escape") return "逃跑";
		if (actionKind == "item")
		{
			var raw = (skillId ?? string.Empty).Trim();
			if (raw.StartsWith("道具_", StringComparison.Ordinal))
			{
				var payload = raw["道具_".Length..].Trim();
				if (!string.IsNullOrEmpty(payload))
				{
					return payload;
				}
			}
			string itemPayload = raw.StartsWith("item:", StringComparison.OrdinalIgnoreCase)
				? raw["item:".Length..].Trim()
				: raw;
			if (int.TryParse(itemPayload, out int itemId) && itemId > 0)
			{
				// Errors from the item table are swallowed, so the name falls through to the
				// payload.
				try
				{
					if (GameData.Instance != null && GameData.Instance.TryGetItemById(itemId, out ItemData item)
						&& !string.IsNullOrEmpty(item.Name))
					{
						return item.Name;
					}
				}
				catch
				{
					// 忽略静态表缺席
				}
			}
			if (!string.IsNullOrEmpty(itemPayload) && !string.Equals(itemPayload, "item", StringComparison.OrdinalIgnoreCase))
			{
				return itemPayload;
			}
			return string.IsNullOrEmpty(bannerText) ? "道具" : bannerText;
		}
		if (int.TryParse(skillId, out int id) && id > 0)
		{
			try
			{
				if (DORSAREN.Data.SkillEncyclopediaSource.TryGetImplementedDisplayById(id, out var displayName, out _)
					&& !string.IsNullOrEmpty(displayName))
				{
					return displayName;
				}
			}
			catch
			{
				// 忽略静态表缺席
			}
		}
		if (!string.IsNullOrEmpty(bannerText))
		{
			return bannerText;
		}
		return skillId;
	}
}
