/*
 * Registers every named call the panel can make, binding each name to a handler that takes the raw
 * string argument and returns a JSON token, which Run turns into the string result. Handlers
 * decode arguments with Obj, Ids and Num and reach the open edit session through Need. Need throws
 * NoProjectException when no session exists, and Run turns that into a no_project failure. Edits
 * go through the session's Change, Apply, Set or Unset with EditorHost.Now, and the reply is
 * either Delta (findings, install state, undo flags) or State (Delta plus the whole project).
 * History, restore, install, uninstall and publish flush the session before handing the project
 * on.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Personify.Project;
using Personify.Editor;

namespace Personify.Host;

/// <summary>
/// The editor's named calls - the layer that keeps ONE contract: the panel
/// sends a name plus a string argument and gets a string result back, whatever the host.
/// Every project call below funnels through <see cref="EditorHost.Session"/>.
/// </summary>
internal static class Calls
{
    /// <summary>
    /// One shared instance is returned by many calls and serialized in Run, so a handler that
    /// returns it must never add keys to it; handlers that need extra keys build their own object
    /// or extend the fresh one from State or Delta.
    /// </summary>
    private static readonly JObject Ok = new() { ["ok"] = true };

    internal static void Register(Sideload.Api.SurfaceHandle s)
    {
        // The call name is captured here so Run can name the failing call in its log lines.
        void On(string name, Func<string, JToken> handler)
            => s.OnCall(name, arg => Run(name, arg, handler));

        // ---- app -------------------------------------------------------------
        On("app.init", _ => new JObject
        {
            ["lang"] = WelteNia.Localization.L10n.Language.StartsWith("de", StringComparison.OrdinalIgnoreCase) ? "de" : "en",
            ["strings"] = EditorHost.Strings(),
            ["expert"] = EditorHost.Expert,
            ["personnelVersion"] = GameData.PersonnelVersion() ?? "",
            ["hasWorld"] = Editor.World.WorldData.Current != null,
            ["sideloadVersion"] = SideloadVersion(),
        });
        // Only the exact strings "1" and "true" turn expert mode on; the comparison is
        // case-sensitive, so "True", "0" or an empty argument all turn it off.
        On("app.setExpert", a => { EditorHost.Expert = a == "1" || a == "true"; return Ok; });

        // ---- projects --------------------------------------------------------
        On("projects.list", _ => new JArray(ProjectFiles.List(p => Installer.State(p, GameData.PacksRoot))
            .Select(x => new JObject
            {
                ["folder"] = x.folder,
                ["name"] = x.name,
                ["npcs"] = x.npcs,
                ["formatVersion"] = x.formatVersion,
                ["install"] = x.install ?? "not_installed",
            })));

        On("projects.create", a =>
        {
            // The argument is a JSON object; a blank argument becomes an empty object, so a
            // missing name ends in name_missing rather than a parse error.
            var o = Obj(a);
            // Trimming first means a name of only spaces also counts as missing.
            var name = ((string?)o["name"] ?? "").Trim();
            if (name.Length == 0) return Fail("name_missing");
            var p = ProjectFiles.Create(name, (string?)o["author"] ?? "");
            if (p == null) return Fail("create_failed");
            Core.Log.Msg($"[editor] project '{p.Folder}' created.");
            return new JObject { ["ok"] = true, ["folder"] = p.Folder };
        });

        // The open project is closed before loading, so a folder that fails to load leaves no
        // project open and the panel gets not_found.
        On("projects.open", a =>
        {
            EditorHost.CloseProject();
            // The argument is the folder as a plain string, not JSON.
            var p = ProjectFiles.Load(a, allowFix: true);
            if (p == null) return Fail("not_found");
            EditorHost.OpenProject(p);
            return State();
        });

        On("projects.delete", a =>
        {
            // The session is closed only when the deleted folder is the open one, and before the
            // delete runs, so the session is not left pointing at a removed folder.
            if (EditorHost.Project?.Folder == a) EditorHost.CloseProject();
            return new JObject { ["ok"] = ProjectFiles.Delete(a) };
        });

        On("projects.importable", _ => PacksBridge.Importable());
        On("projects.import", a =>
        {
            var folders = PacksBridge.Import(a);
            // An empty folder list is treated as failure, even if the import itself raised
            // nothing.
            return folders.Count > 0
                ? (JToken)new JObject { ["ok"] = true, ["folders"] = new JArray(folders) }
                : Fail("import_failed");
        });

        // ---- edits: flat ids + {path,value} ---------------------------------
        On("project.set", a =>
        {
            var o = Obj(a);
            // A missing or non-array ids field yields an empty list, not an error.
            var ids = Ids(o);
            var changes = new List<FieldChange>();
            // Two shapes are accepted: a changes array of {path, value, unset} objects, or a
            // single path/value at the top level. Non-object entries in the array are skipped. For
            // example, {"ids":["a"],"changes":[{"path":"x","value":1},{"path":"y","unset":true}]}
            // gives two changes, the second an unset. The else belongs to the if, and the single
            // form never sets Unset.
            if (o["changes"] is JArray many) foreach (var c in many.OfType<JObject>())
                changes.Add(new FieldChange
                    { Path = (string?)c["path"], Value = c["value"], Unset = (bool?)c["unset"] == true });
            else changes.Add(new FieldChange { Path = (string?)o["path"], Value = o["value"] });
            Need().Apply(ids, changes, EditorHost.Now);
            // Touched is reported once per change, after all changes have been applied together in
            // one Apply.
            foreach (var c in changes) EditorHost.Touched(ids, c.Path);
            return Delta();
        });

        On("project.unset", a =>
        {
            var o = Obj(a);
            var ids = Ids(o);
            var path = (string?)o["path"];
            // The path is passed on even when absent from the argument, so it may be null.
            Need().Unset(ids, path, EditorHost.Now);
            EditorHost.Touched(ids, path);
            return Delta();
        });

        // Undo and redo can alter any part of the project, so Touched gets no ids and no path and
        // the full State is returned instead of a Delta.
        On("project.undo", _ => { Need().Undo(EditorHost.Now); EditorHost.Touched(null, null); return State(); });
        On("project.redo", _ => { Need().Redo(EditorHost.Now); EditorHost.Touched(null, null); return State(); });

        On("project.history", _ =>
        {
            // The session is flushed before ProjectFiles reads the history, so the list reflects
            // the session's latest state.
            var s = Need(); s.Flush();
            return new JArray(ProjectFiles.History(s.Project).Select(h => (JObject)new JObject
            {
                ["id"] = h.id,
                ["utc"] = h.savedUtc.ToString("o"),
                ["npcs"] = h.npcs,
            }));
        });

        On("project.restore", a =>
        {
            var s = Need(); s.Flush();
            bool ok = false;
            // The restore runs inside Change, so it is recorded like any other edit; ok is set
            // from inside the lambda and stays false if the restore reports failure.
            s.Change("restore", () => ok = ProjectFiles.Restore(s.Project, a), EditorHost.Now);
            EditorHost.Touched(null, null);
            var r = State();
            r["ok"] = ok;
            if (!ok) r["error"] = "restore_failed";
            return r;
        });

        // ---- npcs ------------------------------------------------------------
        On("npc.add", a =>
        {
            var o = Obj(a);
            var s = Need();
            // The role defaults to civilian and the look source to random.
            var role = (string?)o["role"] ?? "civilian";
            // The start look is resolved before Change, so its warnings and lookups are not part
            // of the recorded edit.
            var look = StartLook(s.Project, (string?)o["look"] ?? "random");
            JObject? n = null;
            s.Change("add", () =>
            {
                n = NpcFactory.Create(s.Project, (string?)o["name"], role, look, GameData.Hints());
                s.Project.Npcs.Add(n);
            }, EditorHost.Now);
            // This relies on Change having run the lambda, which set n.
            var id = (string)n!["id"]!;
            Core.Log.Msg($"[editor] NPC '{id}' added as {role}.");
            // The new NPC is shown in the preview at once, and its id comes back as "added" next
            // to the full state.
            EditorHost.ShowPreview(id);
            var r = State();
            r["added"] = id;
            return r;
        });

        On("npc.remove", a =>
        {
            var s = Need();
            var ids = Ids(Obj(a));
            int removed = 0;
            // The count is whatever NpcFactory.Remove reports; ids that match nothing are not
            // counted.
            s.Change("remove", () => removed = NpcFactory.Remove(s.Project, ids), EditorHost.Now);
            Core.Log.Msg($"[editor] {removed} NPC(s) removed.");
            return State();
        });

        On("npc.duplicate", a =>
        {
            var s = Need();
            var id = (string?)Obj(a)["id"];
            // The source NPC is looked up before Change, so an unknown id fails without recording
            // an edit.
            var src = s.Project.FindNpc(id);
            if (src == null) return Fail("npc_not_found");
            JObject? n = null;
            s.Change("duplicate", () => { n = NpcFactory.Duplicate(s.Project, src); s.Project.Npcs.Add(n); }, EditorHost.Now);
            var nid = (string)n!["id"]!;
            EditorHost.ShowPreview(nid);
            var r = State();
            r["added"] = nid;
            return r;
        });

        On("npc.setRole", a =>
        {
            var o = Obj(a);
            var s = Need();
            var ids = Ids(o);
            var role = (string?)o["role"];
            // The role is checked against the known roles before anything changes, so an unknown
            // role leaves the project untouched.
            if (!NpcFactory.Roles.Contains(role!)) return Fail("role_unknown");
            // Hints are read once and shared by every NPC in the loop.
            var hints = GameData.Hints();
            s.Change("role", () =>
            {
                // Ids that match no NPC are logged and skipped while the others still change, all
                // within one recorded "role" edit.
                foreach (var id in ids)
                {
                    var n = s.Project.FindNpc(id);
                    if (n != null) NpcFactory.SetRole(n, role!, hints);
                    else Core.Log.Warning($"[editor] role change: NPC '{id}' not found - skipped.");
                }
            }, EditorHost.Now);
            return State();
        });

        On("npc.randomLook", a =>
        {
            var s = Need();
            var id = (string?)Obj(a)["id"];
            var n = s.Project.FindNpc(id);
            if (n == null) return Fail("npc_not_found");
            var look = LookBridge.RandomLook();
            s.Change("look", () =>
            {
                // A new appearance replaces the old one, and any hidden-layer list in the NPC's
                // personify metadata is dropped with it.
                n["appearance"] = look;
                (n["personify"] as JObject)?.Remove("hiddenLayers");
            }, EditorHost.Now);
            EditorHost.Touched(new[] { id! }, null);
            return State();
        });

        // ---- preview ---------------------------------------------------------
        On("preview.show", a => { EditorHost.ShowPreview(a); return Ok; });
        // Num reads the argument as a plain number; anything unparseable rotates by 0.
        On("preview.rotate", a => { Preview.RotateAvatar(Num(a)); return Ok; });
        On("preview.zoom", a => { Preview.ZoomCamera(Num(a)); return Ok; });
        On("portrait.capture", a =>
        {
            var s = Need();
            // The argument is the NPC id as a plain string.
            var n = s.Project.FindNpc(a);
            if (n == null) return Fail("npc_not_found");
            var file = LookBridge.CapturePortrait(s.Project, n);
            if (file == null) return Fail("portrait_failed");
            // The captured file is stored on the NPC's portrait field through the session, so the
            // change is recorded and can be undone.
            s.Set(new[] { a! }, "portrait", file, EditorHost.Now);
            var r = Delta();
            r["portrait"] = file;
            return r;
        });

        On("faces.capture", _ => Faces.Capture(Need().Project));
        On("faces.wall", _ => Faces.Wall());

        // ---- stage -----------------------------------------------------------
        On("stage.rect", a =>
        {
            var o = Obj(a);
            // Each missing coordinate or size defaults to 0.
            EditorHost.SetStage((float?)o["x"] ?? 0, (float?)o["y"] ?? 0,
                (float?)o["width"] ?? 0, (float?)o["height"] ?? 0);
            return Ok;
        });
        On("stage.mode", a => { EditorHost.SetStageMode(a); return Ok; });

        // ---- catalogs --------------------------------------------------------
        On("catalog.look", _ => LookBridge.Catalog());
        On("look.importPicture", a =>
        {
            // Needs an open project; the argument object goes to the importer unchanged.
            var file = LookBridge.ImportPicture(Need().Project, Obj(a));
            return file != null ? (JToken)new JObject { ["ok"] = true, ["file"] = file } : Fail("picture_failed");
        });
        On("catalog.world", _ => WorldBridge.Catalog());
        On("catalog.effects", _ => GameData.Effects());
        On("world.map", _ => WorldBridge.Map());
        On("world.ground", a => WorldBridge.Ground(Obj(a)));

        // ---- install ---------------------------------------------------------
        On("install", _ =>
        {
            var s = Need();
            s.Flush();
            // Flushed first so the installer works from the session's latest state.
            var r = Installer.Install(s.Project, GameData.PacksRoot, GameData.KnownNpcs());
            Core.Log.Msg($"[editor] install '{s.Project.Folder}': {r.code} - {r.text}");
            var j = Delta();
            // The installer's result overwrites the ok that Delta set to true.
            j["ok"] = r.ok;
            j["code"] = r.code;
            j["text"] = r.text;
            return j;
        });
        On("uninstall", _ =>
        {
            var s = Need();
            s.Flush();
            var ok = Installer.Uninstall(s.Project, GameData.PacksRoot);
            var r = Delta();
            r["ok"] = ok;
            return r;
        });

        // ---- publish + test --------------------------------------------------
        On("publish", _ =>
        {
            var s = Need();
            s.Flush();
            Directory.CreateDirectory(Paths.Exports);
            // A fixed fallback version string is used when GameData.PersonnelVersion returns null.
            // The reply is a plain object without Delta, with path and text defaulting to empty
            // strings.
            var r = Installer.Publish(s.Project, Paths.Exports, GameData.PersonnelVersion() ?? "2.3.0", GameData.KnownNpcs());
            Core.Log.Msg($"[editor] publish '{s.Project.Folder}': {r.code} - {r.path ?? r.text}");
            return new JObject { ["ok"] = r.ok, ["code"] = r.code, ["path"] = r.path ?? "", ["text"] = r.text ?? "" };
        });

        On("test.saves", _ => TestLaunch.Saves());
        On("test.start", a =>
        {
            var o = Obj(a);
            // The slot defaults to 0 when missing.
            return TestLaunch.Start((int?)o["slot"] ?? 0, (string?)o["npcId"]!);
        });

        // ---- packs + cards ---------------------------------------------------
        On("packs.list", _ => PacksBridge.List());
        // When enabled is missing, the pack is enabled.
        On("packs.toggle", a => { var o = Obj(a); return PacksBridge.Toggle((string?)o["folder"]!, (bool?)o["enabled"] ?? true); });
        On("packs.remove", a => PacksBridge.Remove(a));
        // Among the card calls, only export needs an open project.
        On("cards.export", a => CardsBridge.StartExport(Need().Project, a));
        On("cards.exports", _ => CardsBridge.Exports());
        On("cards.installed", _ => CardsBridge.Installed());
        On("cards.remove", a => CardsBridge.Remove(a));
        On("cards.import", a => CardsBridge.ImportFile(a));
        On("cards.folders", _ => CardsBridge.Folders());
        On("cards.openFolder", a => CardsBridge.OpenFolder(a));
        On("cards.remix", a => CardsBridge.Remix(a));

        // ---- the card Vault --------------------------------------------------
        On("vault.state", _ => CardsBridge.VaultState());
        On("vault.connect", _ => CardsBridge.VaultConnect());
        On("vault.disconnect", _ => CardsBridge.VaultDisconnect());
        // The id and path are passed on as read and may be null.
        On("vault.get", a => { var o = Obj(a); return CardsBridge.VaultGet((string?)o["id"], (string?)o["path"]); });
        On("vault.install", a => { var o = Obj(a); return CardsBridge.VaultInstall((string?)o["id"], (string?)o["code"]); });
        On("vault.upload", a => { var o = Obj(a); return CardsBridge.VaultUpload((string?)o["id"], (string?)o["file"]); });
        On("vault.thumb", a => CardsBridge.VaultThumb(a));

        On("editor.exit", _ => { EditorHost.RequestExit(); return Ok; });
    }

    // =====================================================================

    private static string Run(string name, string arg, Func<string, JToken> handler)
    {
        try
        {
            // A null argument is passed to the handler as an empty string, and a null result
            // becomes an empty string. Tokens are written without indentation.
            return handler(arg ?? "")?.ToString(Formatting.None) ?? "";
        }
        catch (NoProjectException)
        {
            Core.Log.Warning($"[editor] call '{name}' needs an open project - none is open.");
            return Fail("no_project").ToString(Formatting.None);
        }
        catch (Exception ex)
        {
            // Any other exception, including invalid JSON in Obj, is logged with its stack trace
            // and answered with an empty string rather than a failure object.
            Core.Log.Error($"[editor] call '{name}' failed: {ex}");
            return "";
        }
    }

    /// <summary>
    /// Every handler that needs a project calls this instead of reading the session directly, so
    /// one missing project is handled in one place.
    /// </summary>
    private static EditSession Need()
        => EditorHost.Session ?? throw new NoProjectException();

    /// <summary>
    /// Private marker type, so only Need's throw reaches the no_project branch in Run.
    /// </summary>
    private sealed class NoProjectException : Exception { }

    internal static JObject Fail(string code) => new() { ["ok"] = false, ["error"] = code };

    /// <summary>
    /// A null or whitespace argument gives an empty object, so defaults apply. A JSON array or
    /// malformed text throws, and that is handled in Run.
    /// </summary>
    private static JObject Obj(string? a)
        => string.IsNullOrWhiteSpace(a) ? new JObject() : JObject.Parse(a);

    private static List<string> Ids(JObject o)
        => (o["ids"] as JArray)?.Select(t => (string?)t).Where(s => !string.IsNullOrEmpty(s)).ToList()!
           ?? new List<string>();

    private static float Num(string? a)
        => float.TryParse(a, System.Globalization.NumberStyles.Float,
               System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0f;

    /// <summary>
    /// Recognizes "menu", "copy:&lt;npc id&gt;" and "template:&lt;name&gt;". A failed copy or
    /// template is logged and falls through to a random look. Any other value, such as "random",
    /// goes straight to a random look.
    /// </summary>
    private static JObject StartLook(PackProject p, string look)
    {
        if (look == "menu") return LookBridge.MenuLook();
        if (look.StartsWith("copy:", StringComparison.Ordinal))
        {
            // The slice drops the five-character "copy:" prefix. The appearance is deep-cloned so
            // the new NPC does not share the source's object.
            if (p.FindNpc(look[5..])?["appearance"] is JObject a)
                return (JObject)a.DeepClone();
            Core.Log.Warning($"[editor] start look '{look}': that NPC has no look - a random one is used.");
        }
        else if (look.StartsWith("template:", StringComparison.Ordinal))
        {
            // The slice drops the nine-character "template:" prefix.
            var tpl = LookBridge.Template(look[9..]);
            if (tpl != null) return tpl;
            Core.Log.Warning($"[editor] start look '{look}': unknown template - a random one is used.");
        }
        return LookBridge.RandomLook();
    }

    /// <summary>The project as the panel sees it: one flat object, editor metadata apart.</summary>
    internal static JObject ProjectJson(PackProject p)
    {
        // The manifest is cloned so removing keys does not change the project itself. The npcs are
        // sent separately from p.Npcs, and the personify block moves to "editor", or becomes an
        // empty object when it is absent.
        var man = (JObject)p.Manifest.DeepClone();
        man.Remove("npcs");
        var meta = man["personify"] as JObject ?? new JObject();
        man.Remove("personify");
        return new JObject
        {
            ["folder"] = p.Folder,
            ["name"] = p.Name,
            ["editor"] = meta,        // expert flags, hidden layers - presets, not game data
            ["manifest"] = man,
            ["npcs"] = p.Npcs.DeepClone(),
        };
    }

    /// <summary>
    /// One object per finding from Problems.Check, checked against the known NPCs.
    /// </summary>
    internal static JArray ProblemsJson(PackProject p)
        => new(Problems.Check(p, GameData.KnownNpcs()).Select(x => (JObject)new JObject
        {
            ["severity"] = x.severity,
            ["code"] = x.code,
            ["npc"] = x.npc,
            ["area"] = x.area,
            ["field"] = x.field,
            ["arg"] = x.arg,
            ["text"] = x.text,
        }));

    internal static JObject State()
    {
        // State and Delta read the session directly instead of calling Need, so with no project
        // they return a no_project object rather than throwing.
        var s = EditorHost.Session;
        if (s == null) return Fail("no_project");
        var r = Delta();
        r["project"] = ProjectJson(s.Project);
        return r;
    }

    /// <summary>The per-edit refresh: findings, undo state, install state.</summary>
    internal static JObject Delta()
    {
        // Rebuilt after every edit: findings, install state and undo/redo availability.
        var s = EditorHost.Session;
        if (s == null) return Fail("no_project");
        return new JObject
        {
            ["ok"] = true,
            ["problems"] = ProblemsJson(s.Project),
            ["install"] = Installer.State(s.Project, GameData.PacksRoot),
            ["canUndo"] = s.CanUndo,
            ["canRedo"] = s.CanRedo,
        };
    }

    private static string SideloadVersion()
    {
        // The first registered mod named Sideload gives the version; a null version or no such mod
        // gives an empty string.
        foreach (MelonLoader.MelonMod m in MelonLoader.MelonTypeBase<MelonLoader.MelonMod>.RegisteredMelons)
        {
            if (m?.Info?.Name == "Sideload") return m.Info.Version ?? "";
        }
        return "";
    }
}
