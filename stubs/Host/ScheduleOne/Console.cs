// Stand-in for the game's console (Il2CppScheduleOne.Console): a typed line is split into words
// and run; this console knows no commands of its own, so it says so.
using System.Runtime.CompilerServices;

namespace Il2CppScheduleOne
{
    public static class Console
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SubmitCommand(string args)
        {
            var list = new Il2CppSystem.Collections.Generic.List<string>();
            list.AddRange(args.Split(' ', System.StringSplitOptions.RemoveEmptyEntries));
            SubmitCommand(list);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SubmitCommand(Il2CppSystem.Collections.Generic.List<string> args)
        {
            if (args.Count == 0) return;
            MelonLoader.MelonLogger.Sink($"[Game] [console] Command '{args[0]}' not found.");
        }
    }
}
