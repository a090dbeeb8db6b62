// Stand-in for the Sideload mod itself: a melon the stand-in game starts before the other mods.
using MelonLoader;

namespace Sideload
{
    public sealed class SideloadMod : MelonMod
    {
        public static readonly MelonInfoAttribute Melon = new(typeof(SideloadMod), "Sideload", "1.4.0", "stand-in");

        public override void OnInitializeMelon() => Api.Apps.Available = true;
    }
}
