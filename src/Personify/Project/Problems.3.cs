/*
 * Checks a pack project and returns a list of Problem records instead of throwing. Pack-level
 * checks come first, then each NPC entry in order is checked for name and id, picture files, role
 * blocks and relationship connections. Each record carries a severity, a code, the NPC's index (-1
 * for the pack itself), an area and field, and the raw substituted value. The optional catalog has
 * two uses: its ids count as taken unless their source is personnel, and only when a catalog is
 * given are connections checked for unknown ids. Role is shared by the role and relation checks,
 * so both agree on what an NPC plays.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Personify.Project
{
    // 체크리스트. UI 문구 대신 코드로 돌려준다 — 번역은 Localization이 붙인다.
    // arg는 치환값(파일 이름·id·경로) 원문, area는 NPC의 어느 구역
    // (identity/appearance/role/routine/relations/personality/chemistry/behavior/pack/look)이다.
    public static class Problems
    {
        /// <summary>
        /// Anchored at both ends, so an id passes only if every character is a lowercase ASCII
        /// letter, digit or underscore; 'guard_1' passes while 'Guard_1' fails on the capital.
        /// </summary>
        private static readonly Regex IdPattern = new Regex("^[a-z0-9_]+$");

        /// <summary>
        /// Only records whose severity is exactly "error" are counted, so a list holding three
        /// warnings gives 0.
        /// </summary>
        public static int ErrorCount(List<Problem> list) => list.FindAll(p => p.severity == "error").Count;

        /// <summary>
        /// Problems are appended in the order found, so pack-level ones lead and each NPC's follow
        /// by index; an empty NPC list yields no_npcs and the loop does nothing.
        /// </summary>
        public static List<Problem> Check(PackProject p, IReadOnlyList<KnownNpc> catalog = null)
        {
            var list = new List<Problem>();
            if (string.IsNullOrWhiteSpace(p.Name)) Add(list, "error", "pack_name_missing", -1, "pack", "name", null, "The pack needs a name.");
            if (p.Npcs.Count == 0) Add(list, "error", "no_npcs", -1, "pack", null, null, "The pack has no NPC yet.");

            // The lookup ignores case, so catalog id 'Bob' matches NPC id 'bob'; a later catalog
            // entry with the same id replaces an earlier one, and entries without an id are
            // dropped.
            var known = new Dictionary<string, KnownNpc>(StringComparer.OrdinalIgnoreCase);
            if (catalog != null) foreach (var k in catalog) if (k != null && k.id != null) known[k.id] = k;
            var own = p.NpcIds();
            // Uses the same case rule, so for 'ann' followed by 'Ann' the second is reported as a
            // duplicate, and a third copy is reported again.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (var i = 0; i < p.Npcs.Count; i++)
            {
                // An entry that is not a JSON object gets only npc_invalid and skips every other
                // check; the text shows the index 1-based while npc keeps it 0-based.
                var n = p.Npcs[i] as JObject;
                if (n == null) { Add(list, "error", "npc_invalid", i, "pack", null, null, $"Entry {i + 1} in the NPC list is not an NPC."); continue; }
                // A missing id, or one held as an object or array, comes back as null here rather
                // than throwing; a number comes back as its text.
                var id = (string)(n["id"] as JValue);
                var name = (string)(n["name"] as JValue);

                if (string.IsNullOrWhiteSpace(name)) Add(list, "error", "npc_name_missing", i, "look", "name", null, "An NPC has no name.");
                // A missing id ends the id checks but not the file, role and relation checks
                // below; the message quotes the name, which may itself be empty.
                if (string.IsNullOrWhiteSpace(id)) { Add(list, "error", "npc_id_missing", i, "pack", "id", null, "'" + name + "' has no id."); }
                else
                {
                    if (!IdPattern.IsMatch(id)) Add(list, "error", "npc_id_invalid", i, "pack", "id", id, "Id '" + id + "' may only hold a-z, 0-9 and _.");
                    if (!seen.Add(id)) Add(list, "error", "npc_id_duplicate", i, "pack", "id", id, "Two NPCs share the id '" + id + "'.");
                    // A catalog hit whose source is personnel is not reported, so a pack may reuse
                    // that id; a hit from any other source marks the id as taken.
                    if (known.TryGetValue(id, out var k) && k.source != "personnel")
                        Add(list, "error", "npc_id_taken", i, "pack", "id", id, $"Id '{id}' already belongs to {k.name} in the game.");
                }

                CheckFiles(list, p, n, i);
                CheckRole(list, n, i);
                // The known map is passed only when a catalog was supplied, which switches the
                // unknown-connection check off when there is none; id may be null here.
                CheckRelations(list, n, i, id, own, catalog == null ? null : known);
            }
            return list;
        }

        // 그림 파일이 project 밖을 가리키면 외부 파일을 읽은 것과 같다 — 있는지부터 본다.
        private static void CheckFiles(List<Problem> list, PackProject p, JObject n, int i)
        {
            // Each layer in faceLayers and bodyLayers, plus the portrait, is checked. Layers that
            // are not objects or have a blank file are passed over, and one record is added per
            // missing reference, so a file used twice is reported twice.
            var a = n["appearance"] as JObject;
            if (a != null)
                foreach (var key in new[] { "faceLayers", "bodyLayers" })
                    if (a[key] is JArray arr)
                        foreach (var layer in arr)
                        {
                            var file = (string)(layer as JObject)?["file"];
                            if (!string.IsNullOrWhiteSpace(file) && !FileInProject(p, file))
                                Add(list, "error", "file_missing", i, "look", "appearance." + key, file, "Picture '" + file + "' is missing from the project.");
                        }
            var extra = (string)n["portrait"];
            if (!string.IsNullOrWhiteSpace(extra) && !FileInProject(p, extra))
                Add(list, "error", "file_missing", i, "look", "portrait", extra, "Contact picture '" + extra + "' is missing from the project.");
        }

        /// <summary>
        /// Resolves the relative path against the project folder after turning '/' into the
        /// platform separator. It accepts the path only if the full path still lies under that
        /// folder and the file exists: 'faces/a.png' can pass, while '../x.png' resolves outside
        /// and fails even if that file exists. The separator appended to root keeps a sibling
        /// folder such as 'Pack2' from matching 'Pack'. A path that makes GetFullPath throw is
        /// logged and counts as missing.
        /// </summary>
        private static bool FileInProject(PackProject p, string rel)
        {
            try
            {
                var root = System.IO.Path.GetFullPath(p.Dir) + System.IO.Path.DirectorySeparatorChar;
                var full = System.IO.Path.GetFullPath(System.IO.Path.Combine(p.Dir, rel.Replace('/', System.IO.Path.DirectorySeparatorChar)));
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && System.IO.File.Exists(full);
            }
            catch (Exception ex) { ProjectLog.Warn("[problems] path '" + rel + "' could not be checked: " + ex.Message); return false; }
        }

        // 역할은 블록에서 나온다 — dealer > supplier > customer.
        // 엔진은 supplier와 customer가 같이 있으면 아무 일도 하지 않고,
        // customer는 behavior.conversation에서 갈린다. 틀린 채 넣으면 NPC가 조용히 인구수만 채운다.
        public static string Role(JObject n)
        {
            // A block counts only when it is a JSON object, so a block set to null or to a string
            // is ignored. The conversation value, compared without case, matters only when no
            // block is present; if it is missing or holds anything other than customer or dealer,
            // the result is civilian.
            if (n["dealer"] is JObject) return "dealer";
            if (n["supplier"] is JObject) return "supplier";
            if (n["customer"] is JObject) return "customer";
            var conv = (string)n["behavior"]?["conversation"];
            if (string.Equals(conv, "customer", StringComparison.OrdinalIgnoreCase)) return "customer";
            if (string.Equals(conv, "dealer", StringComparison.OrdinalIgnoreCase)) return "dealer";
            return "civilian";
        }

        private static void CheckRole(List<Problem> list, JObject n, int i)
        {
            // Uses the same object test as Role, so roles_conflict fires exactly when Role had to
            // choose between blocks; its arg is the role that won.
            var count = (n["dealer"] is JObject ? 1 : 0) + (n["supplier"] is JObject ? 1 : 0) + (n["customer"] is JObject ? 1 : 0);
            var role = Role(n);
            if (count > 1)
                Add(list, "warning", "roles_conflict", i, "role", null, role, "The NPC has more than one role block; it plays " + role + ".");

            if (role == "dealer")
            {
                // The dealer role can also come from behavior.conversation alone; then there is no
                // dealer block, the lookup yields null and this warning fires.
                if (string.IsNullOrWhiteSpace((string)n["dealer"]?["home"]))
                    Add(list, "warning", "dealer_no_home", i, "role", "dealer.home", null, "The dealer has no home and has nowhere to stay.");
            }
            if (role == "supplier")
            {
                // Items must be a non-empty array; a missing value or one of another type counts
                // as selling nothing.
                if (!(n["supplier"]?["items"] is JArray items) || items.Count == 0)
                    Add(list, "warning", "supplier_no_items", i, "role", "supplier.items", null, "The supplier sells nothing.");
                // 공급자는 항상 지정 위치에 선다 — spawn.physical:false로 두면 전화 연락처로만 살아서
                // "대화해서 주문"이 성립하지 않는다.
                if ((n["spawn"] as JObject)?["physical"] is JValue { Value: false })
                    Add(list, "warning", "supplier_not_physical", i, "routine", "spawn.physical", null, "A supplier always stands in the world; 'phone contact only' is ignored.");
            }
        }

        // 연결 id가 게임에도, 패키지에도 없으면 경고한다.
        private static void CheckRelations(List<Problem> list, JObject n, int i, string id, HashSet<string> own, Dictionary<string, KnownNpc> known)
        {
            var rel = n["relationships"] as JObject;
            var conns = rel?["connections"] as JArray;
            // Counts every non-blank connection, including self and unknown ones, so a customer
            // whose only connection is itself still counts as connected.
            var real = 0;
            if (conns != null)
                foreach (var c in conns)
                {
                    // A connection that is not a plain value counts as blank.
                    var cid = (string)(c as JValue);
                    if (string.IsNullOrWhiteSpace(cid)) continue;
                    real++;
                    // The self test ignores case; with a null id nothing matches here.
                    if (string.Equals(cid, id, StringComparison.OrdinalIgnoreCase))
                        Add(list, "warning", "connection_self", i, "relations", "relationships.connections", cid, "The NPC lists itself as a connection.");
                    else if (known != null && !own.Contains(cid) && !known.ContainsKey(cid))
                        Add(list, "warning", "connection_unknown", i, "relations", "relationships.connections", cid, "Connection '" + cid + "' is not in the game or this pack.");
                }
            // Only a literal true for unlocked skips this warning; a missing relationships object,
            // false, or the string "true" all count as locked.
            if (!(rel?["unlocked"] is JValue { Value: true }) && Role(n) == "customer" && real == 0)
                Add(list, "warning", "customer_no_connection", i, "relations", "relationships.connections", null, "A locked customer without connections never takes a sample.");
        }

        /// <summary>
        /// The single place that builds Problem records, so every check passes severity, code, NPC
        /// index, area, field, arg and text in this order.
        /// </summary>
        private static void Add(List<Problem> list, string severity, string code, int npc, string area, string field, string arg, string text)
            => list.Add(new Problem { severity = severity, code = code, npc = npc, area = area, field = field, arg = arg, text = text });
    }
}
