/*
 * Finds the world entity that should say a companion banter line and shows the text in a speech
 * bubble above it, turning the speaker toward the party leader first. Speaker references are
 * turned into display names by NameOf, which tries several lookups in order: player aliases, the
 * speaker map, live NPCs, NPC data, narrator words, and then party character names.
 * MatchesCompanion then compares those names against each visible party member, and after that
 * each visible NPC. ExtractPlainRevealUnits separately strips markup codes so that only the glyphs
 * a typewriter reveal would show remain.
 */
using System;
using System.Linq;
using System.Text;
using DORSAREN.Autoload;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Content;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.Client.ContentPlay;

public partial class ContentDialogueBar : Node
{
    private bool TryShowWorldCompanionBubble(ContentCompanionBanterDto banter)
    {
        // No world bubble is shown during battle UI, and a missing BubbleManager also gives false,
        // so the caller sees "not shown" in both cases.
        if (UIManager.Instance?.IsInBattleForUi() ?? false) return false;
        var bm = BubbleManager.Instance;
        if (bm == null) return false;

        // Both the role and the speaker are resolved once, before the loops, so every candidate is
        // compared against the same three keys: the raw RoleId, roleZh and speakerZh.
        var roleZh = string.IsNullOrWhiteSpace(banter.RoleId) ? string.Empty : NameOf(banter.RoleId);
        var speakerZh = string.IsNullOrWhiteSpace(banter.Speaker) ? string.Empty : NameOf(banter.Speaker);
        var leader = PartyManager.Instance?.Leader;

        var pm = PartyManager.Instance;
        if (pm != null)
        {
            var chars = ClientStore.Instance?.Characters;
            for (var i = 0; i < pm.EntityCount; ++i)
            {
                var member = pm.GetEntity(i);
                if (member == null || !GodotObject.IsInstanceValid(member) || !member.IsVisibleInTree())
                    continue;
                // Party members are matched on their character name from the store and on their
                // model with the suffix stripped; when no store entry exists, the entity's
                // ModelKey is used as the model.
                var dto = chars?.FirstOrDefault(c => c.Id == member.CharacterId);
                var modelBase = StripModelSuffix(dto?.Model ?? member.ModelKey);
                var nameZh = dto?.Name ?? string.Empty;
                if (!MatchesCompanion(banter.RoleId, roleZh, speakerZh, nameZh, modelBase)) continue;
                // Members after index 0 turn toward the leader, but only when farther than 2 units
                // away (a squared length above 4), so a member standing on the leader never gets a
                // zero direction.
                if (i > 0 && leader != null && GodotObject.IsInstanceValid(leader))
                {
                    var toLeader = leader.GlobalPosition - member.GlobalPosition;
                    if (toLeader.LengthSquared() > 4f)
                        member.SetFacingDir(CharacterEntity.VectorToDir(toLeader));
                }
                // Party bubbles use a fixed -90 vertical offset, while NPC bubbles below ask each
                // entity for its own head-top offset.
                bm.Show(member, banter.Text, -90f);
                return true;
            }
        }

        var npcManager = NpcManager.Instance;
        if (npcManager != null)
        {
            foreach (var entity in npcManager.Entities)
            {
                if (entity == null || !GodotObject.IsInstanceValid(entity.Node)
                    || !entity.Node.IsVisibleInTree())
                    continue;
                var modelBase = StripModelSuffix(entity.CurrentModel);
                // NPCs offer more candidates than party members: the current display name, the
                // data name, the stripped model and the event key.
                if (!MatchesCompanion(
                        banter.RoleId,
                        roleZh,
                        speakerZh,
                        entity.CurrentDisplayName,
                        entity.Data.Name,
                        modelBase,
                        entity.Data.Event))
                    continue;
                // Unlike the party loop, every matched NPC turns toward the leader when the leader
                // is valid and more than 2 units away.
                if (leader != null && GodotObject.IsInstanceValid(leader))
                {
                    var toLeader = leader.GlobalPosition - entity.Node.GlobalPosition;
                    if (toLeader.LengthSquared() > 4f)
                        entity.SetDirection(CharacterEntity.VectorToDir(toLeader));
                }
                float offsetY = entity.GetStableBubbleHeadTopOffsetY();
                bm.Show(entity.Node, banter.Text, offsetY);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true on the first candidate that equals any non-empty key, ignoring case. Candidates
    /// are trimmed but the keys are not, so a roleId with padding never matches. Example: the
    /// candidate " Li " against roleZh "li" returns true.
    /// </summary>
    private static bool MatchesCompanion(string roleId, string roleZh, string speakerZh, params string[] candidates)
    {
        foreach (var raw in candidates)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var c = raw.Trim();
            if (!string.IsNullOrEmpty(roleId) && string.Equals(c, roleId, StringComparison.OrdinalIgnoreCase))
                return true;
            if (!string.IsNullOrEmpty(roleZh) && string.Equals(c, roleZh, StringComparison.OrdinalIgnoreCase))
                return true;
            if (!string.IsNullOrEmpty(speakerZh) && string.Equals(c, speakerZh, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static string StripModelSuffix(string model)
    {
        // Null or blank models become empty strings, so they can never equal a non-empty key in
        // MatchesCompanion.
        if (string.IsNullOrWhiteSpace(model)) return string.Empty;
        var m = model.Trim();
        // Removes the three-character "_普通" suffix, so "X_普通" becomes "X" and any other model is
        // returned trimmed.
        return m.EndsWith("_普通", StringComparison.Ordinal) ? m[..^3] : m;
    }

    /// <summary>
    /// Mirrors legacy typewriter: skip newlines/color tags/stat colors; numeric codes count as one glyph.
    /// </summary>
    private static string ExtractPlainRevealUnits(string raw)
    {
        if (string.IsNullOrEmpty(raw))
            return string.Empty;

        var plain = new StringBuilder(raw.Length);
        for (var i = 0; i < raw.Length; ++i)
        {
            var c = raw[i];
            if (c == '\n' || c == '\r')
                continue;

            // A '#' that matches none of the codes below falls through and is kept as a literal
            // character, and so does a '#' at the very end of the string.
            if (c == '#' && i + 1 < raw.Length)
            {
                var next = raw[i + 1];
                // "##" is an escaped hash and becomes a single '#'.
                if (next == '#')
                {
                    plain.Append('#');
                    i++;
                    continue;
                }

                // "#c" followed by six hex digits drops 8 characters (7 here plus the loop
                // increment). "#Colorful" is not taken here, because 'o' is not a hex digit, so it
                // reaches the next check.
                if ((next == 'c' || next == 'C') && i + 8 <= raw.Length && IsHexSpan(raw.AsSpan(i + 2, 6)))
                {
                    i += 7;
                    continue;
                }

                if (i + 9 <= raw.Length && raw.AsSpan(i + 1, 8).Equals("Colorful", StringComparison.Ordinal))
                {
                    i += 8;
                    continue;
                }

                // "#Rainbow" drops 8 characters in total, and "#jz" or "#jy" drops 3.
                if (i + 8 <= raw.Length && raw.AsSpan(i + 1, 7).Equals("Rainbow", StringComparison.Ordinal))
                {
                    i += 7;
                    continue;
                }

                if (i + 3 <= raw.Length &&
                    (raw.AsSpan(i + 1, 2).Equals("jz", StringComparison.Ordinal) ||
                        raw.AsSpan(i + 1, 2).Equals("jy", StringComparison.Ordinal)))
                {
                    i += 2;
                    continue;
                }

                // A run of digits counts as one reveal unit. For "#12ab", i moves past "12", a
                // single '□' is appended, and i is stepped back so the loop's ++i lands on 'a',
                // giving "□ab".
                if (char.IsDigit(next))
                {
                    i++;
                    while (i < raw.Length && char.IsDigit(raw[i]))
                        i++;
                    plain.Append('□');
                    i--;
                    continue;
                }

                // Any listed letter after '#' drops both characters. Because of this, "#C" without
                // six hex digits and not spelling Colorful is removed as a two-character code
                // here.
                const string shapedColors = "CDFGHILNOPRSTUWXYZnr";
                if (shapedColors.IndexOf(next, StringComparison.Ordinal) >= 0)
                {
                    i++;
                    continue;
                }
            }

            if (c == '[' && i + 7 <= raw.Length)
            {
                if (raw.AsSpan(i).StartsWith("[/color]", StringComparison.OrdinalIgnoreCase))
                {
                    i += 7;
                    continue;
                }

                // The tag is 8 characters for "[color=#", 6 for the value and then ']' at i+14;
                // skipping 14 plus the loop increment removes all 15. The characters between the
                // prefix and ']' are not checked as hex.
                if (raw.AsSpan(i).StartsWith("[color=#", StringComparison.OrdinalIgnoreCase) &&
                    i + 15 <= raw.Length && raw[i + 14] == ']')
                {
                    i += 14;
                    continue;
                }
            }

            plain.Append(c);
        }

        return plain.ToString();
    }

    /// <summary>
    /// An empty span returns true; here it is only called with spans of exactly six characters.
    /// </summary>
    private static bool IsHexSpan(ReadOnlySpan<char> span)
    {
        for (var i = 0; i < span.Length; ++i)
        {
            var ch = span[i];
            if (!(ch >= '0' && ch <= '9') && !(ch >= 'a' && ch <= 'f') && !(ch >= 'A' && ch <= 'F'))
                return false;
        }

        return true;
    }

    private static bool ContainsChinese(string value)
    {
        foreach (var ch in value)
        {
            // Tests only the CJK Unified Ideographs block U+4E00–U+9FFF, so CJK punctuation or
            // extension characters on their own do not count.
            if (ch >= 0x4E00 && ch <= 0x9FFF)
                return true;
        }

        return false;
    }

    private static string ResolvePlayerDisplayName()
    {
        // A missing leader maps to -1, and only positive ids are searched for; otherwise the first
        // stored character is used.
        var leaderCharId = PartyManager.Instance?.Leader?.CharacterId ?? -1;
        var chars = ClientStore.Instance?.Characters;
        if (chars is { Count: > 0 })
        {
            var dto = leaderCharId > 0
                ? chars.FirstOrDefault(c => c.Id == leaderCharId)
                : null;
            dto ??= chars.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(dto?.Name))
                return dto.Name;
        }

        // The leader's model key serves as a name only when it contains CJK ideographs, before the
        // fixed default is used.
        var modelZh = StripModelSuffix(PartyManager.Instance?.Leader?.ModelKey);
        if (!string.IsNullOrEmpty(modelZh) && ContainsChinese(modelZh))
            return modelZh;

        return "少侠";
    }

    private static string StripPosTags(string raw)
    {
        if (string.IsNullOrEmpty(raw))
            return string.Empty;

        // Each regex match is replaced by its first capture group, so the text inside a tag is
        // kept and the tag itself is dropped.
        return DialoguePosTagRegex.Replace(raw, "$1");
    }

    private static string NameOf(string speakerRef)
    {
        if (string.IsNullOrWhiteSpace(speakerRef)) return string.Empty;
        var trimmed = speakerRef.Trim();
        // References that already contain CJK ideographs are taken as display names and returned
        // without a lookup.
        if (ContainsChinese(trimmed)) return trimmed;
        // Only the last dot-separated segment is used for most lookups, so "role.leader" resolves
        // like "leader".
        var parts = trimmed.Split('.');
        var tail = parts[^1].Trim();
        var normalized = tail.ToLowerInvariant();

        if (normalized is "player" or "leader" or "self")
            return ResolvePlayerDisplayName();

        // The speaker map is tried with the tail first and then with the full trimmed reference.
        if (RoleAndNpcSpeakerMap.TryGetValue(tail, out var zh) || RoleAndNpcSpeakerMap.TryGetValue(trimmed, out zh))
            return zh;

        var npcManager = NpcManager.Instance;
        if (npcManager != null)
        {
            // An "npc:" prefix is removed from the full reference. Without it the tail is used,
            // and "3_7" is read as scene 3, NPC 7; segments beyond the second are ignored.
            var npcRef = trimmed.StartsWith("npc:", StringComparison.OrdinalIgnoreCase) ? trimmed[4..] : tail;
            if (npcRef.Contains('_') && int.TryParse(npcRef.Split('_')[0], out var scId) &&
                int.TryParse(npcRef.Split('_')[1], out var npcId))
            {
                var entity = npcManager.FindEntity(scId, npcId);
                if (entity != null && !string.IsNullOrWhiteSpace(entity.CurrentDisplayName))
                    return entity.CurrentDisplayName;
            }

            if (int.TryParse(npcRef, out var directNpcId))
            {
                var entity = npcManager.Entities.FirstOrDefault(e => e.Data.Id == directNpcId);
                if (entity != null && !string.IsNullOrWhiteSpace(entity.CurrentDisplayName))
                    return entity.CurrentDisplayName;
            }

            // As a last resort among live NPCs, the tail is compared with the event key or the
            // stripped model, ignoring case.
            var npcByEvent = npcManager.Entities.FirstOrDefault(e =>
                string.Equals(e.Data.Event, tail, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(StripModelSuffix(e.CurrentModel), tail, StringComparison.OrdinalIgnoreCase));
            if (npcByEvent != null && !string.IsNullOrWhiteSpace(npcByEvent.CurrentDisplayName))
                return npcByEvent.CurrentDisplayName;
        }

        var npcs = GameData.Instance?.Npcs;
        if (npcs != null)
        {
            // The same parsing is repeated against static NPC data, for NPCs that are not spawned
            // in the current scene.
            var npcRef = trimmed.StartsWith("npc:", StringComparison.OrdinalIgnoreCase) ? trimmed[4..] : tail;
            if (npcRef.Contains('_') && int.TryParse(npcRef.Split('_')[0], out var scId) &&
                int.TryParse(npcRef.Split('_')[1], out var npcId))
            {
                var npc = npcs.FirstOrDefault(n => n.SceneId == scId && n.Id == npcId);
                if (npc != null && !string.IsNullOrWhiteSpace(npc.Name))
                    return npc.Name;
            }

            var npcByEvent = npcs.FirstOrDefault(n =>
                string.Equals(n.Event, tail, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(StripModelSuffix(n.Model), tail, StringComparison.OrdinalIgnoreCase));
            if (npcByEvent != null && !string.IsNullOrWhiteSpace(npcByEvent.Name))
                return npcByEvent.Name;
        }

        // Checked only after all NPC lookups, so an NPC whose event contains "story" resolves to
        // that NPC rather than the narrator.
        if (normalized.Contains("narrator") || normalized.Contains("story") || normalized == "none")
            return "旁白";

        var charName = ClientStore.Instance?.Characters?.FirstOrDefault(c =>
            string.Equals(c.Name, trimmed, StringComparison.OrdinalIgnoreCase));
        if (charName != null)
            return trimmed;

        // References that look like ids (containing '.' or '_', or starting with "npc:" or
        // "role:") never come back raw; plain words come back as written when they contain a
        // letter or digit, and everything else gets the fixed unknown-speaker name.
        if (!(trimmed.Contains('.', StringComparison.Ordinal) ||
            trimmed.Contains('_', StringComparison.Ordinal) ||
            trimmed.StartsWith("npc:", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("role:", StringComparison.OrdinalIgnoreCase)))
        {
            return trimmed.Any(char.IsLetterOrDigit) ? trimmed : "神秘来客";
        }

        return "神秘来客";
    }
}
