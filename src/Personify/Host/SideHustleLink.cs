using System;
using System.Runtime.CompilerServices;
using SideHustle;

namespace Personify.Host
{
    /// Registration with Side Hustle: Personify appears in its hub as a gamemode and opens its
    /// editor there.
    internal static class SideHustleLink
    {
        /// <summary>
        /// Resource name handed to the hub as it stands.
        /// </summary>
        private const string HubIconResource = "Personify.hub-icon.png";

        // The API types live in the optional SideHustle.dll, so nothing here may be resolved
        // while this mod loads without it: the method is reached only after the API check.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register(string version)
        {
            var desc = new GamemodeDescriptor
            {
                Id = "weltenia.personify",
                DisplayName = "Personify",
                Description = "Design and export custom NPC packs.",
                Author = "WelteNia",
                Support = GamemodeSupport.Supported,
                Surface = GamemodeSurface.SingleplayerOnly,
            };
            desc.OnLaunchSingleplayer = OnLaunch;
            desc.OnExitToHub = OnExit;
            AddHubIcon(desc);
            API.Register(desc);
            Core.Log.Msg("Personify " + version + " registered with Side Hustle.");
        }

        /// The icon reaches the hub through the descriptor. The field is absent before Side Hustle
        /// 2.5.0, so the assignment is skipped there.
        private static void AddHubIcon(GamemodeDescriptor desc)
        {
            try
            {
                // Reflection instead of a direct assignment keeps this code from binding to a
                // field that older Side Hustle builds lack.
                var field = typeof(GamemodeDescriptor).GetField("IconResource");
                if (field == null)
                {
                    Core.Log.Warning("Side Hustle is older than 2.5.0; Personify shows no icon in the hub.");
                    return;
                }
                field.SetValue(desc, HubIconResource);
            }
            catch (Exception ex)
            {
                Core.Log.Warning("Personify could not give the hub its icon: " + ex.Message);
            }
        }

        private static void OnLaunch(LaunchContext ctx)
        {
            // The hub's return callback is passed on so the editor can hand control back.
            EditorHost.Open(ctx.ReturnToHub);
        }

        private static void OnExit(LaunchContext ctx)
        {
            EditorHost.Close();
        }
    }
}
