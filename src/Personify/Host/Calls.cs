/*
 * Registers named string-in / string-out calls on the editor surface and wraps each in Run. Run
 * turns the handler's JSON reply into a compact string, turns a missing open project into a
 * "no_project" failure, and turns any other exception into an empty reply. Handlers take their
 * argument either as a raw string (a folder, an NPC id, a number) or as a JSON object parsed by
 * Obj, and mostly hand the work to the bridge, factory and installer classes. Edits to the open
 * project go through the EditSession returned by Need, mostly inside a labelled Change call, and
 * EditorHost.Touched is then told which ids and paths changed. Replies after edits come from Delta
 * (lint problems, install state, undo/redo flags) or from State, which adds the full project
 * snapshot built by ProjectJson.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using WelteNia.Localization;
using MelonLoader;
using Newtonsoft.Json.Linq;
using Personify.Editor;
using Personify.Editor.World;
using Personify.Project;
using Sideload.Api;

namespace Personify.Host;

// ============================================================================
// The call bridge between the editor page and the mod.
//
// Every editor action is a string-in / string-out call registered on the
// editor surface; the page talks to the mod through these names:
//
//   app.init / app.setExpert
//   projects.*   list / create / open / delete / importable / import
//   project.*    set / unset / undo / redo / history / restore
//   npc.*        add / remove / duplicate / setRole / randomLook
//   preview.*    show / rotate / zoom
//   catalog.*    look / world / effects
//   world.*      map / ground
//   install / uninstall / publish
//   packs.*      list / toggle / remove
//   cards.*      export / exports / installed / remove / import / remix
//   templates.*  list / editVanilla / newProject
//   vault.*      state / connect / disconnect / get / install / upload / thumb
//   editor.exit
//
// Ok reply:    { "ok": true, ...fields }
// Fail reply:  { "ok": false, "error": "<machine code>" }
// ============================================================================

/// <summary>Registers every editor call on the editor surface.</summary>
internal static class Calls
{
    /// <summary>
    /// Shared reply for calls that have nothing else to report; handlers only return it and Run
    /// only serializes it, so nothing here ever modifies it.
    /// </summary>
    static readonly JObject Ok = new() { ["ok"] = true };

    /// <summary>
    /// Thrown only by Need and caught only by Run, so a handler can assume an open session without
    /// its own null check.
    /// </summary>
    private sealed class NoProjectException : Exception
    {
    }

    #region Registration

    /// <summary>Registers every editor call.</summary>
    internal static void Register(SurfaceHandle s)
    {
        // Every registration goes through Run, so every call gets the same error handling and its
        // name appears in the logs.
        void On(string name, Func<string, JToken> handler) =>
            s.OnCall(name, arg => Run(name, arg, handler));

        // Any language starting with "de" (any case) is reported as "de" and everything else as
        // "en"; an unknown personnel version becomes an empty string.
        On("app.init", _ => new JObject
        {
            ["lang"] = L10n.Language.StartsWith("de", StringComparison.OrdinalIgnoreCase)
                ? "de" : "en",
            ["strings"] = EditorHost.Strings(),
            ["expert"] = EditorHost.Expert,
            ["personnelVersion"] = GameData.PersonnelVersion() ?? "",
            ["hasWorld"] = WorldData.Current != null,
            ["sideloadVersion"] = SideloadVersion(),
        });

        On("app.setExpert", a =>
        {
            // Only the exact strings "1" and "true" turn expert mode on; anything else, including
            // "True" or an empty argument, turns it off.
            EditorHost.Expert = a == "1" || a == "true";
            return Ok;
        });

        // ------- projects

        On("projects.list", _ =>
        {
            // The installer state of each project comes from this callback; a null state is
            // reported to the page as "not_installed".
            return new JArray(ProjectFiles.List(p => Installer.State(p, GameData.PacksRoot))
                .Select(x => new JObject
                {
                    ["folder"] = x.folder,
                    ["name"] = x.name,
                    ["npcs"] = x.npcs,
                    ["formatVersion"] = x.formatVersion,
                    ["install"] = x.install ?? "not_installed",
                }));
        });

        On("projects.create", a =>
        {
            // Obj gives an empty object for an empty argument, so a call with no argument ends at
            // name_missing instead of a parse error.
            JObject o = Obj(a);
            // A missing name and a name of only spaces both trim to "" and are rejected the same
            // way; the author defaults to "".
            string name = ((string)o["name"] ?? "").Trim();
            if (name.Length == 0)
            {
                return Fail("name_missing");
            }
            PackProject p = ProjectFiles.Create(name, (string)o["author"] ?? "");
            if (p == null)
            {
                return Fail("create_failed");
            }
            Core.Log.Msg($"[editor] project '{p.Folder}' created.");
            return new JObject { ["ok"] = true, ["folder"] = p.Folder };
        });

        On("projects.open", a =>
        {
            // The current project is closed before loading, so a failed open ends with no project
            // open at all.
            EditorHost.CloseProject();
            PackProject p = ProjectFiles.Load(a, true);
            if (p == null)
            {
                return Fail("not_found");
            }
            // The reply is the full State, so the page can render the newly opened project at
            // once.
            EditorHost.OpenProject(p);
            return State();
        });

        On("projects.delete", a =>
        {
            // The open project is closed first when it is the one being deleted; the reply carries
            // only the delete result under "ok", with no error code.
            if (EditorHost.Project?.Folder == a)
            {
                EditorHost.CloseProject();
            }
            return new JObject { ["ok"] = ProjectFiles.Delete(a) };
        });

        On("projects.importable", _ => PacksBridge.Importable());

        On("projects.import", a =>
        {
            // An empty folder list counts as a failed import; otherwise every created folder is
            // returned.
            List<string> folders = PacksBridge.Import(a);
            return folders.Count == 0
                ? Fail("import_failed")
                : new JObject { ["ok"] = true, ["folders"] = new JArray(folders) };
        });

        // ------- editing

        On("project.set", a =>
        {
            JObject o = Obj(a);
            // The same id list is used for every change in this call.
            List<string> ids = Ids(o);
            List<FieldChange> changes = [];
            // Batch form: each object row gives path, value and an optional unset flag that
            // defaults to false; rows that are not objects are skipped.
            if (o["changes"] is JArray arr)
            {
                foreach (JObject row in arr.OfType<JObject>())
                {
                    changes.Add(new FieldChange
                    {
                        Path = (string)row["path"],
                        Value = row["value"],
                        Unset = (bool?)row["unset"] ?? false,
                    });
                }
            }
            else
            {
                // single-change convenience form
                changes.Add(new FieldChange { Path = (string)o["path"], Value = o["value"] });
            }
            // All changes are applied in a single Apply call with one timestamp; Touched then runs
            // once per change path with the same ids.
            Need().Apply(ids, changes, EditorHost.Now);
            foreach (FieldChange ch in changes)
            {
                EditorHost.Touched(ids, ch.Path);
            }
            // Only Delta is returned; the project data itself is not sent back after an edit.
            return Delta();
        });

        On("project.unset", a =>
        {
            JObject o = Obj(a);
            List<string> ids = Ids(o);
            string path = (string)o["path"];
            Need().Unset(ids, path, EditorHost.Now);
            EditorHost.Touched(ids, path);
            return Delta();
        });

        // Undo and redo can change any NPC or field, so Touched gets no ids and no path and the
        // page receives the full State.
        On("project.undo", _ => { Need().Undo(EditorHost.Now); EditorHost.Touched(null, null); return State(); });
        On("project.redo", _ => { Need().Redo(EditorHost.Now); EditorHost.Touched(null, null); return State(); });

        On("project.history", _ =>
        {
            EditSession s = Need();
            // History, restore, install, uninstall and publish all flush the session before they
            // work with the project's saved history or packaging.
            s.Flush();
            // Save times are sent in the round-trip "o" format.
            return new JArray(ProjectFiles.History(s.Project)
                .Select(h => new JObject
                {
                    ["id"] = h.id,
                    ["utc"] = h.savedUtc.ToString("o"),
                    ["npcs"] = h.npcs,
                }));
        });

        On("project.restore", a =>
        {
            EditSession s = Need();
            s.Flush();
            // ok is set inside the Change callback; the reply is still the full State, with ok
            // overwritten and an error code added, so the page sees the current project even after
            // a failed restore.
            bool ok = false;
            s.Change("restore", () => { ok = ProjectFiles.Restore(s.Project, a); }, EditorHost.Now);
            EditorHost.Touched(null, null);
            JObject r = State();
            r["ok"] = ok;
            if (!ok)
            {
                r["error"] = "restore_failed";
            }
            return r;
        });

        // ------- NPCs

        On("npc.add", a =>
        {
            JObject o = Obj(a);
            EditSession s = Need();
            // The role defaults to "civilian" and the name may stay null.
            string role = (string)o["role"] ?? "civilian";
            string name = (string)o["name"];
            string template = (string)o["template"];
            JObject newNpc = null;
            // The template copy is made before Change, so a missing template fails without
            // touching the project; the logged role is then read from the copy, not from the
            // request.
            if (!string.IsNullOrEmpty(template))
            {
                JObject copy = TemplatesBridge.CopyFrom(s.Project, template, name, false);
                if (copy == null)
                {
                    return Fail("template_missing");
                }
                s.Change("add", () =>
                {
                    newNpc = copy;
                    s.Project.Npcs.Add(newNpc);
                }, EditorHost.Now);
                role = Problems.Role(newNpc);
            }
            else
            {
                // The look is resolved before Change by StartLook; "random" is the default when
                // the request names none.
                JObject look = StartLook(s.Project, (string)o["look"] ?? "random");
                s.Change("add", () =>
                {
                    newNpc = NpcFactory.Create(s.Project, name, role, look, GameData.Hints());
                    s.Project.Npcs.Add(newNpc);
                }, EditorHost.Now);
            }
            // newNpc is assigned inside the Change callback and read here after Change returns.
            var id = (string)newNpc["id"];
            Core.Log.Msg($"[editor] NPC '{id}' added as {role}.");
            // The preview switches to the new NPC, and the reply's "added" field carries its id.
            EditorHost.ShowPreview(id);
            JObject r = State();
            r["added"] = id;
            return r;
        });

        On("npc.remove", a =>
        {
            EditSession s = Need();
            List<string> ids = Ids(Obj(a));
            int removed = 0;
            // The removed count comes back through the callback and is used only for the log line.
            s.Change("remove", () => removed = NpcFactory.Remove(s.Project, ids), EditorHost.Now);
            Core.Log.Msg($"[editor] {removed} NPC(s) removed.");
            return State();
        });

        On("npc.duplicate", a =>
        {
            EditSession s = Need();
            string id = (string)Obj(a)["id"];
            // The source NPC is looked up outside Change, so an unknown id fails before anything
            // is changed.
            JObject from = s.Project.FindNpc(id);
            if (from == null)
            {
                return Fail("npc_not_found");
            }
            JObject copy = null;
            s.Change("duplicate", () =>
            {
                copy = NpcFactory.Duplicate(s.Project, from);
                s.Project.Npcs.Add(copy);
            }, EditorHost.Now);
            var newId = (string)copy["id"];
            EditorHost.ShowPreview(newId);
            JObject r = State();
            r["added"] = newId;
            return r;
        });

        On("npc.setRole", a =>
        {
            JObject o = Obj(a);
            EditSession s = Need();
            List<string> ids = Ids(o);
            string role = (string)o["role"];
            // An unknown role rejects the whole call before any change; inside the loop, ids with
            // no NPC are logged and skipped while the rest still change.
            if (!NpcFactory.Roles.Contains(role))
            {
                return Fail("role_unknown");
            }
            // Hints are fetched once and shared by every NPC in the loop.
            NpcFactory.Hints hints = GameData.Hints();
            s.Change("role", () =>
            {
                foreach (string id in ids)
                {
                    JObject n = s.Project.FindNpc(id);
                    if (n == null)
                    {
                        Core.Log.Warning($"[editor] role change: NPC '{id}' not found - skipped.");
                        continue;
                    }
                    NpcFactory.SetRole(n, role, hints);
                }
            }, EditorHost.Now);
            return State();
        });

        On("npc.randomLook", a =>
        {
            EditSession s = Need();
            string id = (string)Obj(a)["id"];
            JObject n = s.Project.FindNpc(id);
            if (n == null)
            {
                return Fail("npc_not_found");
            }
            // The new random look replaces the whole appearance, and any hiddenLayers entry under
            // personify is dropped with it; an NPC without a personify object is left as is.
            JObject look = LookBridge.RandomLook();
            s.Change("look", () =>
            {
                n["appearance"] = look;
                (n["personify"] as JObject)?.Remove("hiddenLayers");
            }, EditorHost.Now);
            // Only this one NPC is reported as touched, with no field path.
            EditorHost.Touched([id], null);
            return State();
        });

        // ------- preview

        On("preview.show", a => { EditorHost.ShowPreview(a); return Ok; });
        // Num parses with the invariant culture, so "1.5" works on any locale; unparsable input
        // such as "abc" gives 0.
        On("preview.rotate", a => { Preview.RotateAvatar(Num(a)); return Ok; });
        On("preview.zoom", a => { Preview.ZoomCamera(Num(a)); return Ok; });

        // The argument is the raw NPC id, not JSON.
        On("portrait.capture", a =>
        {
            EditSession s = Need();
            JObject n = s.Project.FindNpc(a);
            if (n == null)
            {
                return Fail("npc_not_found");
            }
            string file = LookBridge.CapturePortrait(s.Project, n);
            if (file == null)
            {
                return Fail("portrait_failed");
            }
            // The captured file name is stored on the NPC's portrait field through the session,
            // and the reply is Delta plus that file name.
            s.Set([a], "portrait", file, EditorHost.Now);
            JObject r = Delta();
            r["portrait"] = file;
            return r;
        });

        On("faces.capture", _ => Faces.Capture(Need().Project));
        On("faces.wall", _ => Faces.Wall());

        On("stage.rect", a =>
        {
            JObject o = Obj(a);
            // Each missing or null coordinate defaults to 0.
            EditorHost.SetStage((float?)o["x"] ?? 0f, (float?)o["y"] ?? 0f,
                (float?)o["width"] ?? 0f, (float?)o["height"] ?? 0f);
            return Ok;
        });

        On("stage.mode", a => { EditorHost.SetStageMode(a); return Ok; });

        // ------- catalogs

        On("catalog.look", _ => LookBridge.Catalog());

        On("look.importPicture", a =>
        {
            string file = LookBridge.ImportPicture(Need().Project, Obj(a));
            // A null file from the import is reported as picture_failed.
            return file == null ? Fail("picture_failed")
                : new JObject { ["ok"] = true, ["file"] = file };
        });
        On("catalog.world", _ => WorldBridge.Catalog());
        On("catalog.effects", _ => GameData.Effects());
        On("world.map", _ => WorldBridge.Map());
        On("world.ground", a => WorldBridge.Ground(Obj(a)));

        // ------- install / publish

        On("install", _ =>
        {
            EditSession s = Need();
            s.Flush();
            InstallResult r = Installer.Install(s.Project, GameData.PacksRoot, GameData.KnownNpcs());
            Core.Log.Msg($"[editor] install '{s.Project.Folder}': {r.code} - {r.text}");
            // Delta is built after the install, so its install state already reflects the result;
            // superseded is added only when the install succeeded.
            JObject resp = Delta();
            resp["ok"] = r.ok;
            resp["code"] = r.code;
            resp["text"] = r.text;
            if (r.ok)
            {
                resp["superseded"] = TemplatesBridge.ReleaseOthers(s.Project);
            }
            return resp;
        });

        On("uninstall", _ =>
        {
            EditSession s = Need();
            s.Flush();
            bool ok = Installer.Uninstall(s.Project, GameData.PacksRoot);
            JObject r = Delta();
            r["ok"] = ok;
            return r;
        });

        On("publish", _ =>
        {
            EditSession s = Need();
            s.Flush();
            // The exports folder is created before publishing, and a fixed version string is used
            // when the personnel version is unknown.
            Directory.CreateDirectory(Paths.Exports);
            InstallResult r = Installer.Publish(s.Project, Paths.Exports,
                GameData.PersonnelVersion() ?? "2.3.0", GameData.KnownNpcs());
            // The log shows the output path, or the text when there is no path; null path and text
            // go to the page as empty strings.
            Core.Log.Msg($"[editor] publish '{s.Project.Folder}': {r.code} - {r.path ?? r.text}");
            return new JObject
            {
                ["ok"] = r.ok,
                ["code"] = r.code,
                ["path"] = r.path ?? "",
                ["text"] = r.text ?? "",
            };
        });

        // ------- test-run

        On("test.saves", _ => TestLaunch.Saves());
        On("test.start", a =>
        {
            JObject o = Obj(a);
            // The slot defaults to 0 when absent, and npcId may be null.
            return TestLaunch.Start((int?)o["slot"] ?? 0, (string)o["npcId"]);
        });

        // ------- card sharing

        On("cards.export", a => CardsBridge.StartExport(Need().Project, a));
        On("cards.exports", _ => CardsBridge.Exports());
        On("cards.installed", _ => CardsBridge.Installed());
        On("cards.remove", a => CardsBridge.Remove(a));
        On("cards.import", a => CardsBridge.ImportFile(a));

        // ------- packs

        On("packs.list", _ => PacksBridge.List());
        On("packs.toggle", a =>
        {
            JObject o = Obj(a);
            // enabled defaults to true when the request leaves it out.
            return PacksBridge.Toggle((string)o["folder"], (bool?)o["enabled"] ?? true);
        });
        On("packs.remove", a => PacksBridge.Remove(a));

        On("cards.setTarget", a =>
        {
            JObject o = Obj(a);
            return TemplatesBridge.SetCardTarget((string)o["code"], (string)o["target"]);
        });

        // ------- templates

        On("templates.list", _ => TemplatesBridge.List());
        On("templates.editVanilla", a => TemplatesBridge.EditVanilla(a));
        On("templates.newProject", a =>
        {
            JObject o = Obj(a);
            return TemplatesBridge.NewFromTemplate((string)o["id"], (string)o["name"]);
        });

        On("cards.folders", _ => CardsBridge.Folders());
        On("cards.openFolder", a => CardsBridge.OpenFolder(a));
        On("cards.remix", a => CardsBridge.Remix(a));
        On("cards.remixInstalled", a => CardsBridge.RemixInstalled(a));

        // ------- community vault

        On("vault.state", _ => CardsBridge.VaultState());
        On("vault.connect", _ => CardsBridge.VaultConnect());
        On("vault.disconnect", _ => CardsBridge.VaultDisconnect());
        On("vault.get", a => { JObject o = Obj(a); return CardsBridge.VaultGet((string)o["id"], (string)o["path"]); });
        On("vault.install", a => { JObject o = Obj(a); return CardsBridge.VaultInstall((string)o["id"], (string)o["code"]); });
        On("vault.upload", a => { JObject o = Obj(a); return CardsBridge.VaultUpload((string)o["id"], (string)o["file"]); });
        On("vault.thumb", a => CardsBridge.VaultThumb(a));

        On("editor.exit", _ => { EditorHost.RequestExit(); return Ok; });
    }

    #endregion Registration

    #region Helpers

    /// <summary>Runs a handler, translating NoProject and unexpected failures.</summary>
    static string Run(string name, string arg, Func<string, JToken> handler)
    {
        try
        {
            // A null argument is passed on as "", so handlers never see null; a null reply becomes
            // an empty string, and JSON is written without indentation.
            return handler(arg ?? "")?.ToString(Newtonsoft.Json.Formatting.None) ?? "";
        }
        catch (NoProjectException)
        {
            // The page gets the standard no_project failure, and the call name is logged as a
            // warning.
            Core.Log.Warning($"[editor] call '{name}' needs an open project - none is open.");
            return Fail("no_project").ToString(Newtonsoft.Json.Formatting.None);
        }
        catch (Exception e)
        {
            // Any other exception, including malformed JSON from Obj, is logged with the call name
            // and full exception, and the page gets an empty string instead of a fail object.
            Core.Log.Error($"[editor] call '{name}' failed: {e}");
            return "";
        }
    }

    static EditSession Need()
    {
        // Handlers that need a project call this first, so the exception skips the rest of the
        // handler.
        return EditorHost.Session ?? throw new NoProjectException();
    }

    internal static JObject Fail(string code)
    {
        // Every failure reply has this shape; the code is a machine-readable string for the page.
        return new JObject { ["ok"] = false, ["error"] = code };
    }

    /// <summary>
    /// Empty or whitespace arguments give an empty object; any other text must be a JSON object, or
    /// JObject.Parse throws.
    /// </summary>
    static JObject Obj(string a) => string.IsNullOrWhiteSpace(a) ? new JObject() : JObject.Parse(a);

    static List<string> Ids(JObject o)
    {
        // A missing or non-array "ids" gives an empty list; null and empty entries are dropped, so
        // ["a", null, ""] becomes ["a"].
        return (o["ids"] as JArray)?.Select(t => (string)t).Where(s => !string.IsNullOrEmpty(s)).ToList() ?? [];
    }

    static float Num(string a)
    {
        return float.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
    }

    /// <summary>The look for a new NPC: 'random', 'menu', 'copy:&lt;npcId&gt;' or 'template:&lt;name&gt;'.</summary>
    static JObject StartLook(PackProject p, string look)
    {
        // "menu" asks LookBridge for its menu look; a value matching none of the prefixes,
        // including "random", falls through to a random look.
        if (look == "menu")
        {
            return LookBridge.MenuLook();
        }
        if (look.StartsWith("copy:", StringComparison.Ordinal))
        {
            // "copy:npc_3" looks up "npc_3"; its appearance is deep-cloned so the new NPC never
            // shares a JObject with the source.
            var a = p.FindNpc(look[5..])?["appearance"] as JObject;
            if (a != null)
            {
                return (JObject)a.DeepClone();
            }
            // An unknown id or an NPC without an appearance object is not an error: a warning is
            // logged and a random look is used.
            Core.Log.Warning($"[editor] start look '{look}': that NPC has no look - a random one is used.");
        }
        else if (look.StartsWith("template:", StringComparison.Ordinal))
        {
            // "template:" is nine characters, so "template:x" asks LookBridge for the template
            // named "x"; an unknown name falls back to random with a warning.
            JObject t = LookBridge.Template(look[9..]);
            if (t != null)
            {
                return t;
            }
            Core.Log.Warning($"[editor] start look '{look}': unknown template - a random one is used.");
        }
        return LookBridge.RandomLook();
    }

    /// <summary>The manifest as the page sees it (personify lifted into 'editor', npcs removed).</summary>
    internal static JObject ProjectJson(PackProject p)
    {
        // The manifest is deep-cloned so removing npcs and personify here never changes the
        // project's own manifest.
        var manifest = (JObject)p.Manifest.DeepClone();
        manifest.Remove("npcs");
        // The personify object is sent as "editor"; it becomes an empty object when absent or not
        // an object.
        JObject editor = manifest["personify"] as JObject ?? [];
        manifest.Remove("personify");
        return new JObject
        {
            ["folder"] = p.Folder,
            ["name"] = p.Name,
            ["editor"] = editor,
            ["manifest"] = manifest,
            ["npcs"] = p.Npcs.DeepClone(),
        };
    }

    /// <summary>Lints the project.</summary>
    internal static JArray ProblemsJson(PackProject p)
    {
        // Lint runs against the known NPCs and the captured world's doorless buildings and
        // references; dead references are logged before the list is converted.
        List<Problem> list = Problems.Check(p, GameData.KnownNpcs(),
            WorldBridge.DoorlessBuildings(), WorldBridge.Refs());
        LogMissingRefs(p, list);
        return new JArray(list.Select(x => new JObject
        {
            ["severity"] = x.severity,
            ["code"] = x.code,
            ["npc"] = x.npc,
            ["area"] = x.area,
            ["field"] = x.field,
            ["arg"] = x.arg,
            ["text"] = x.text,
            ["step"] = x.step,
        }));
    }

    /// <summary>Logs each dead schedule reference ONCE per project folder - the page re-lints with every edit.</summary>
    static readonly HashSet<string> LoggedRefs = new(StringComparer.Ordinal);

    static void LogMissingRefs(PackProject p, List<Problem> list)
    {
        foreach (Problem x in list)
        {
            // Only missing seat and missing building problems are logged here; all other problems
            // go to the page only.
            if (x.code != "seat_missing" && x.code != "building_missing")
            {
                continue;
            }
            // The problem's NPC index is bounds-checked; an index out of range or a non-object
            // entry logs "?" for both id and name.
            JObject n = x.npc >= 0 && x.npc < p.Npcs.Count ? p.Npcs[x.npc] as JObject : null;
            string id = (string)n?["id"] ?? "?";
            string name = (string)n?["name"] ?? "?";
            // The key joins folder, NPC id, code, step and argument, so each dead reference is
            // logged once per process; nothing in this class ever removes an entry.
            if (!LoggedRefs.Add($"{p.Folder}|{id}|{x.code}|{x.step}|{x.arg}"))
            {
                continue;
            }
            string what = x.code == "seat_missing"
                ? $"seat '{x.arg}' matches no seat set"
                : $"building '{x.arg}' matches no building";
            // The step index is shown one-based by adding 1.
            Core.Log.Warning($"[problems] '{p.Folder}': '{id}' ({name}) schedule step {x.step + 1}: {what} in the captured world - Personnel skips this step and the Routine map has no point for it.");
        }
    }

    /// <summary>The full project view the page renders from.</summary>
    internal static JObject State()
    {
        // Without a session this returns a failure object instead of throwing, so it is safe to
        // call after closing a project.
        EditSession s = EditorHost.Session;
        if (s == null)
        {
            return Fail("no_project");
        }
        // State is Delta plus the full project view, so both share the same lint and install
        // fields.
        JObject r = Delta();
        r["project"] = ProjectJson(s.Project);
        return r;
    }

    /// <summary>The part of State that an Apply can change: lint, install state, undo availability.</summary>
    internal static JObject Delta()
    {
        EditSession s = EditorHost.Session;
        return s == null ? Fail("no_project")
            : new JObject
            {
                ["ok"] = true,
                ["problems"] = ProblemsJson(s.Project),
                ["install"] = Installer.State(s.Project, GameData.PacksRoot),
                ["canUndo"] = s.CanUndo,
                ["canRedo"] = s.CanRedo,
            };
    }

    static string SideloadVersion()
    {
        // MelonLoader's registered mods are searched for one named exactly "Sideload"; a missing
        // mod or a null version gives an empty string.
        foreach (MelonMod m in MelonTypeBase<MelonMod>.RegisteredMelons)
        {
            if (m?.Info?.Name == "Sideload")
            {
                return m.Info.Version ?? "";
            }
        }
        return "";
    }

    #endregion Helpers
}
