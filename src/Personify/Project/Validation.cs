using Newtonsoft.Json.Linq;
using Personify.Editor;

namespace Personify.Project
{
    /// <summary>
    /// One issue found in a pack project.
    /// </summary>
    public sealed class Problem
    {
        /// <summary>
        /// -1 means the problem concerns the pack itself rather than one NPC.
        /// </summary>
        public int npc = -1;
        public string severity;
        public string code;
        public string area;
        public string field;
        public string arg;
        public string text;
    }

    /// <summary>
    /// An NPC id known to the editor, with its display name and where it
    /// comes from.
    /// </summary>
    public sealed class KnownNpc
    {
        public string id;
        public string name;
        public string source;
    }
}
