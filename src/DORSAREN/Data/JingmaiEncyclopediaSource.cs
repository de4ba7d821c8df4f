/*
 * Parses a JSON catalog of menpai, their streams and each stream's nodes into a static, name-keyed
 * index, and answers lookups from it. Init builds a fresh dictionary through ParseMenpai and then
 * swaps it in as the shared cache. ParseMenpai reads every field through the Str, Int and Bool
 * helpers, so missing or mistyped values become empty strings, zero or false. Has and GetStreams
 * read the cache after EnsureLoaded. If they run before Init they get an empty index, and a later
 * Init call replaces it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DORSAREN.Data
{
    /// <summary>经脉目录(门派 → 流派 → 节点)。</summary>
    public static class JingmaiEncyclopediaSource
    {
        // 解析后缓存
        private static Dictionary<string, Menpai>? _byName;

        /// <summary>
        /// Init can be called more than once; each call rebuilds the index from scratch and logs
        /// the resulting counts.
        /// </summary>
        public static void Init(string json)
        {
            // The index is built in a local and assigned afterwards, so each call replaces the
            // whole previous index, and empty or whitespace json still installs an empty one. Keys
            // are matched case-sensitively.
            var idx = new Dictionary<string, Menpai>();
            if (!string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    // A parse failure anywhere is logged and swallowed, and menpai added to idx
                    // before the failure are still installed below.
                    var root = JsonDocument.Parse(json).RootElement;
                    // Only a top-level "menpai" array is read; any other root shape yields an
                    // empty index.
                    if (root.TryGetProperty("menpai", out var arr) && arr.ValueKind == JsonValueKind.Array)
                        foreach (var mp in arr.EnumerateArray())
                        {
                            var m = ParseMenpai(mp);
                            // Entries without a name are dropped, and a later menpai with the same
                            // name overwrites the earlier one.
                            if (m != null && !string.IsNullOrEmpty(m.Name)) idx[m.Name] = m;
                        }
                }
                catch (Exception ex) { GameLog.E($"[JingmaiEncy] 解析失败: {ex.Message}"); }
            }
            _byName = idx;
            // Counts are summed over the whole index; for example, two menpai with 3 and 4 streams
            // report 流派=7.
            GameLog.D($"[JingmaiEncy] Init · 门派={_byName.Count} 流派={_byName.Values.Sum(v => v.Streams.Count)} 节点={_byName.Values.Sum(v => v.Streams.Sum(s => s.Nodes.Count))}");
        }

        private static Menpai? ParseMenpai(JsonElement m)
        {
            var mp = new Menpai { Name = Str(m, "menpai"), Artifact = Str(m, "artifact") };
            // official_streams wins whenever the key exists, even if it is not an array; in that
            // case streams is never consulted and the menpai gets no streams.
            if (m.TryGetProperty("official_streams", out var os) || m.TryGetProperty("streams", out os))
            {
                if (os.ValueKind == JsonValueKind.Array)
                    foreach (var s in os.EnumerateArray())
                    {
                        var st = new Stream { Name = Str(s, "name"), Side = Str(s, "side"), Oneliner = Str(s, "oneliner"), Role = Str(s, "role") };
                        if (s.TryGetProperty("unlock", out var uk) && uk.ValueKind == JsonValueKind.Object)
                        {
                            var u = new Unlock { Source = Str(uk, "source"), Note = Str(uk, "note") };
                            // Non-string entries in skills are skipped.
                            if (uk.TryGetProperty("skills", out var sk) && sk.ValueKind == JsonValueKind.Array)
                                foreach (var x in sk.EnumerateArray())
                                    if (x.ValueKind == JsonValueKind.String) u.Skills.Add(x.GetString() ?? "");
                            // The unlock block is attached only when it has skills or a note. A
                            // block with only a source, such as {"source":"x"}, leaves UnlockInfo
                            // null.
                            if (u.HasContent) st.UnlockInfo = u;
                        }
                        // Desc prefers catalog_display_description whenever that key is present
                        // and otherwise falls back to desc. IconVerified is true if either
                        // verified flag is true.
                        if (s.TryGetProperty("nodes", out var nd) && nd.ValueKind == JsonValueKind.Array)
                            foreach (var n in nd.EnumerateArray())
                                st.Nodes.Add(new Node
                                {
                                    Name = Str(n, "name"), DisplayName = Str(n, "display_name"),
                                    DevelopmentStatus = Str(n, "development_status"),
                                    IconAlias = Str(n, "catalog_icon_alias"),
                                    Desc = n.TryGetProperty("catalog_display_description", out var catalogDesc) ? catalogDesc.GetString() : Str(n, "desc"),
                                    Z = Int(n, "z"), X = Int(n, "x"),
                                    Kind = Str(n, "kind"), ImgId = Str(n, "imgid"),
                                    IconSrc = Str(n, "icon_src"), IconPath = Str(n, "icon_path"),
                                    IconVerified = Bool(n, "catalog_icon_verified") || Bool(n, "icon_verified"),
                                });
                        // Each layer name maps to its list of integer ids; a repeated layer key
                        // keeps the last list.
                        if (s.TryGetProperty("catalog_layers", out var layers))
                            foreach (var kv in layers.EnumerateObject())
                                st.CatalogLayers[kv.Name] = kv.Value.EnumerateArray().Select(id => id.GetInt32()).ToList();
                        if (s.TryGetProperty("catalog_master_groups", out var groups))
                            foreach (var group in groups.EnumerateArray())
                            {
                                var g = new MasterGroup
                                {
                                    OfficialId = Int(group, "official_id"),
                                    MasterId = Int(group, "master_id"),
                                    Layer = Str(group, "layer"),
                                };
                                // Children are appended in JSON order under their master group.
                                foreach (var child in group.GetProperty("children").EnumerateArray())
                                    g.Children.Add(new ChildSkill
                                    {
                                        SkillId = Int(child, "skill_id"),
                                        Badge = Str(child, "badge"),
                                        Layer = Str(child, "layer"),
                                    });
                                st.MasterGroups.Add(g);
                            }
                        // Legacy nodes carry a smaller field set, so DevelopmentStatus keeps the
                        // Node default of 未开发, while current nodes get "" when the field is
                        // absent.
                        if (s.TryGetProperty("legacy_nodes", out var legacyNodes))
                            foreach (var n in legacyNodes.EnumerateArray())
                                st.LegacyNodes.Add(new Node
                                {
                                    Name = Str(n, "name"), DisplayName = Str(n, "display_name"),
                                    Desc = Str(n, "desc"), Kind = Str(n, "kind"),
                                    IconPath = Str(n, "icon_path"), IconVerified = Bool(n, "icon_verified"),
                                    Z = Int(n, "z"), X = Int(n, "x"),
                                });
                        mp.Streams.Add(st);
                    }
            }
            return mp;
        }

        /// <summary>
        /// Missing keys and wrong JSON kinds fall back to "", 0 and false, so a JSON null or a
        /// quoted number reads as the default.
        /// </summary>
        private static string Str(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        private static int Int(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
        private static bool Bool(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;

        /// <summary>
        /// Installs an empty index when Init has not run. The error is logged only once, because
        /// the cache is no longer null afterwards.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (_byName != null) return;
            GameLog.E("[JingmaiEncy] 经脉目录未注入(等 StaticDataClient 拉取)· 暂返空");
            _byName = new();
        }

        /// <summary>
        /// A null or empty school returns false without a lookup; otherwise matching is exact and
        /// case-sensitive.
        /// </summary>
        public static bool Has(string school) { EnsureLoaded(); return !string.IsNullOrEmpty(school) && _byName!.ContainsKey(school); }

        /// <summary>
        /// Returns the cached menpai's own list, so changes made by the caller alter the index. An
        /// unknown or null school gets a new empty list.
        /// </summary>
        public static List<Stream> GetStreams(string school)
        { EnsureLoaded(); return school != null && _byName!.TryGetValue(school, out var v) ? v.Streams : new(); }

        /// <summary>真图标文件路径。</summary>
        public static string IconPath(string school, string nodeName)
            => $"res://client/assets/经脉图标/{school}/{nodeName}.png";

        /// <summary>
        /// Z and X come from the json keys "z" and "x", and default to 0 when absent.
        /// </summary>
        public sealed class Node
        {
            public int Z, X;
            public string Name = "", DisplayName = "", DevelopmentStatus = "未开发",
                          IconAlias = "", Desc = "", Kind = "", ImgId = "", IconSrc = "", IconPath = "";
            public bool IconVerified;
        }
        /// <summary>流派解锁来源。</summary>
        public sealed class Unlock
        {
            public string Source = "";
            public List<string> Skills = new();
            public string Note = "";
            public bool HasContent => Skills.Count > 0 || !string.IsNullOrEmpty(Note);
        }
        /// <summary>
        /// Nodes and LegacyNodes are separate lists; CatalogLayers and MasterGroups stay empty when
        /// their keys are absent.
        /// </summary>
        public sealed class Stream
        {
            public string Name = "";
            public string Side = "";
            public string Oneliner = "";
            public string Role = "";
            public Unlock? UnlockInfo;
            public List<Node> Nodes = new();
            public List<Node> LegacyNodes = new();
            public Dictionary<string, List<int>> CatalogLayers = new();
            public List<MasterGroup> MasterGroups = new();
        }
        public sealed class MasterGroup
        {
            public int OfficialId;
            public int MasterId;
            public string Layer = "";
            public List<ChildSkill> Children = new();
        }
        public sealed class ChildSkill
        {
            public int SkillId;
            public string Badge = "";
            public string Layer = "";
        }
        /// <summary>
        /// Name is the key this menpai is stored under in the index.
        /// </summary>
        public sealed class Menpai
        {
            public string Name = "";
            public string Artifact = "";
            public List<Stream> Streams = new();
        }
    }
}
