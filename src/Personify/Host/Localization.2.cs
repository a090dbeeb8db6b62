using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Personify.Host
{
    /// <summary>
    /// Makes the editor window speak German. The strings ride embedded in the
    /// plugin next to the frontend.
    /// </summary>
    internal static class Localization
    {
        /// <summary>
        /// Both the file and its absence are tolerated: a missing resource leaves the editor in
        /// English rather than failing the plugin.
        /// </summary>
        private const string Resource = "Personify.Assets.editor.de.json";

        /// <summary>
        /// Filled in file order as the strings are read; a second Register call would append the
        /// keys again.
        /// </summary>
        private static readonly List<string> _keys = new List<string>();

        /// <summary>The original strings, in file order.</summary>
        internal static System.Collections.Generic.IReadOnlyCollection<string> Keys => _keys;

        /// <summary>Registers the German strings with the localization core and logs the language.</summary>
        internal static void Register()
        {
            try
            {
                using var stream = typeof(Localization).Assembly.GetManifestResourceStream(Resource);
                if (stream == null)
                {
                    Core.Log.Warning("[l10n] " + Resource + " is not embedded - the editor shows English only.");
                    return;
                }
                using var reader = new StreamReader(stream);
                var de = new Dictionary<string, string>(System.StringComparer.Ordinal);
                // Only string-valued properties count; numbers, objects and nulls in the file are
                // skipped and appear in neither the dictionary nor the key list.
                foreach (var prop in JObject.Parse(reader.ReadToEnd()).Properties())
                    if (prop.Value.Type == JTokenType.String)
                    {
                        de[prop.Name] = (string)prop.Value;
                        _keys.Add(prop.Name);
                    }
                // Registered only after the whole file parsed, so a malformed file registers
                // nothing at all.
                WelteNia.Localization.L10n.Register("de", de);
                Core.Log.Msg("[l10n] " + de.Count + " German editor strings registered; language "
                    + WelteNia.Localization.L10n.Language + ".");
            }
            catch (System.Exception e)
            {
                Core.Log.Error("[l10n] reading " + Resource + " failed (" + e.Message + ") - the editor shows English only.");
            }
        }
    }
}
