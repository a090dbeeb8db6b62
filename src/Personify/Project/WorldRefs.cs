/*
 * Checks references against the seat paths and building ids the running game offers. The
 * constructor keeps the non-empty seat paths in their given order and indexes the last segment of
 * each as a seat name. Buildings go into a set that ignores case. FindSeat tries the given path
 * first and then the bare name, and returns the stored spelling of a match. KnownNpc only carries
 * one NPC's fields.
 */
using Newtonsoft.Json.Linq;
using Personify.Editor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Personify.Project
{
    /// <summary>
    /// Reference checks against what the running game offers: seat paths and building ids. Holds id STRINGS only.
    /// </summary>
    public sealed class WorldRefs
    {
        /// <summary>
        /// The last segment of each seat path, ignoring case. FindSeat checks it before scanning
        /// the paths for a bare name.
        /// </summary>
        private readonly HashSet<string> _seatNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _seatPaths;           // store-relative, e.g. Aisle3/1770a4a21cf6
        private readonly HashSet<string> _buildings;

        public WorldRefs(IEnumerable<string> seatPaths, IEnumerable<string> buildings)
        {
            _seatPaths = new List<string>();
            // A null sequence counts as empty. Duplicate paths are kept, and the first one wins in
            // FindSeat.
            foreach (string p in seatPaths ?? Array.Empty<string>())
                if (!string.IsNullOrEmpty(p)) { _seatPaths.Add(p); int i = p.LastIndexOf('/'); _seatNames.Add(i >= 0 ? p.Substring(i + 1) : p); }
            // A null sequence gives an empty set, so HasBuildings is false.
            _buildings = new HashSet<string>(buildings ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        }

        public bool HasSeats => _seatPaths.Count > 0;
        public bool HasBuildings => _buildings.Count > 0;

        /// <summary>
        /// Returns the stored path or null. Example: with "Store/Aisle3/1770a4a21cf6" stored, the
        /// path "aisle3\1770A4A21CF6" misses the exact pass. It then matches the suffix pass,
        /// because backslashes become slashes and case is ignored. The leading "/" in that pass
        /// stops a partial segment such as "le3/1770a4a21cf6" from matching. When the path finds
        /// nothing, the name is still tried.
        /// </summary>
        public string FindSeat(string path, string name)
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                string p = path.Trim().Replace('\\', '/');
                foreach (string s in _seatPaths) if (string.Equals(s, p, StringComparison.OrdinalIgnoreCase)) return s;             // exact
                foreach (string s in _seatPaths) if (s.EndsWith("/" + p, StringComparison.OrdinalIgnoreCase)) return s;            // "Aisle3/1770a4a21cf6" -> full
            }
            // bare seat name: the first path ending in it
            if (!string.IsNullOrWhiteSpace(name) && _seatNames.Contains(name.Trim()))
                foreach (string s in _seatPaths)
                    if (s.EndsWith("/" + name.Trim(), StringComparison.OrdinalIgnoreCase) || string.Equals(s, name.Trim(), StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        /// <summary>
        /// Null or blank names give false, and the name is trimmed before the lookup.
        /// </summary>
        public bool HasBuilding(string name) => !string.IsNullOrWhiteSpace(name) && _buildings.Contains(name.Trim());
    }

    /// <summary>One NPC the shelf offers.</summary>
    public sealed class KnownNpc
    {
        public string id;       // what "connects" / "replaces" must use
        public string name;
        public string source;
        public string role;
        public string blocked;
    }
}
