using System.Linq;
using MelonLoader;
using Personify.App;
using Personify.Editor.World;
using Personify.Host;
using Personify.Project;

[assembly: MelonInfo(typeof(Personify.Core), "Personify", WelteNia.ModVersion.Current, "WelteNia")]
[assembly: MelonGame("TVGS", "Schedule I")]
[assembly: MelonOptionalDependencies("SideHustle")]

namespace Personify
{
    /// <summary>
    /// The mod itself: MelonLoader creates it, and its hooks start every other part.
    /// </summary>
    public sealed class Core : MelonMod
    {
        /// <summary>Null until the mod is initialised; the world code logs through <c>Log?.</c>.</summary>
        internal static MelonLogger.Instance Log;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            ProjectLog.Info = m => Log.Msg(m);
            ProjectLog.Warn = m => Log.Warning(m);
            ProjectLog.Error = m => Log.Error(m);
            ProjectFiles.Root = Editor.Paths.Projects;
            Localization.Register();
            PhoneApp.Register();
            // Side Hustle is optional: its API is touched only once it is known to be loaded.
            if (MelonMod.RegisteredMelons.Any(m => m.Info?.Name == "SideHustle")) SideHustleLink.Register(WelteNia.ModVersion.Current);
            else Log.Msg("Side Hustle is not loaded - the editor has no way in.");
            Log.Msg($"Personify {WelteNia.ModVersion.Current} ready; projects in {ProjectFiles.Root}.");
        }

        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            // The main scene is the loaded save: the town is there to be captured.
            if (sceneName == "Main") WorldCapture.OnMainScene();
        }

        public override void OnUpdate() => EditorHost.Tick();

        /// <summary>Edits still inside the autosave delay are written before the game closes.</summary>
        public override void OnApplicationQuit() => EditorHost.Session?.Flush();
    }
}
