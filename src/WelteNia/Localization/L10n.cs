using System;
using System.Collections.Generic;
using System.Globalization;

namespace WelteNia.Localization
{
    /// <summary>
    /// Translation tables shared by WelteNia mods: each mod registers English -> translated text per
    /// language, and T answers in the current language, or in English where nothing is registered.
    /// </summary>
    internal static class L10n
    {
        private static readonly Dictionary<string, Dictionary<string, string>> _tables = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The language shown: the system's two-letter code.</summary>
        internal static string Language { get; set; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

        /// <summary>Merges a table into the language's; a later entry for the same text wins.</summary>
        internal static void Register(string lang, IReadOnlyDictionary<string, string> table)
        {
            if (!_tables.TryGetValue(lang, out var t)) _tables[lang] = t = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var e in table) t[e.Key] = e.Value;
        }

        internal static string T(string en)
        {
            if (en == null || Language == null) return en;
            return _tables.TryGetValue(Language, out var t) && t.TryGetValue(en, out var s) && !string.IsNullOrEmpty(s) ? s : en;
        }
    }
}
