// Stand-in for the Sideload mod's app API (Sideload.Api): phone apps are web bundles embedded in a
// mod, and the page's calls reach the handlers an app registered. The stand-in game calls them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Sideload.Api
{
    public static class Apps
    {

        /// <summary>True once the Sideload mod has started.</summary>
        public static bool Available { get; internal set; }

        /// <summary>Registers a phone app whose page is the bundle's embedded index.html.</summary>
        public static AppHandle Register(string appId, string bundle, string title, string label)
        {
            var app = new AppHandle(appId, new Bundle(bundle));
            CallTarget.Targets[appId] = app;
            return app;
        }
    }

    /// <summary>Full-screen pages a mod mounts over the game, such as an editor.</summary>
    public static class Surfaces
    {
        public static SurfaceHandle Open(string id, string bundle, string title)
        {
            var surface = new SurfaceHandle(id, new Bundle(bundle));
            CallTarget.Targets[id] = surface;
            return surface;
        }
    }

    /// <summary>A web bundle: each file is the embedded resource "&lt;prefix&gt;.&lt;path with dots&gt;".</summary>
    public sealed class Bundle
    {
        private readonly Assembly _owner;
        private readonly string _prefix;

        internal Bundle(string prefix)
        {
            _prefix = prefix;
            _owner = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => !a.IsDynamic && a.GetManifestResourceNames().Contains(prefix + ".index.html"))
                ?? throw new InvalidOperationException($"no loaded mod embeds {prefix}.index.html");
        }

        /// <summary>A file of the bundle, or null.</summary>
        public byte[] Read(string path)
        {
            using var s = _owner.GetManifestResourceStream(_prefix + "." + path.Replace('/', '.'));
            if (s == null) return null;
            using var m = new MemoryStream();
            s.CopyTo(m);
            return m.ToArray();
        }
    }

    /// <summary>What a page can call: handlers by name, each taking and answering a string.</summary>
    public abstract class CallTarget
    {
        internal static readonly Dictionary<string, CallTarget> Targets = new();

        /// <summary>The mounted app or surface with that id, or null; for the stand-in game.</summary>
        public static CallTarget Find(string id) => Targets.TryGetValue(id, out var t) ? t : null;

        private readonly Dictionary<string, Func<string, string>> _handlers = new();
        public string Id { get; }
        public Bundle Bundle { get; }

        protected CallTarget(string id, Bundle bundle) { Id = id; Bundle = bundle; }

        public void OnCall(string name, Func<string, string> handler) => _handlers[name] = handler;

        /// <summary>The page's call; an unknown name answers null.</summary>
        public string Call(string name, string arg) => _handlers.TryGetValue(name, out var h) ? h(arg) : null;
    }

    public sealed class AppHandle : CallTarget
    {
        public string[] Orientations { get; private set; } = { "portrait" };

        internal AppHandle(string id, Bundle bundle) : base(id, bundle) { }

        public void Orientation(params string[] orientations) => Orientations = orientations;
    }
}

namespace Sideload.Api
{
    /// <summary>A mounted page: calls, events and pictures for it, and Close to take it down.</summary>
    public sealed class SurfaceHandle : CallTarget
    {
        /// <summary>Every event sent to the page, in order, as (name, JSON payload).</summary>
        public List<(string name, string payload)> Events { get; } = new();
        /// <summary>The pictures the page shows as s1://name.</summary>
        public Dictionary<string, byte[]> Images { get; } = new();

        internal SurfaceHandle(string id, Bundle bundle) : base(id, bundle) { }

        public void Emit(string name, string payload)
        {
            Events.Add((name, payload));
            MelonLoader.MelonLogger.Sink($"[Sideload] event {Id} {name} {payload}");
        }

        public void PublishImage(string name, byte[] png) => Images[name] = png;

        public void Close() => Targets.Remove(Id);
    }
}
