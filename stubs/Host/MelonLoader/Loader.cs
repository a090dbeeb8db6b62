// Stand-in for MelonLoader's own loader: loads a mod assembly, registers its melon, applies its
// Harmony patches, and calls its init, scene, frame and quit hooks as the game runs.
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using MelonLoader.Utils;

namespace MelonLoader
{
    public static class Loader
    {
        /// <summary>Sets the UserData folder the melons see.</summary>
        public static void Boot(string userDataDirectory)
        {
            Directory.CreateDirectory(userDataDirectory);
            MelonEnvironment.UserDataDirectory = Path.GetFullPath(userDataDirectory);
        }

        /// <summary>Loads a mod file and starts its melon, as MelonLoader does for each file in Mods/.</summary>
        public static MelonMod LoadMod(string file)
        {
            var asm = Assembly.LoadFrom(Path.GetFullPath(file));
            var info = asm.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException(file + " has no MelonInfo.");
            var melon = (MelonMod)Activator.CreateInstance(info.SystemType);
            Start(melon, info);
            return melon;
        }

        /// <summary>Registers a melon, applies its assembly's Harmony patches and initialises it.</summary>
        public static void Start(MelonMod melon, MelonInfoAttribute info)
        {
            melon.Info = info;
            melon.LoggerInstance = new MelonLogger.Instance(info.Name);
            MelonMod.RegisteredMelons.Add(melon);
            new Harmony(info.Name).PatchAll(melon.GetType().Assembly);
            melon.OnInitializeMelon();
            melon.LoggerInstance.Msg($"{info.Name} {info.Version} by {info.Author} loaded.");
        }

        public static void SceneLoaded(int buildIndex, string sceneName)
        {
            foreach (var m in MelonMod.RegisteredMelons.ToArray()) m.OnSceneWasInitialized(buildIndex, sceneName);
        }

        /// <summary>One frame: time moves on, coroutines step, every melon's OnUpdate runs.</summary>
        public static void Frame()
        {
            UnityEngine.Time.Advance();
            MelonCoroutines.Step();
            foreach (var m in MelonMod.RegisteredMelons.ToArray()) m.OnUpdate();
        }

        public static void Quit()
        {
            foreach (var m in MelonMod.RegisteredMelons.ToArray()) m.OnApplicationQuit();
        }
    }
}
