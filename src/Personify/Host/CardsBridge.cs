/*
 * Builds, lists, installs and remixes NPC "cards" through a cards API that is looked up by method
 * name via reflection, and forwards vault calls to the same API. An export has two phases.
 * StartExport records a single Job, and Tick, run on the main thread every frame, applies the
 * NPC's look and waits a few frames. It then renders a body chart and a head close-up with a
 * temporary camera, composes the card art, packs the card, writes the PNG and emits
 * "cards.exported". index.json maps "projectFolder/npcId" to the card code and content hash, so
 * re-exporting an unchanged NPC keeps its code. Remix goes the other way: it unpacks a card file
 * or an installed card into a new project and records remixOf, which a later export turns into a
 * "basedOn" credit. Vault thumbnails download on a worker thread and reach the main thread through
 * the MainThread queue that Tick drains.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using MelonLoader;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.AvatarFramework;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Personify.Cards;
using Personify.Project;
using UnityEngine;
using UnityEngine.Rendering;
using Application = UnityEngine.Application;

namespace Personify.Host
{
    /// <summary>
    /// Personnel cards, called by NAME with late binding: the cards API
    /// only exists in Personnel 2.4 or newer. Personnel missing or too
    /// old is one refusal for the editor instead of a half-working window.
    /// </summary>
    internal static class CardsBridge
    {
        /// <summary>
        /// Full type name whose static methods Method and Invoke resolve; every API call in this
        /// class goes through it.
        /// </summary>
        private const string Api = "Personnel.Cards.CardsApi";
        /// <summary>
        /// Layer the whole avatar hierarchy is moved to during a shot; the card camera's culling
        /// mask sees only this layer, so the rest of the scene stays out of the picture.
        /// </summary>
        private const int RigLayer = 20;
        /// <summary>
        /// Export runs when Frames reaches this value: the look is applied on tick 1 (Frames
        /// becomes 1), ticks 2 and 3 return early, and tick 4 renders.
        /// </summary>
        private const int SettleFrames = 4;
        /// <summary>
        /// Edge length in pixels of the square head render; it is also passed to CardArt as the
        /// head size when a head was rendered.
        /// </summary>
        private const int HeadSize = 292;
        /// <summary>
        /// Height in metres that fits the body chart at true scale; taller characters are drawn
        /// proportionally smaller.
        /// </summary>
        private const float ChartFitMeters = 2.1f;
        /// <summary>
        /// Metres added above the head bone to reach the top of the head; RenderBody scales it up
        /// for tall characters.
        /// </summary>
        private const float HeadAllowance = 0.3f;
        /// <summary>
        /// Head-bone height above which HeadAllowance grows in proportion, e.g. a 3.2 m bone gets
        /// 0.3 × 2 = 0.6 m.
        /// </summary>
        private const float NormalHeadBone = 1.6f;
        /// <summary>
        /// Each shot renders at this multiple of the target size and Reduce box-averages it back
        /// down, e.g. a 292 px head is rendered at 584 × 584.
        /// </summary>
        private const int Supersample = 2;

        /// <summary>
        /// State of the one export in progress: the project, the NPC id being exported, and how
        /// many ticks have passed since the look was applied.
        /// </summary>
        private sealed class Job
        {
            public PackProject Project;
            public string NpcId;
            public int Frames;       // frames shown since the look applied
        }

        /// <summary>
        /// Non-null exactly while an export is pending; Tick reads it, Done clears it, and
        /// StartExport refuses a second job while it is set.
        /// </summary>
        private static Job _job;

        // vault pictures arrive on a worker thread; the main thread pulls
        // the queued actions out and emits them
        private static readonly ConcurrentQueue<Action> MainThread = new();
        /// <summary>
        /// Used only for vault thumbnail downloads in VaultThumb; a request taking longer than 20
        /// seconds ends up in its failure path.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
        // vault pictures already published under their logical names
        private static readonly HashSet<string> Thumbs = new(StringComparer.Ordinal);
        /// <summary>
        /// Cache of resolved API methods. A lookup that found nothing is stored as null but looked
        /// up again on the next call, so the API can appear later without a restart.
        /// </summary>
        private static readonly Dictionary<string, MethodInfo> Methods = new(StringComparer.Ordinal);

        internal static string ExportDir
            => Path.Combine(Editor.Paths.Root, "Cards");

        /// <summary>
        /// JSON object keyed "projectFolder/npcId"; each value holds code, hash, file, name and
        /// role of the last export of that NPC.
        /// </summary>
        private static string IndexFile
            => Path.Combine(ExportDir, "index.json");

        /// <summary>
        /// True from StartExport until Done, i.e. while Tick still owes a "cards.exported" event.
        /// </summary>
        internal static bool Busy => _job != null;
        /// <summary>
        /// Null when no export runs; it also returns null if the NPC was removed from the project
        /// mid-export.
        /// </summary>
        internal static JObject CurrentNpc => _job?.Project.FindNpc(_job.NpcId);

        // --------------------------------------------------- export

        internal static JObject StartExport(PackProject p, string npcId)
        {
            // Only one export at a time: the render borrows the shared preview character, so a
            // second job would fight over it.
            if (_job != null)
            {
                Core.Log.Warning($"[cards] export of '{npcId}' refused: '{_job.NpcId}' is still exporting.");
                return Calls.Fail("card_busy");
            }

            if (p.FindNpc(npcId) == null)
            {
                Core.Log.Warning($"[cards] export refused: no NPC '{npcId}' in '{p.Folder}'.");
                return Calls.Fail("npc_not_found");
            }

            // refused up front: without Personnel's cards API there is no export at all
            if (Method("WriteCard") == null)
                return Calls.Fail("personnel_missing");

            // Nothing is rendered here; the work happens in later Tick calls, which always end in
            // Done and one "cards.exported" event for this NPC.
            _job = new Job { Project = p, NpcId = npcId };
            Core.Log.Msg($"[cards] exporting '{npcId}' from '{p.Folder}'.");
            // The caller gets only "pending"; the real outcome (code, path, url or error) arrives
            // as the "cards.exported" event.
            return new JObject { ["ok"] = true, ["pending"] = true };
        }

        /// <summary>
        /// main thread, every frame: first the queued vault answers, then
        /// the export. The look is applied on the first frame and the
        /// render waits a few frames for it to settle.
        /// </summary>
        internal static void Tick()
        {
            // Queued vault answers run first and independently of any export; one failing action
            // is logged and does not stop the rest of the queue.
            while (MainThread.TryDequeue(out var action))
            {
                try { action(); }
                catch (Exception e)
                {
                    Core.Log.Error($"[cards] a vault answer failed on the main thread ({e.GetType().Name}: {e.Message}).");
                }
            }

            // While Faces.Rendering is set the export waits without counting frames, so the settle
            // count starts only once that clears.
            if (_job == null || Faces.Rendering)
                return;
            var j = _job;
            // The NPC is looked up again on every tick because the project can change between
            // frames.
            var npc = j.Project.FindNpc(j.NpcId);
            if (npc == null)
            {
                Core.Log.Warning($"[cards] '{j.NpcId}' was removed while exporting.");
                Done(j, Calls.Fail("npc_not_found"));
                return;
            }

            // The look is applied only on the first tick (Frames == 0); if that fails the job ends
            // at once with preview_unavailable.
            if (j.Frames == 0 && !LookBridge.Apply(j.Project, npc))
            {
                Core.Log.Warning($"[cards] '{j.NpcId}': the preview character is not available.");
                Done(j, Calls.Fail("preview_unavailable"));
                return;
            }
            j.Frames++;
            if (j.Frames < SettleFrames)
                return;

            JObject result;
            // Any exception during the export becomes a card_failed result, so the job is always
            // finished and _job never stays stuck.
            try { result = Export(j.Project, npc); }
            catch (Exception e)
            {
                Core.Log.Error($"[cards] exporting '{j.NpcId}' failed: {e}");
                result = Calls.Fail("card_failed");
                // Calls made through Invoke wrap the API's own exception in
                // TargetInvocationException, so its inner message is the useful one to show.
                result["text"] = (e as TargetInvocationException)?.InnerException?.Message ?? e.Message;
            }
            Done(j, result);
        }

        private static void Done(Job j, JObject result)
        {
            // The job is cleared before the event is emitted, so a handler of "cards.exported" can
            // start the next export right away.
            _job = null;
            result["npcId"] = j.NpcId;
            EditorHost.Emit("cards.exported", result);
            EditorHost.ReapplyPreview();
        }

        private static JObject Export(PackProject p, JObject npc)
        {
            // The NPC is exported as the install manifest describes it, not as the editor JSON
            // holds it; an NPC missing there ends as npc_not_found.
            var id = (string)npc["id"];

            // the npc entry as the install manifest holds it
            var npcs = p.InstallManifest()["npcs"] as JArray;
            var item = npcs?.OfType<JObject>().FirstOrDefault(o => (string)o["id"] == id);
            if (item == null)
            {
                Core.Log.Warning($"[cards] '{id}' is not in the install manifest.");
                return Calls.Fail("npc_not_found");
            }
            // Deep copy: the rewrites below (layer paths, portrait name, removed keys) must not
            // touch the manifest object p returned.
            item = (JObject)item.DeepClone();

            // Picture bytes keyed by their in-card file name; face and body layers share this one
            // dictionary, so names stay unique across both lists.
            var layers = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            CollectLayers(p, item["appearance"]?["faceLayers"] as JArray, layers, id);
            CollectLayers(p, item["appearance"]?["bodyLayers"] as JArray, layers, id);

            // one NPC per card: the connections to other NPCs of the
            // project are left out
            if (item["relationships"] is JObject rel && rel.Remove("connections"))
                Core.Log.Msg($"[cards] '{id}': relationship connections left out (a card carries one NPC).");

            // Any existing card extension is dropped so the packed manifest does not carry card
            // metadata inside itself.
            if (item["extensions"] is JObject ext)
                ext.Remove("card");

            // A readable contact picture from the project is packed as portrait.png; an unreadable
            // or missing one removes the key, and a rendered fallback may fill it later.
            byte[] src = null;
            var sourcePortrait = (string)item["portrait"];
            if (!string.IsNullOrWhiteSpace(sourcePortrait))
                src = ReadProjectFile(p, sourcePortrait, id, "contact picture");
            if (src != null)
                item["portrait"] = "portrait.png";
            else
                item.Remove("portrait");

            // Hash of the NPC before renders. It is what the index stores, so a fallback portrait
            // rendered only for the card cannot change whether the code is kept.
            var content = (string)Invoke("ContentHash",
                item.ToString(Formatting.None), src, layers);
            var index = LoadIndex();
            // Index key, e.g. project folder "MyPack" and id "bob" give "MyPack/bob".
            var key = p.Folder + "/" + id;
            // Entry from the previous export of this NPC; it decides code reuse and which old file
            // to delete.
            var prev = index[key] as JObject;
            // an unchanged entry keeps its card code, a changed one gets a new code
            var code = prev != null && (string)prev["hash"] == content
                       && !string.IsNullOrEmpty((string)prev["code"])
                ? (string)prev["code"] : (string)Invoke("NewCode");

            // Body and head are rendered now, while the look applied in Tick is on the preview;
            // either may be null, and CardArt then composes without it.
            var body = RenderBody(id);
            var head = RenderHead(id);

            if (src == null)
            {
                // No contact picture in the project: a 256 px head render is used as portrait.png
                // instead, which changes the manifest and hence finalHash.
                src = LookBridge.RenderHead(p, npc, 256, "cards", false);
                if (src != null)
                    item["portrait"] = "portrait.png";
            }

            var manifest = item.ToString(Formatting.None);
            // Hash of exactly what is packed; it feeds the basedOn test and the published image
            // name.
            var finalHash = (string)Invoke("ContentHash", manifest, src, layers);

            var remixOf = npc["personify"]?["remixOf"] as JObject;
            // Credit goes to the remixed card only if this export differs from it; re-exporting an
            // untouched remix gives basedOn = null.
            var basedOn = remixOf != null && (string)remixOf["contentHash"] != finalHash
                ? (string)remixOf["code"] : null;
            var creator = Creator(p);
            var credit = Credit(p, npc);
            // Card metadata packed beside the manifest. basedOn is null or {code, name} from the
            // remixOf block that Remix or RemixInstalled wrote.
            var card = new JObject
            {
                ["cardId"] = code,
                ["creator"] = creator,
                ["createdAt"] = DateTime.UtcNow.ToString("o"),
                ["editor"] = "Personify 2.4.1",
                ["basedOn"] = basedOn == null ? null
                    : new JObject { ["code"] = basedOn, ["name"] = (string)remixOf["name"] },
            };
            if (credit != null)
                card["credit"] = credit;

            // Name shown on the card and used in the file name; the NPC id stands in when the
            // manifest has no name.
            var name = (string)item["name"] ?? id;
            var role = RoleOf(item);
            // HeadSize is 0 when the head render failed, which is how CardArt learns there is no
            // head image.
            var png = CardArt.Compose(new CardArtInput
            {
                Name = name,
                Role = role,
                Code = code,
                Creator = creator,
                BasedOn = basedOn,
                OriginalBy = credit == null
                    ? null : CreditLine(credit),
                Body = body,
                Head = head,
                HeadSize = head == null ? 0 : HeadSize,
            });

            // The API packs the art PNG, manifest, card metadata, portrait and layer pictures into
            // the bytes written to disk.
            var packed = (byte[])Invoke("WriteCard", png, manifest, card.ToString(Formatting.None),
                src, layers);

            Directory.CreateDirectory(ExportDir);
            // File name is the sanitized name with spaces as dashes plus the code, e.g. name "Big
            // Bob" and code "K7Q2" give "Big-Bob-K7Q2.png" (assuming Sanitize keeps those
            // characters).
            var path = Path.Combine(ExportDir, Editor.Paths.Sanitize(name).Replace(' ', '-') + "-" + code + ".png");

            // the previous file under a DIFFERENT name (a renamed NPC) is
            // removed instead of orphaned
            if (prev != null)
            {
                var oldFile = (string)prev["file"];
                // Same file name means it is simply overwritten below; only a different name
                // (renamed NPC or new code) needs the delete.
                if (oldFile != null && oldFile != Path.GetFileName(path))
                {
                    var oldPath = Path.Combine(ExportDir, oldFile);
                    if (File.Exists(oldPath))
                    {
                        File.Delete(oldPath);
                        Core.Log.Msg($"[cards] '{id}': older card file {oldFile} replaced.");
                    }
                }
            }

            File.WriteAllBytes(path, packed);
            // The stored hash is the pre-render content hash from above, not finalHash, matching
            // the comparison made on the next export.
            index[key] = new JObject
            {
                ["code"] = code, ["hash"] = content,
                ["file"] = Path.GetFileName(path), ["name"] = name, ["role"] = role,
            };
            SaveIndex(index);

            // Card image name is the code plus the first eight characters of finalHash, so a
            // changed card under the same code gets a new image name; finalHash needs at least
            // eight characters.
            var url = "s1://card-" + code + "-" + finalHash.Substring(0, 8);
            EditorHost.PublishImage(url.Substring(5), packed);

            Core.Log.Msg($"[cards] '{id}' exported as card {code} to {path} ({packed.Length / 1024} KB, {layers.Count} layer picture(s), body {(body != null ? "rendered" : "missing")}, head {(head != null ? "rendered" : "missing")}).");

            // Same fields as the index entry plus path, url, size and basedOn, so the editor can
            // show the card without reading the index.
            return new JObject
            {
                ["ok"] = true, ["code"] = code, ["name"] = name, ["role"] = role,
                ["path"] = path, ["file"] = Path.GetFileName(path), ["url"] = url,
                ["sizeKb"] = packed.Length / 1024, ["basedOn"] = basedOn,
            };
        }

        /// <summary>
        /// packs the project's picture references into the card's layers/
        /// folder and rewrites the paths in the copy; a reference to a
        /// missing file keeps the NPC but leaves that layer off the card
        /// instead of breaking the install.
        /// </summary>
        private static void CollectLayers(PackProject p, JArray list,
            Dictionary<string, byte[]> into, string id)
        {
            // The list is edited in place on the deep copy: entries are renamed or removed, never
            // added.
            if (list == null) return;
            // Walks backwards so RemoveAt does not shift the entries not yet visited.
            for (var i = list.Count - 1; i >= 0; i--)
            {
                if (list[i] is not JObject layer || layer["file"] is not JValue fv)
                    continue;
                var rel = (string)fv;
                if (string.IsNullOrWhiteSpace(rel)) continue;

                var data = ReadProjectFile(p, rel, id, "layer picture");
                // An unreadable picture removes the whole layer entry, so the packed manifest
                // never points at a file the card lacks.
                if (data == null) { list.RemoveAt(i); continue; }

                // Only the stem of the project path is kept, so pictures from different project
                // folders can collide and get numbered suffixes from SafeLayerName.
                var file = SafeLayerName(Path.GetFileNameWithoutExtension(rel), into);
                into[file] = data;
                // In-card path; Remix maps the "layers/" prefix back to "sources/" when it
                // unpacks.
                layer["file"] = "layers/" + file;
            }
        }

        private static string SafeLayerName(string stem, Dictionary<string, byte[]> taken)
        {
            // ASCII letters, digits, '_' and '-' only, unique within the card
            var sb = new StringBuilder();
            // Example: "Face Paint (1)" becomes "Face_Paint__1_"; non-ASCII letters such as "é"
            // also become '_'.
            foreach (var ch in stem ?? "")
                sb.Append(ch < 128 && (char.IsLetterOrDigit(ch) || ch is '_' or '-') ? ch : '_');
            // Leading '_' and '-' are cut, so a stem made only of such characters, or an empty
            // one, falls back to "layer".
            var s = sb.ToString().TrimStart('_', '-');
            if (s.Length == 0) s = "layer";
            if (s.Length > 80) s = s[..80];

            var name = s + ".png";
            // Numbering starts at 2: a second "eye.png" becomes "eye-2.png", a third "eye-3.png";
            // the cut to 80 characters happens before the suffix.
            for (var i = 2; taken.ContainsKey(name); i++)
                name = s + "-" + i + ".png";
            return name;
        }

        private static byte[] ReadProjectFile(PackProject p, string rel, string id, string what)
        {
            try
            {
                // Project paths use '/'; GetFullPath resolves ".." segments so the check below
                // sees the real target.
                var full = Path.GetFullPath(Path.Combine(p.Dir, rel.Replace('/', Path.DirectorySeparatorChar)));
                // Any reference resolving outside the project folder is skipped, so a card can
                // only pack files from its own project.
                if (!IsUnder(full, p.Dir))
                {
                    Core.Log.Warning($"[cards] '{id}': {what} '{rel}' is outside the project - left off the card.");
                    return null;
                }
                if (!File.Exists(full))
                {
                    Core.Log.Warning($"[cards] '{id}': {what} '{rel}' is missing - left off the card.");
                    return null;
                }
                return File.ReadAllBytes(full);
            }
            catch (Exception e)
            {
                Core.Log.Warning($"[cards] '{id}': reading {what} '{rel}' failed ({e.Message}) - left off the card.");
                return null;
            }
        }

        private static bool IsUnder(string full, string dir)
        {
            // A trailing separator is appended so a sibling folder sharing the prefix fails, e.g.
            // "C:\proj2\a.png" is not under "C:\proj". The comparison ignores case.
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)) + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// First role block present wins in this order: dealer, supplier, police, customer; an NPC
        /// with none is "townsfolk".
        /// </summary>
        private static string RoleOf(JObject npc)
            => npc["dealer"] is JObject ? "dealer"
             : npc["supplier"] is JObject ? "supplier"
             : npc["police"] is JObject ? "police"
             : npc["customer"] is JObject ? "customer"
             : "townsfolk";

        /// <summary>
        /// who made the look: the NPC's own credit block, else the
        /// project's; a block without an author gives no credit.
        /// </summary>
        private static JObject Credit(PackProject p, JObject npc)
        {
            // The NPC's block replaces the project's block entirely; fields are not merged between
            // the two.
            var c = npc["personify"]?["credit"] as JObject
                    ?? p.Editor["credit"] as JObject;
            if (c == null) return null;

            var author = ((string)c["author"] ?? "").Trim();
            if (author.Length == 0)
            {
                Core.Log.Warning($"[cards] '{(string)npc["id"]}': the credit block has no author; the card carries no credit.");
                return null;
            }
            // Only author, source, url and license are copied, trimmed, and empty ones are
            // dropped, so the card carries no blank credit fields.
            var card = new JObject { ["author"] = author };
            foreach (var label in new[] { "source", "url", "license" })
            {
                var v = ((string)c[label] ?? "").Trim();
                if (v.Length > 0) card[label] = v;
            }
            return card;
        }

        /// <summary>
        /// Line printed on the card art, e.g. author "Ann" and source "Old Pack" give "Ann, Old
        /// Pack"; with no source it is just "Ann".
        /// </summary>
        private static string CreditLine(JObject credit)
        {
            var src = (string)credit["source"];
            return string.IsNullOrEmpty(src)
                ? (string)credit["author"]
                : (string)credit["author"] + ", " + src;
        }

        /// <summary>
        /// The creator of the card: the project's own author field, else the
        /// vault user name; null when neither is known.
        /// </summary>
        private static string Creator(PackProject p)
        {
            // A non-blank author in the project manifest always wins over the vault user name.
            var own = ((string)p.Manifest["author"] ?? "").Trim();
            if (own.Length > 0)
                return own;
            try
            {
                // Invoke throws when the API is missing and VaultState may return non-JSON; both
                // land in the catch and give no creator.
                var state = JObject.Parse((string)Invoke("VaultState"));
                return (string)state["userName"];
            }
            catch (Exception e)
            {
                Core.Log.Warning("[cards] reading the vault user for the creator line failed: " + e.Message);
                return null;
            }
        }

        // ------------------------------------------------------ render

        /// <summary>
        /// The whole body, orthographic: the half height of the view is
        /// 1.1 m above the feet; characters taller than the chart are drawn
        /// smaller so they still fit.
        /// </summary>
        private static byte[] RenderBody(string id)
        {
            // The body is framed from the avatar root, whose position is taken as the feet.
            var root = Editor.Preview.AvatarRoot();
            if (root == null)
            {
                Core.Log.Warning($"[cards] '{id}': no preview character for the body render.");
                return null;
            }
            // Orthographic half height in metres; the camera aims at 1.1 m above the feet, so the
            // default view spans the feet up to 2.2 m.
            var half = 1.1f;
            var feet = root.position;
            var head = Editor.Preview.HeadTransform();
            Core.Log.Msg($"[cards] '{id}': feet at {feet.y:0.00}, head bone {(head != null ? (head.position.y - feet.y).ToString("0.00") + " m above" : "missing")}.");
            if (head != null)
            {
                var bone = head.position.y - feet.y;
                // Example: a 1.8 m head bone gives 1.8 + 0.3 × 1.125 = 2.1375 m, above 2.1, so
                // half becomes 1.1 × 2.1375 / 2.1 ≈ 1.12. A 1.6 m bone gives 1.9 m and no scaling.
                var tall = bone + HeadAllowance * Math.Max(1f, bone / NormalHeadBone);
                if (tall > ChartFitMeters)
                {
                    half *= tall / ChartFitMeters;
                    Core.Log.Msg($"[cards] '{id}': about {tall:0.00} m tall, drawn at {ChartFitMeters / tall:0.00} of true scale to fit the chart.");
                }
            }
            // The camera sits 3 m in front along the facing direction; with an orthographic camera
            // the distance affects only clipping, not size.
            return Shoot(root, feet + Vector3.up * half, Editor.Preview.FacingDirection(), true,
                half, 3f, CardArt.ChartWidth, CardArt.ChartHeight, id, "body");
        }

        /// <summary>
        /// The close-up of the face: a square perspective shot aimed just
        /// above the head bone.
        /// </summary>
        private static byte[] RenderHead(string id)
        {
            var root = Editor.Preview.AvatarRoot();
            var head = Editor.Preview.HeadTransform();
            if (root == null || head == null)
            {
                Core.Log.Warning($"[cards] '{id}': no head bone for the mugshot.");
                return null;
            }
            // Perspective shot with a 22° field of view from 1.15 m, aimed 5 cm above the head
            // bone.
            return Shoot(root, head.position + Vector3.up * 0.05f, Editor.Preview.FacingDirection(), false,
                22f, 1.15f, HeadSize, HeadSize, id, "head");
        }

        /// <summary>
        /// Stops running blinks and puts every eyelid on its resting
        /// position before a shot.
        /// </summary>
        private static void RestEyes(Transform root, string id, string what)
        {
            // The true argument includes inactive children, so eyes on disabled objects are rested
            // as well.
            var eyes = root.GetComponentsInChildren<Eye>(true);
            if (eyes.Length == 0)
            {
                Core.Log.Warning($"[cards] '{id}': no eyes on the preview character, the {what} shows the lids as they are.");
                return;
            }
            var blinking = 0;
            foreach (var eye in eyes)
            {
                if (eye._isBlinking) blinking++;
                // Stopping the coroutines first keeps a running blink from moving the lid again
                // after it is set to rest.
                eye.StopEyeCoroutines();
                eye.SetEyelidPosition(eye._eyelidRestingPosition);
            }
            Core.Log.Msg($"[cards] '{id}': {eyes.Length} eyes on resting lids for the {what}, {blinking} stopped mid-blink.");
        }

        /// <summary>
        /// Renders one image of the preview character: the avatar goes on
        /// the camera-only layer and is photographed from the facing
        /// direction, rendered at twice the size on a transparent background
        /// and reduced. Lighting and layers are restored in any case.
        /// </summary>
        private static byte[] Shoot(Transform root, Vector3 target, Vector3 facing,
            bool ortho, float sizeOrFov, float distance, int width, int height,
            string id, string what)
        {
            // Every object whose layer is changed is recorded here so the finally block can put
            // each one back, even after an exception.
            var replaced = new List<(GameObject go, int layer)>();
            GameObject camGo = null;
            RenderTexture rt = null;
            Texture2D tex = null;

            var w = width * Supersample;
            var h = height * Supersample;

            // Ambient settings are global to the scene; they are saved here and restored in
            // finally.
            var ambient = RenderSettings.ambientMode;
            var ambientColor = RenderSettings.ambientLight;
            try
            {
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.62f, 0.62f, 0.64f);

                // Includes inactive children so nothing of the avatar keeps its old layer and gets
                // culled from the shot.
                foreach (var t in root.GetComponentsInChildren<Transform>(true))
                {
                    replaced.Add((t.gameObject, t.gameObject.layer));
                    t.gameObject.layer = RigLayer;
                }

                camGo = new GameObject("Personify_CardCam");
                var cam = camGo.AddComponent<Camera>();
                // Disabled so the camera draws only on the explicit Render call below, not every
                // frame.
                cam.enabled = false;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                // Sees only RigLayer, i.e. just the avatar moved there above.
                cam.cullingMask = 1 << RigLayer;
                cam.allowHDR = false;
                cam.allowMSAA = false;
                cam.orthographic = ortho;
                // One parameter serves both modes: orthographic half height in metres, or
                // perspective field of view in degrees.
                if (ortho) cam.orthographicSize = sizeOrFov; else cam.fieldOfView = sizeOrFov;
                cam.nearClipPlane = 0.05f;
                // Far plane 3 m past the target keeps the whole avatar inside the clip range.
                cam.farClipPlane = distance + 3f;
                // The camera stands in front of the character along facing and looks back along
                // -facing, so it sees the face.
                cam.transform.position = target + facing * distance;
                cam.transform.rotation = Quaternion.LookRotation(-facing, Vector3.up);

                // two soft lights so the face is clearly visible
                AddLight(camGo, facing, new Vector3(-0.55f, 0.45f, 0.15f), 1.0f, Color.white);
                AddLight(camGo, facing, new Vector3(0.7f, 0.15f, -0.5f), 0.4f, new Color(0.8f, 0.86f, 1f));

                // A 24-bit depth buffer so the avatar's parts occlude each other correctly;
                // smoothing comes from Supersample, not MSAA.
                rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32) { antiAliasing = 1 };
                cam.targetTexture = rt;
                cam.aspect = w / (float)h;

                // Eyelids are rested right before rendering so no shot catches a half-closed
                // blink.
                RestEyes(root, id, what);
                cam.Render();

                // ReadPixels reads from the active render texture, so rt is made active briefly
                // and the previous one put back.
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;

                var rgba = (byte[])tex.GetRawTextureData();
                // RGBA32 has four bytes per pixel; any other length would make Reduce index the
                // array wrongly, so the shot is dropped instead.
                if (rgba == null || rgba.Length != w * h * 4)
                {
                    Core.Log.Warning($"[cards] '{id}': the {what} render came back with {(rgba != null ? rgba.Length : 0)} bytes.");
                    return null;
                }
                // Returns raw RGBA at width × height, top row first, not encoded PNG.
                return Reduce(rgba, w, h, Supersample);
            }
            catch (Exception e)
            {
                Core.Log.Error($"[cards] '{id}': rendering the {what} failed ({e.GetType().Name}: {e.Message}).");
                return null;
            }
            finally
            {
                // Restoring here means lighting and layers come back on success, on a caught error
                // and on the early return above.
                RenderSettings.ambientMode = ambient;
                RenderSettings.ambientLight = ambientColor;
                foreach (var (go, layer) in replaced)
                {
                    // Each object is restored on its own so one failure does not leave the rest on
                    // RigLayer; objects destroyed meanwhile are skipped.
                    try { if (go != null) go.layer = layer; }
                    catch (Exception e)
                    {
                        Core.Log.Error($"[cards] putting a preview object back on layer {layer} failed: {e.Message}");
                    }
                }
                // The lights are children of camGo and go with it; deactivating first keeps the
                // camera and lights inert until Destroy takes effect.
                if (camGo != null) { camGo.SetActive(false); UnityEngine.Object.Destroy(camGo); }
                if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); }
                if (tex != null) UnityEngine.Object.Destroy(tex);
            }
        }

        private static void AddLight(GameObject parent, Vector3 view, Vector3 offset, float intensity, Color color)
        {
            // A light parented to the card camera, so it is removed with it and its direction
            // follows the camera view.
            var go = new GameObject("Personify_CardLight");
            go.transform.SetParent(parent.transform, false);
            var light = go.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = intensity;
            light.color = color;
            light.shadows = LightShadows.None;
            // The light points along -(view + offset), toward the character from roughly the
            // camera side; the offset tilts it to one side and up or down.
            go.transform.rotation = Quaternion.LookRotation(-(view + offset).normalized, Vector3.up);
        }

        /// <summary>
        /// Box-averages factor x factor blocks with alpha weighting and flips
        /// the rows (the render texture starts at the bottom).
        /// </summary>
        private static byte[] Reduce(byte[] src, int w, int h, int factor)
        {
            // Any remainder rows or columns are dropped; with Supersample 2 and even source sizes
            // there is none.
            var outW = w / factor;
            var outH = h / factor;
            var cells = factor * factor;
            var dst = new byte[outW * outH * 4];
            for (var y = 0; y < outH; y++)
            {
                for (var x = 0; x < outW; x++)
                {
                    int r = 0, g = 0, b = 0, a = 0;
                    for (var dy = 0; dy < factor; dy++)
                    {
                        // Start of row dy of the source block at (x, y); source rows run bottom to
                        // top as read from the render texture.
                        var row = ((y * factor + dy) * w + x * factor) * 4;
                        for (var dx = 0; dx < factor; dx++)
                        {
                            var s = row + dx * 4;
                            // Colours are weighted by alpha so transparent background pixels,
                            // cleared to (0,0,0,0), do not darken edge colours. Example: two
                            // opaque red and two transparent pixels give red 255.
                            int alpha = src[s + 3];
                            r += src[s] * alpha;
                            g += src[s + 1] * alpha;
                            b += src[s + 2] * alpha;
                            a += alpha;
                        }
                    }
                    // Output row outH - 1 - y flips the image so the first row is the top.
                    var o = ((outH - 1 - y) * outW + x) * 4;
                    if (a != 0)
                    {
                        dst[o] = (byte)(r / a);
                        dst[o + 1] = (byte)(g / a);
                        dst[o + 2] = (byte)(b / a);
                        // Alpha is the rounded block mean, e.g. two opaque and two clear pixels
                        // give (510 + 2) / 4 = 128. A fully clear block stays all zero.
                        dst[o + 3] = (byte)((a + cells / 2) / cells);
                    }
                }
            }
            return dst;
        }

        // ------------------------------------------------------ files

        internal static JArray Exports()
        {
            var list = new JArray();
            // No export folder yet means no cards: an empty list, not an error.
            if (!Directory.Exists(ExportDir))
                return list;

            // Index entries by file name, case-insensitive; if two entries name the same file the
            // first one wins.
            var byFile = LoadIndex().Properties()
                .Select(pr => pr.Value as JObject)
                .Where(o => o != null)
                .GroupBy(o => (string)o["file"] ?? "")
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Every PNG in the folder is listed, newest first. Files without an index entry get
            // the file name as name and null code and role.
            foreach (var fi in new DirectoryInfo(ExportDir).GetFiles("*.png").OrderByDescending(f => f.LastWriteTimeUtc))
            {
                byFile.TryGetValue(fi.Name, out var entry);
                var code = (string)entry?["code"];
                list.Add(new JObject
                {
                    ["file"] = fi.Name,
                    ["path"] = fi.FullName,
                    ["code"] = code,
                    ["name"] = (string)entry?["name"] ?? Path.GetFileNameWithoutExtension(fi.Name),
                    ["role"] = (string)entry?["role"],
                    ["sizeKb"] = fi.Length / 1024,
                    ["writtenAt"] = fi.LastWriteTimeUtc.ToString("o"),
                    ["url"] = PublishFile(fi),
                });
            }
            return list;
        }

        private static string PublishFile(FileInfo fi)
        {
            // Image name from the path plus write time, so an overwritten file gets a new name and
            // the cached image is not reused.
            var name = "cardfile-" + Fnv(fi.FullName + "|" + fi.LastWriteTimeUtc.Ticks);
            if (Thumbs.Contains(name))
                return "s1://" + name;
            try
            {
                EditorHost.PublishImage(name, File.ReadAllBytes(fi.FullName));
                Thumbs.Add(name);
                return "s1://" + name;
            }
            catch (Exception e)
            {
                Core.Log.Warning("[cards] showing " + fi.Name + " failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Passes the API's JSON answer through; a missing API throws from Invoke to the caller.
        /// </summary>
        internal static JToken Installed()
            => Parse((string)Invoke("List"), "installed cards");

        internal static JToken Remove(string code)
        {
            // The API reports whether the card existed; pendingRestart is asked again afterwards
            // so the editor can tell a restart is due.
            var removed = (bool)Invoke("Remove", code);
            Core.Log.Msg($"[cards] removing installed card {code}: {(removed ? "done" : "no such card")}.");
            return new JObject { ["ok"] = removed, ["pendingRestart"] = (bool)Invoke("PendingRestart") };
        }

        internal static JToken ImportFile(string path)
        {
            var full = Path.GetFullPath(path ?? "");
            var importDir = (string)Invoke("ImportFolder");
            // Only files inside the export folder or the API's import folder may be imported; a
            // null or empty import folder leaves just the export folder.
            if (!(IsUnder(full, ExportDir)
                  || (!string.IsNullOrEmpty(importDir) && IsUnder(full, importDir))))
            {
                Core.Log.Warning("[cards] import of " + full + " refused: not in a card folder.");
                return Calls.Fail("not_allowed");
            }
            return Parse((string)Invoke("ImportFile", full), "card import");
        }

        internal static JObject Folders()
            => new JObject
            {
                ["exports"] = ExportDir,
                ["import"] = (string)Invoke("ImportFolder"),
                ["pendingRestart"] = (bool)Invoke("PendingRestart"),
            };

        internal static JObject OpenFolder(string which)
        {
            // Any value other than "import" opens the export folder.
            var dir = which == "import" ? (string)Invoke("ImportFolder") : ExportDir;
            if (string.IsNullOrEmpty(dir))
                return Calls.Fail("no_folder");
            Directory.CreateDirectory(dir);
            // The folder is turned into a file URI so OpenURL shows it in the system file browser;
            // CreateDirectory above makes sure it exists.
            Application.OpenURL(new Uri(dir).AbsoluteUri);
            Core.Log.Msg("[cards] opened " + dir + " in the file browser.");
            return new JObject { ["ok"] = true, ["path"] = dir };
        }

        // ------------------------------------------------------ remix

        internal static JObject Remix(string path)
        {
            byte[] data;
            try
            {
                data = File.ReadAllBytes(path);
            }
            catch (Exception e)
            {
                Core.Log.Warning("[cards] remix: reading " + path + " failed: " + e.Message);
                return Calls.Fail("read_failed");
            }

            // ReadCard answers JSON with ok, npc, meta, portrait and layers (base64), contentHash
            // and, on failure, message.
            var read = Parse((string)Invoke("ReadCard", data), "card read") as JObject;
            if (read == null || !((bool?)read["ok"]).GetValueOrDefault())
            {
                Core.Log.Warning($"[cards] remix: {path} is not a card ({(string)read?["message"]}).");
                var fail = Calls.Fail("not_a_card");
                fail["text"] = (string)read?["message"];
                return fail;
            }

            var npc = (JObject)read["npc"];
            var meta = read["meta"] as JObject;
            var name = (string)npc["name"] ?? "Card NPC";
            var project = ProjectFiles.Create(name, null);
            if (project == null)
                return Calls.Fail("create_failed");

            var id = (string)npc["id"] ?? "npc";
            // The contact picture is written under the card's own NPC id, which the remix keeps
            // unchanged.
            if (read["portrait"] is JValue pv && (string)pv is { Length: > 0 } portrait)
            {
                Write(project, "portraits/" + id + ".png", Convert.FromBase64String(portrait));
                npc["portrait"] = "portraits/" + id + ".png";
            }
            else
                npc.Remove("portrait");

            // Layer pictures go to sources/ under the name the card packed them with; Write
            // refuses names that resolve outside the project.
            if (read["layers"] is JObject layers)
            {
                foreach (var prop in layers.Properties())
                    Write(project, "sources/" + prop.Name, Convert.FromBase64String((string)prop.Value));
            }

            foreach (var listName in new[] { "faceLayers", "bodyLayers" })
            {
                if (npc["appearance"]?[listName] is not JArray list)
                    continue;
                foreach (var layer in list.OfType<JObject>())
                {
                    var file = (string)layer["file"];
                    // Rewrites "layers/x" to "sources/x" (7 characters cut), matching where the
                    // files were just written; other paths are kept.
                    if (file != null && file.StartsWith("layers/", StringComparison.Ordinal))
                        layer["file"] = "sources/" + file.Substring(7);
                }
            }

            // remixOf lets a later export compare its hash with the card's contentHash and credit
            // this card as basedOn only when something changed.
            var block = PackProject.EditorBlock(npc);
            block["remixOf"] = new JObject
            {
                ["code"] = (string)meta?["cardId"],
                ["contentHash"] = (string)read["contentHash"],
                ["name"] = name,
            };
            if (meta?["credit"] is JObject credit)
                block["credit"] = credit.DeepClone();

            ((JArray)project.Manifest["npcs"]).Add(npc);
            if (!ProjectFiles.Save(project, false, false))
                return Calls.Fail("create_failed");

            Core.Log.Msg($"[cards] remix of card {(string)meta?["cardId"]} ('{name}') started as project '{project.Folder}'.");
            return new JObject { ["ok"] = true, ["folder"] = project.Folder };
        }

        internal static JObject RemixInstalled(string code)
        {
            code = (code ?? "").Trim();
            // Codes of letters and digits only, since the code is also used as a folder name under
            // packDir below.
            if (code.Length == 0 || !code.All(char.IsLetterOrDigit))
            {
                Core.Log.Warning("[cards] remix of installed card '" + code + "' refused: not a card code.");
                return Calls.Fail("not_a_card");
            }

            var packDir = Path.Combine(GameData.PacksRoot, "Cards");
            var manifestPath = Path.Combine(packDir, "manifest.json");
            JObject manifest;
            try
            {
                manifest = JObject.Parse(File.ReadAllText(manifestPath));
            }
            catch (Exception e)
            {
                Core.Log.Warning($"[cards] remix of installed card {code}: reading {manifestPath} failed: {e.Message}");
                return Calls.Fail("read_failed");
            }

            // The installed NPC is found by its card extension's code, compared
            // case-insensitively.
            var found = (manifest["npcs"] as JArray)?.OfType<JObject>().FirstOrDefault(o =>
                string.Equals((string)o["extensions"]?["card"]?["code"], code, StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                Core.Log.Warning($"[cards] remix of installed card {code}: no NPC with that card code in {manifestPath}.");
                return Calls.Fail("not_a_card");
            }

            var npc = (JObject)found.DeepClone();
            // found matched on extensions.card.code, so extensions is an object here and the casts
            // below hold.
            var contentHash = (string)(npc["extensions"]?["card"] as JObject)?["contentHash"];
            ((JObject)npc["extensions"]).Remove("card");
            if (!((JObject)npc["extensions"]).HasValues)
                npc.Remove("extensions");
            // Install-only data is stripped so the copy starts as a fresh project NPC.
            npc.Remove("saveId");

            var name = (string)npc["name"] ?? "Card NPC";
            var project = ProjectFiles.Create(name, null);
            if (project == null)
                return Calls.Fail("create_failed");

            // Unlike Remix, the NPC gets a new id that is free within the new project.
            var id = NpcFactory.FreeId(project, name);
            npc["id"] = id;
            var cardDir = Path.GetFullPath(Path.Combine(packDir, code));

            // Reads a file named by the installed manifest, only from inside this card's own
            // folder; anything else, or a read error, returns null.
            byte[] ReadCardFile(string rel, string what)
            {
                var full = Path.GetFullPath(Path.Combine(packDir, rel.Replace('/', Path.DirectorySeparatorChar)));
                // The trailing separator makes a folder such as "<code>X" fail the check, like
                // IsUnder does.
                if (!full.StartsWith(cardDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    Core.Log.Warning($"[cards] remix of installed card {code}: {what} '{rel}' is outside the card folder - left out.");
                    return null;
                }
                try
                {
                    return File.ReadAllBytes(full);
                }
                catch (Exception e)
                {
                    Core.Log.Warning($"[cards] remix of installed card {code}: reading {what} '{rel}' failed: {e.Message} - left out.");
                    return null;
                }
            }

            var portrait = (string)npc["portrait"];
            var picture = string.IsNullOrEmpty(portrait) ? null : ReadCardFile(portrait, "contact picture");
            if (picture != null)
            {
                Write(project, "portraits/" + id + ".png", picture);
                npc["portrait"] = "portraits/" + id + ".png";
            }
            else
                npc.Remove("portrait");

            var copied = 0;
            foreach (var listName in new[] { "faceLayers", "bodyLayers" })
            {
                if (npc["appearance"]?[listName] is not JArray list)
                    continue;
                for (var i = list.Count - 1; i >= 0; i--)
                {
                    if (list[i] is not JObject layer)
                        continue;
                    var file = (string)layer["file"];
                    if (string.IsNullOrEmpty(file))
                        continue;
                    var data = ReadCardFile(file, "layer picture");
                    if (data == null)
                    {
                        list.RemoveAt(i);
                        continue;
                    }
                    // Only the file name is kept, so layers land flat in sources/ whatever folder
                    // they came from.
                    var rel = "sources/" + Path.GetFileName(file);
                    Write(project, rel, data);
                    layer["file"] = rel;
                    copied++;
                }
            }

            // Records the installed code and the stored content hash so a later export can decide
            // on a basedOn credit.
            PackProject.EditorBlock(npc)["remixOf"] = new JObject
            {
                ["code"] = code,
                ["contentHash"] = contentHash,
                ["name"] = name,
            };
            ((JArray)project.Manifest["npcs"]).Add(npc);
            if (!ProjectFiles.Save(project, false, false))
                return Calls.Fail("create_failed");

            Core.Log.Msg($"[cards] remix of installed card {code} ('{name}') started as project '{project.Folder}' (npc {id}, {copied} layer picture(s)).");
            return new JObject { ["ok"] = true, ["folder"] = project.Folder };
        }

        private static void Write(PackProject p, string rel, byte[] data)
        {
            // Every write of this class into a project passes this check, so card data cannot
            // place files outside the project folder.
            var full = Path.GetFullPath(Path.Combine(p.Dir, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!IsUnder(full, p.Dir))
            {
                Core.Log.Warning($"[cards] '{rel}' is outside the project '{p.Folder}' - not written.");
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllBytes(full, data);
        }

        // ------------------------------------------------------ vault

        internal static JToken VaultState()
            => Parse((string)Invoke("VaultState"), "vault state");

        internal static JObject VaultConnect()
        {
            string handledCode = null;
            // The callback can be called several times while the connection waits; each answer is
            // emitted as "vault.connect".
            Invoke("VaultConnect", new Action<string>(s =>
            {
                var answer = Parse(s, "vault connect");
                if (answer is JObject o && (string)o["state"] == "waiting")
                {
                    var userCode = (string)o["userCode"];
                    // The clipboard and browser are handled once per user code, not on every
                    // repeated waiting answer.
                    if (userCode != null && userCode != handledCode)
                    {
                        handledCode = userCode;
                        OpenVerifyPage(userCode, (string)o["verifyUrl"]);
                    }
                }
                EditorHost.Emit("vault.connect", answer);
            }));
            return new JObject { ["ok"] = true, ["pending"] = true };
        }

        private static void OpenVerifyPage(string code, string url)
        {
            try
            {
                GUIUtility.systemCopyBuffer = code;
                Core.Log.Msg("[cards] vault code " + code + " copied to the clipboard.");
            }
            catch (Exception e)
            {
                Core.Log.Warning("[cards] vault code not copied (" + e.Message + "); the dialog shows it.");
            }
            if (string.IsNullOrEmpty(url))
            {
                Core.Log.Warning("[cards] vault connect has no verify address to open.");
                return;
            }
            try
            {
                Application.OpenURL(url);
                Core.Log.Msg("[cards] opened " + url + " in the browser.");
            }
            catch (Exception e)
            {
                Core.Log.Warning($"[cards] opening {url} failed ({e.Message}); the dialog shows the address.");
            }
        }

        internal static JObject VaultDisconnect()
        {
            // The callback ignores its flag and emits a fresh state read from the API.
            Invoke("VaultDisconnect", new Action<bool>(ok => EditorHost.Emit("vault.state", VaultState())));
            return new JObject { ["ok"] = true, ["pending"] = true };
        }

        internal static JObject VaultGet(string reqId, string path)
        {
            // Only paths under /api/v1/ are forwarded, so the editor cannot reach arbitrary
            // addresses through this call.
            if (string.IsNullOrEmpty(path) || !path.StartsWith("/api/v1/", StringComparison.Ordinal))
            {
                Core.Log.Warning("[cards] vault path '" + path + "' refused.");
                return Calls.Fail("bad_path");
            }
            Invoke("VaultGet", path, new Action<bool, string>((ok, body) =>
            {
                // A successful body is parsed as JSON when it can be; a failed or unparsable one
                // goes out as the raw string.
                JToken reply = body;
                if (ok)
                {
                    try { reply = JToken.Parse(body); }
                    catch (JsonException e)
                    {
                        Core.Log.Warning("[cards] vault answer for " + path + " is not JSON: " + e.Message);
                    }
                }
                EditorHost.Emit("vault.reply", new JObject { ["id"] = reqId, ["ok"] = ok, ["body"] = reply });
            }));
            return new JObject { ["ok"] = true, ["pending"] = true };
        }

        internal static JObject VaultInstall(string reqId, string code)
        {
            // The reply always has ok = true; success or failure of the install is inside the
            // parsed body.
            Invoke("VaultInstall", code, new Action<string>(r =>
                EditorHost.Emit("vault.reply", new JObject { ["id"] = reqId, ["ok"] = true, ["body"] = Parse(r, "vault install") })));
            return new JObject { ["ok"] = true, ["pending"] = true };
        }

        internal static JObject VaultUpload(string reqId, string file)
        {
            // GetFileName strips any folders, so only cards directly inside the export folder can
            // be uploaded.
            var full = Path.GetFullPath(Path.Combine(ExportDir, Path.GetFileName(file ?? "")));
            if (!File.Exists(full))
            {
                Core.Log.Warning("[cards] upload refused: " + full + " does not exist.");
                return Calls.Fail("not_found");
            }
            var data = File.ReadAllBytes(full);
            Invoke("VaultUpload", data, new Action<string>(r =>
                EditorHost.Emit("vault.reply", new JObject { ["id"] = reqId, ["ok"] = true, ["body"] = Parse(r, "vault upload") })));
            Core.Log.Msg($"[cards] uploading {Path.GetFileName(full)} ({data.Length / 1024} KB) to the vault.");
            return new JObject { ["ok"] = true, ["pending"] = true };
        }

        internal static JObject VaultThumb(string code)
        {
            // Codes of at most 16 letters or digits only, since the code becomes part of both a
            // URL and an image name.
            if (string.IsNullOrEmpty(code) || code.Length > 16 || !code.All(char.IsLetterOrDigit))
                return Calls.Fail("bad_code");

            var name = "vault-" + code;
            if (Thumbs.Contains(name))
                return new JObject { ["ok"] = true, ["url"] = "s1://" + name };

            var baseUrl = (string)(VaultState() as JObject)?["baseUrl"];
            if (string.IsNullOrEmpty(baseUrl))
                return Calls.Fail("no_vault");

            var url = baseUrl.TrimEnd('/') + "/c/" + code + "/thumb.png";
            // The download runs on a worker thread; the call returns "pending" at once and the
            // result comes as a "vault.thumb" event.
            Task.Run(async () =>
            {
                byte[] png = null;
                string error = null;
                try
                {
                    using (var res = await Http.GetAsync(url).ConfigureAwait(false))
                    {
                        if (res.IsSuccessStatusCode)
                            png = await res.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        else
                            error = "HTTP " + (int)res.StatusCode;
                    }
                }
                catch (Exception e)
                {
                    error = e.GetType().Name + ": " + e.Message;
                }

                // Publishing and emitting are queued for the main thread; Tick runs this on a
                // later frame. A failed fetch is not cached, so a later call tries again.
                MainThread.Enqueue(() =>
                {
                    if (png == null)
                    {
                        Core.Log.Warning($"[cards] vault picture {url} failed ({error}).");
                        EditorHost.Emit("vault.thumb", new JObject { ["code"] = code, ["url"] = null });
                        return;
                    }
                    EditorHost.PublishImage(name, png);
                    Thumbs.Add(name);
                    EditorHost.Emit("vault.thumb", new JObject { ["code"] = code, ["url"] = "s1://" + name });
                });
            });
            return new JObject { ["ok"] = true, ["pending"] = true };
        }

        // ------------------------------------------------------ plumbing

        private static MethodInfo Method(string name)
        {
            // Only non-null cached methods short-circuit; a cached null falls through to a fresh
            // lookup.
            if (Methods.TryGetValue(name, out var m) && m != null)
                return m;
            m = GameData.PersonnelMethod(Api, name);
            Methods[name] = m;
            return m;
        }

        /// <summary>
        /// Throws InvalidOperationException when the method is missing; exceptions from the API
        /// itself come wrapped in TargetInvocationException.
        /// </summary>
        private static object Invoke(string name, params object[] args)
            => (Method(name) ?? throw new InvalidOperationException(
                    "Personnel 2.4 or newer is needed for cards (" + name + " is missing)."))
                .Invoke(null, args);

        /// <summary>
        /// Empty or non-JSON answers become {ok: false, error} objects instead of exceptions, so
        /// callers can always pass the result on.
        /// </summary>
        private static JToken Parse(string json, string what)
        {
            if (string.IsNullOrEmpty(json))
            {
                Core.Log.Warning("[cards] " + what + ": Personnel answered nothing.");
                return new JObject { ["ok"] = false, ["error"] = "empty" };
            }
            try
            {
                return JToken.Parse(json);
            }
            catch (JsonException e)
            {
                Core.Log.Error($"[cards] {what}: Personnel's answer is not JSON ({e.Message}).");
                return new JObject { ["ok"] = false, ["error"] = "bad_answer" };
            }
        }

        private static JObject LoadIndex()
        {
            try
            {
                // A missing or unreadable index gives an empty one, so every NPC then gets a new
                // code on its next export.
                return File.Exists(IndexFile) ? JObject.Parse(File.ReadAllText(IndexFile)) : new JObject();
            }
            catch (Exception e)
            {
                Core.Log.Warning($"[cards] {IndexFile} is unreadable ({e.Message}); card codes start fresh.");
                return new JObject();
            }
        }

        private static void SaveIndex(JObject index)
        {
            Directory.CreateDirectory(ExportDir);
            ProjectFiles.WriteAtomic(IndexFile, index.ToString(Formatting.Indented));
        }

        /// <summary>
        /// FNV-1a over the UTF-8 bytes (xor, then multiply), printed as eight hex digits; it only
        /// needs to give distinct image names, not security.
        /// </summary>
        private static string Fnv(string s)
        {
            var hash = 2166136261u;
            foreach (var b in Encoding.UTF8.GetBytes(s))
            {
                hash ^= b;
                hash *= 16777619u;
            }
            return hash.ToString("x8");
        }
    }
}
