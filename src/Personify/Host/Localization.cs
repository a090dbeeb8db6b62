using System;
using System.Collections.Generic;
using WelteNia.Localization;
using MelonLoader;
using Newtonsoft.Json.Linq;

namespace Personify.Host;

/// <summary>
/// The editor's German strings, read from the embedded editor.de.json and registered into the
/// Localization module. A missing resource or an unreadable file leaves the editor in English.
/// </summary>
internal static class Localization
{
    /// <summary>
    /// The manifest resource name is the assembly's default namespace plus the file's folder path,
    /// joined with dots.
    /// </summary>
    private const string Resource = "Personify.Assets.editor.de.json";

    /// <summary>The registered keys.</summary>
    internal static IReadOnlyCollection<string> Keys => _keys;

    /// <summary>
    /// Each Register call appends to this list, so keys are listed once per call.
    /// </summary>
    private static readonly List<string> _keys = new();

    internal static void Register()
    {
        try
        {
            using var stream = typeof(Localization).Assembly.GetManifestResourceStream(Resource);
            if (stream == null)
            {
                Core.Log.Warning($"[l10n] {Resource} is not embedded - the editor shows English only.");
                return;
            }
            using var reader = new System.IO.StreamReader(stream);
            {
                var dict = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var p in JObject.Parse(reader.ReadToEnd()).Properties())
                    if (p.Value.Type == JTokenType.String)
                    {
                        dict[p.Name] = (string)p.Value; _keys.Add(p.Name);
                    }
                // All strings are registered under the language code "de". L10n decides whether
                // they are shown.
                L10n.Register("de", dict);
                Core.Log.Msg($"[l10n] {dict.Count} German editor strings registered; language {L10n.Language}.");
            }
        }
        catch (Exception e)
        {
            Core.Log.Error($"[l10n] reading {Resource} failed ({e.Message}) - the editor shows English only.");
        }
    }
}
