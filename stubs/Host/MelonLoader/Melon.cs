// Stand-in for MelonLoader's melon types (MelonBase, MelonMod, the assembly attributes, the logger),
// with the members Personify uses. The loader that drives them is Loader.cs.
using System;
using System.Collections.Generic;

namespace MelonLoader
{
    public abstract class MelonBase
    {
        public MelonInfoAttribute Info { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnApplicationQuit() { }
    }

    public abstract class MelonTypeBase<T> : MelonBase where T : MelonTypeBase<T>
    {
        /// <summary>Every loaded melon of this kind, in load order.</summary>
        public static List<T> RegisteredMelons { get; } = new();
    }

    public abstract class MelonMod : MelonTypeBase<MelonMod> { }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public string Developer { get; }
        public string Name { get; }
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonOptionalDependenciesAttribute : Attribute
    {
        public string[] AssemblyNames { get; }
        public MelonOptionalDependenciesAttribute(params string[] assemblyNames) { AssemblyNames = assemblyNames; }
    }

    public static class MelonLogger
    {
        /// <summary>Where every log line goes; the stand-in game prints it.</summary>
        public static Action<string> Sink = Console.WriteLine;

        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }

            /// <summary>
            /// MelonLoader's logger also timestamps each line and writes it to its log file; this
            /// stub only passes the tagged text to Sink.
            /// </summary>
            public void Msg(string text) => Sink($"[{_name}] {text}");
            public void Warning(string text) => Sink($"[{_name}] [warning] {text}");
            public void Error(string text) => Sink($"[{_name}] [error] {text}");
        }
    }
}
