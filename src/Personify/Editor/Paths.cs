using System.IO;
using MelonLoader.Utils;
using Personify.Project;

namespace Personify.Editor
{
    /// <summary>Personify's folders, all under &lt;UserData&gt;/Personify.</summary>
    public static class Paths
    {
        public static string Root => Path.Combine(MelonEnvironment.UserDataDirectory, "Personify");
        public static string Projects => Path.Combine(Root, "Projects");
        /// <summary>Where published zips are written.</summary>
        public static string Exports => Path.Combine(Root, "Exports");
        /// <summary>Where zipped packs wait to be imported.</summary>
        public static string Import => Path.Combine(Root, "Import");

        /// <summary>A file-name-safe form of a name; spaces are kept.</summary>
        public static string Sanitize(string name) => ProjectFiles.Sanitize(name);
    }
}
