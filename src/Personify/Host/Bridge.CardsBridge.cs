/*
 * Exports an NPC from a pack project as a card picture and also lists, imports, removes and
 * remixes cards and talks to an online vault, all through methods of the Personnel assembly found
 * by reflection. StartExport only records a job; each Tick call advances it by posing the preview
 * character, waiting a few frames, then running Export, which builds the card data, renders body
 * and head shots with a private camera, composes the art and has Personnel write the PNG. An index
 * file in the export folder maps project folder and NPC id to the last code, content hash and file
 * name, so an unchanged NPC keeps its code and a renamed card replaces its older file. Vault calls
 * answer through callbacks that emit editor events, and thumbnail downloads run on the thread pool
 * and hand their results to Tick through a queue drained on the main thread. One export runs at a
 * time, held in the shared _job field.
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
using Il2CppScheduleOne.AvatarFramework;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Personify.Cards;
using Personify.Editor;
using Personify.Project;
using UnityEngine;
using UnityEngine.Rendering;

namespace Personify.Host
{
    // Cards talks to the Personnel assembly by reflection. There is no
    // compile reference to Personnel, so the editor reports a missing
    // Personnel 2.4 as a plain failure instead of breaking on a method that
    // is not there.
    //
    // Card export is one frame-stepped job. The preview character is posed
    // with the NPC's look and given a few frames to settle. Then the body
    // and the head are rendered, the card is composed, and Personnel writes
    // it with the NPC data packed in.
    internal static class CardsBridge
    {
        /// <summary>
        /// Fully qualified type name passed to GameData.PersonnelMethod; every reflected call in
        /// this class is resolved against it.
        /// </summary>
        private const string Api = "Personnel.Cards.CardsApi";

        // The preview character is moved onto this layer while the card
        // cameras draw it, so the cameras see nothing else.
        private const int RigLayer = 20;
        /// <summary>
        /// Tick calls counted from the one that poses the preview: the look is applied on the first
        /// call and the export runs on the fourth, leaving three frames for the character to
        /// settle.
        /// </summary>
        private const int SettleFrames = 4;

        // The mugshot's square size in pixels.
        private const int HeadSize = 292;

        // The character height the body chart shows at true scale.
        private const float ChartFitMeters = 2.1f;

        // Room above the head bone for the head itself, scaled up for a head
        // bone higher than usual.
        private const float HeadAllowance = 0.3f;
        /// <summary>
        /// Head bone height, in metres above the feet, up to which the head allowance is used
        /// unscaled; above it RenderBody grows the allowance in proportion.
        /// </summary>
        private const float NormalHeadBone = 1.6f;

        /// <summary>
        /// Both shots render at twice their output width and height and Reduce averages each 2 by 2
        /// block back down, so a 780 by 900 body shot is drawn at 1560 by 1800.
        /// </summary>
        private const int Supersample = 2;

        /// <summary>
        /// The one export in progress, or null; set by StartExport, cleared by Done, and read by
        /// Tick, Busy and CurrentNpc.
        /// </summary>
        private static Job? _job;

        internal static string ExportDir => Path.Combine(Paths.Root, "Cards");
        /// <summary>
        /// Maps "projectFolder/npcId" to the code, hash, file name, display name and role of that
        /// NPC's last export.
        /// </summary>
        private static string IndexFile => Path.Combine(ExportDir, "index.json");
        /// <summary>
        /// True from StartExport until Done has emitted the result.
        /// </summary>
        internal static bool Busy => _job != null;
        /// <summary>
        /// Looked up from the project on each read, so it is null once the job ends or after the
        /// NPC is removed mid-export.
        /// </summary>
        internal static JObject? CurrentNpc => _job?.Project.FindNpc(_job.NpcId);

        // ----------------------------------------------------------
        // Export
        // ----------------------------------------------------------

        internal static JObject StartExport(PackProject p, string npcId)
        {
            // A second export is refused rather than queued; the first keeps running.
            if (_job != null)
            {
                Core.Log.Warning($"[cards] export of '{npcId}' refused: '{_job.NpcId}' is still exporting.");
                return Calls.Fail("card_busy");
            }

            // Checks the project's own NPC list; Export later also needs the NPC in the install
            // manifest.
            if (p.FindNpc(npcId) == null)
            {
                Core.Log.Warning($"[cards] export refused: no NPC '{npcId}' in '{p.Folder}'.");
                return Calls.Fail("npc_not_found");
            }

            // Probes for WriteCard up front so a missing Personnel fails here with a plain error
            // instead of after several frames of posing and rendering.
            if (Method("WriteCard") == null)
                return Calls.Fail("personnel_missing");

            // Frames starts at zero, which makes the first Tick apply the look.
            _job = new Job { Project = p, NpcId = npcId };
            Core.Log.Msg($"[cards] exporting '{npcId}' from '{p.Folder}'.");

            // Only acceptance is reported here; the outcome arrives later as a cards.exported
            // event from Done.
            return new JObject
            {
                ["ok"] = true,
                ["pending"] = true
            };
        }

        /// <summary>
        /// Each call first drains the vault queue, then advances the export job by one step.
        /// </summary>
        internal static void Tick()
        {
            // Replies the vault delivered off the main thread.
            while (MainThread.TryDequeue(out Action? answer))
            {
                // Each queued action is isolated so one failing reply does not stop the rest of
                // the queue.
                try { answer(); }
                catch (Exception ex) { Core.Log.Error($"[cards] a vault answer failed on the main thread ({ex.GetType().Name}: {ex.Message})."); }
            }

            // While Faces is rendering, the job neither poses nor draws the preview character, and
            // its frame count does not advance.
            if (_job == null || Faces.Rendering)
                return;

            // A local copy of the job, so Done can clear the field while this call still uses the
            // job.
            Job job = _job;
            JObject? npc = job.Project.FindNpc(job.NpcId);

            if (npc == null)
            {
                Core.Log.Warning($"[cards] '{job.NpcId}' was removed while exporting.");
                Done(job, Calls.Fail("npc_not_found"));
                return;
            }

            // Frames is zero only on the first step, so the look is applied once per job; a failed
            // apply ends the job at once.
            if (job.Frames == 0 && !LookBridge.Apply(job.Project, npc))
            {
                Core.Log.Warning($"[cards] '{job.NpcId}': the preview character is not available.");
                Done(job, Calls.Fail("preview_unavailable"));
                return;
            }

            // Counts this step; the export runs once the count reaches SettleFrames.
            if (++job.Frames < SettleFrames)
                return;

            JObject result;

            try
            {
                result = Export(job.Project, npc);
            }
            catch (Exception ex)
            {
                Core.Log.Error($"[cards] exporting '{job.NpcId}' failed: {ex}");
                result = Calls.Fail("card_failed");
                // Reflection wraps Personnel's exceptions in TargetInvocationException, so the
                // inner message is preferred as the text shown to the user.
                result["text"] = ex is TargetInvocationException tie ? tie.InnerException?.Message ?? ex.Message : ex.Message;
            }

            Done(job, result);
        }

        private static void Done(Job job, JObject result)
        {
            // Cleared before the event is emitted, so a listener reacting to cards.exported can
            // start the next export straight away.
            _job = null;
            result["npcId"] = job.NpcId;
            EditorHost.Emit("cards.exported", result);
            // Runs after success and failure alike, since the job posed the preview with the
            // exported NPC's look.
            EditorHost.ReapplyPreview();
        }

        /// <summary>
        /// Builds the card from the NPC as it appears in the install manifest, not from the
        /// project's own entry; the renders are taken from the preview character as Tick posed it.
        /// Returns either the success object or a Calls.Fail result.
        /// </summary>
        private static JObject Export(PackProject p, JObject npc)
        {
            string npcId = (string)npc["id"]!;
            JArray? npcs = p.InstallManifest()["npcs"] as JArray;
            // Matched by id; an NPC missing from the install manifest cannot be exported even
            // though the project has it.
            JObject? merged = npcs?.OfType<JObject>().FirstOrDefault(o => (string?)o["id"] == npcId);

            if (merged == null)
            {
                Core.Log.Warning($"[cards] '{npcId}' is not in the install manifest.");
                return Calls.Fail("npc_not_found");
            }

            // Copied because the steps below strip and rewrite fields; the manifest's own object
            // stays untouched.
            merged = (JObject)merged.DeepClone();

            var layers = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            // Face and body layers fill one map, so layer picture names stay unique across both
            // lists.
            CollectLayers(p, merged["appearance"]?["faceLayers"] as JArray, layers, npcId);
            CollectLayers(p, merged["appearance"]?["bodyLayers"] as JArray, layers, npcId);

            // A card carries one NPC: connections to other NPCs are left out.
            if (merged["relationships"] is JObject rel && rel.Remove("connections"))
                Core.Log.Msg($"[cards] '{npcId}': relationship connections left out (a card carries one NPC).");

            // Any card block among the extensions is dropped so the card does not carry it along.
            if (merged["extensions"] is JObject extensions)
                extensions.Remove("card");

            byte[]? portrait = null;
            // In the project this is a project-relative path; inside the card it becomes the fixed
            // entry name portrait.png, or disappears when the file cannot be read.
            string? portraitRel = (string?)merged["portrait"];

            if (!string.IsNullOrWhiteSpace(portraitRel))
                portrait = ReadProjectFile(p, portraitRel!, npcId, "contact picture");

            if (portrait != null)
                merged["portrait"] = "portrait.png";
            else
                merged.Remove("portrait");

            string compactJson = merged.ToString(Formatting.None);
            string hashAt = (string)Invoke("ContentHash", compactJson, portrait!, layers)!;

            JObject index = LoadIndex();
            string indexKey = p.Folder + "/" + npcId;
            JObject? known = index[indexKey] as JObject;
            // The stored code is reused only when the hash matches and the stored code is not
            // empty; otherwise Personnel mints a new one. Example: re-exporting an unchanged NPC
            // keeps its code, while any edit to its data, portrait or layer pictures gives a new
            // code.
            string code = known != null && (string?)known["hash"] == hashAt && !string.IsNullOrEmpty((string?)known["code"])
                ? (string)known["code"]!
                : (string)Invoke("NewCode")!;

            // Both renders draw the preview character as posed by Tick; either may come back null,
            // and the card is still composed without it.
            byte[]? body = RenderBody(npcId);
            byte[]? head = RenderHead(npcId);

            // No stored contact picture: a 256-pixel head render stands in.
            if (portrait == null)
            {
                // Tried only when the project has no readable portrait; if this fails too, the
                // card carries no portrait.
                portrait = LookBridge.RenderHead(p, npc, 256, "cards", light: false);

                if (portrait != null)
                    merged["portrait"] = "portrait.png";
            }

            string cardJson = merged.ToString(Formatting.None);
            string hashFull = (string)Invoke("ContentHash", cardJson, portrait!, layers)!;

            // A remix names its source card only while it still differs from it.
            JObject? basedOn = npc["personify"]?["remixOf"] as JObject;
            // Example: a remix exported without changes hashes equal to its recorded contentHash,
            // so basedOnCode is null and the card names no source; after any edit the hashes
            // differ and the source code is named. A remixOf without a contentHash also counts as
            // different.
            string? basedOnCode = basedOn != null && (string?)basedOn["contentHash"] != hashFull
                ? (string?)basedOn["code"]
                : null;

            string? creator = Creator(p);
            JObject? credit = Credit(p, npc);

            // The card id and the code are the same string.
            string cardId = code;

            var meta = new JObject
            {
                ["cardId"] = cardId,
                ["creator"] = creator,
                ["createdAt"] = DateTime.UtcNow.ToString("o"),
                ["editor"] = "Personify 2.1.3",
                ["basedOn"] = basedOnCode == null ? null : new JObject
                {
                    ["code"] = basedOnCode,
                    ["name"] = (string?)basedOn!["name"]
                }
            };

            if (credit != null)
                meta["credit"] = credit;

            string displayName = (string?)merged["name"] ?? npcId;
            string role = RoleOf(merged);

            // HeadSize 0 tells the composer there is no mugshot; a missing body render is passed
            // as null.
            byte[] unframed = CardArt.Compose(new CardArtInput
            {
                Name = displayName,
                Role = role,
                Code = code,
                Creator = creator,
                BasedOn = basedOnCode,
                OriginalBy = credit == null ? null : CreditLine(credit),
                Body = body,
                Head = head,
                HeadSize = head == null ? 0 : HeadSize
            });

            // Personnel receives the art plus the card data, meta, portrait and layer pictures and
            // returns the finished PNG bytes.
            byte[] png = (byte[])Invoke("WriteCard", unframed, cardJson, meta.ToString(Formatting.None), portrait!, layers)!;

            Directory.CreateDirectory(ExportDir);
            // Example: display name "Big Al" with code AB12 gives Big-Al-AB12.png, provided
            // Paths.Sanitize leaves those characters alone.
            string path = Path.Combine(ExportDir, Paths.Sanitize(displayName).Replace(' ', '-') + "-" + cardId + ".png");

            // A re-export under another name or code replaces the older file.
            if (known != null)
            {
                string? previous = (string?)known["file"];

                // Nothing is deleted when the file name is unchanged, because the write below
                // overwrites that file.
                if (previous != null && previous != Path.GetFileName(path))
                {
                    string old = Path.Combine(ExportDir, previous);

                    if (File.Exists(old))
                    {
                        File.Delete(old);
                        Core.Log.Msg($"[cards] '{npcId}': older card file {previous} replaced.");
                    }
                }
            }

            File.WriteAllBytes(path, png);

            // hashAt is stored, not hashFull, because that is what the next export compares
            // against.
            index[indexKey] = new JObject
            {
                ["code"] = code,
                ["hash"] = hashAt,
                ["file"] = Path.GetFileName(path),
                ["name"] = displayName,
                ["role"] = role
            };
            SaveIndex(index);

            // The last part is the first eight characters of the full hash, so a changed card gets
            // a new image URL even when its code is kept.
            string url = "s1://card-" + code + "-" + hashFull[..8];
            EditorHost.PublishImage(url[5..], png);

            Core.Log.Msg($"[cards] '{npcId}' exported as card {code} to {path} ({png.Length / 1024} KB, {layers.Count} layer picture(s), body {(body != null ? "rendered" : "missing")}, head {(head != null ? "rendered" : "missing")}).");

            return new JObject
            {
                ["ok"] = true,
                ["code"] = code,
                ["name"] = displayName,
                ["role"] = role,
                ["path"] = path,
                ["file"] = Path.GetFileName(path),
                ["url"] = url,
                ["sizeKb"] = png.Length / 1024,
                ["basedOn"] = basedOnCode
            };
        }

        // Detaches the layers' pictures: each goes into the card's map under
        // a safe name, and the entry's file becomes layers/<name>. A layer
        // whose picture cannot be read is dropped from the list.
        private static void CollectLayers(PackProject p, JArray? list, Dictionary<string, byte[]> into, string id)
        {
            if (list == null)
                return;

            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (!(list[i] is JObject layer))
                    continue;

                // Entries that are not objects or name no file are kept as they are.
                if (!(layer["file"] is JValue v) || string.IsNullOrWhiteSpace((string?)v))
                    continue;

                string rel = (string)v!;
                byte[]? data = ReadProjectFile(p, rel, id, "layer picture");

                if (data == null)
                {
                    // An unreadable picture drops the whole layer entry, so the card never points
                    // at a picture it lacks.
                    list.RemoveAt(i);
                    continue;
                }

                // The stem is the file name without folder or extension; the shared map is passed
                // in to keep the new name unique.
                string stem = SafeLayerName(Path.GetFileNameWithoutExtension(rel), into);
                into[stem] = data;
                layer["file"] = "layers/" + stem;
            }
        }

        // The card's entry names: letters, digits, dash and underscore, with
        // leading separators dropped, at most 80 characters, and collisions
        // made unique.
        private static string SafeLayerName(string stem, Dictionary<string, byte[]> taken)
        {
            var sb = new StringBuilder();

            // Anything other than ASCII letters, digits, dash and underscore becomes an
            // underscore. Example: "Ölbild 1" becomes "_lbild_1", and the trim below makes it
            // "lbild_1.png".
            foreach (char c in stem ?? "")
                sb.Append(c < 128 && (char.IsLetterOrDigit(c) || c == '_' || c == '-') ? c : '_');

            string name = sb.ToString().TrimStart('_', '-');

            if (name.Length == 0)
                name = "layer";

            // The 80-character cut happens before any numeric suffix, so a numbered name can run a
            // few characters longer.
            if (name.Length > 80)
                name = name[..80];

            string candidate = name + ".png";
            int n = 2;

            // Example: a second "eye" stem finds eye.png taken and becomes eye-2.png; a third
            // becomes eye-3.png.
            while (taken.ContainsKey(candidate))
            {
                candidate = name + "-" + n + ".png";
                n++;
            }

            return candidate;
        }

        private static byte[]? ReadProjectFile(PackProject p, string rel, string id, string what)
        {
            try
            {
                // Names that resolve outside the project folder, such as ones climbing out with
                // "..", come back null here.
                string? path = ProjectPath(p, rel);

                if (path == null)
                {
                    Core.Log.Warning($"[cards] '{id}': {what} '{rel}' is outside the project - left off the card.");
                    return null;
                }

                if (!File.Exists(path))
                {
                    Core.Log.Warning($"[cards] '{id}': {what} '{rel}' is missing - left off the card.");
                    return null;
                }

                // Any I/O error, a denied read included, is logged and yields null just like a
                // missing file.
                return File.ReadAllBytes(path);
            }
            catch (Exception ex)
            {
                Core.Log.Warning($"[cards] '{id}': reading {what} '{rel}' failed ({ex.Message}) - left off the card.");
                return null;
            }
        }

        // A card is one NPC of one role, named from the NPC's role block.
        private static string RoleOf(JObject npc)
        {
            // Checked in this order, so an NPC with several role blocks is named by the first of
            // dealer, supplier and customer.
            if (npc["dealer"] is JObject)
                return "dealer";

            if (npc["supplier"] is JObject)
                return "supplier";

            if (npc["customer"] is JObject)
                return "customer";

            return "townsfolk";
        }

        // The card's credit: the NPC's own credit block, else the project's.
        // A block without an author gives no credit.
        private static JObject? Credit(PackProject p, JObject npc)
        {
            // The NPC's block replaces the project's entirely; fields are not merged between the
            // two.
            JObject? credit = (npc["personify"]?["credit"] as JObject) ?? (p.Editor["credit"] as JObject);

            if (credit == null)
                return null;

            string author = ((string?)credit["author"] ?? "").Trim();

            if (author.Length == 0)
            {
                Core.Log.Warning($"[cards] '{(string?)npc["id"]}': the credit block has no author; the card carries no credit.");
                return null;
            }

            var card = new JObject { ["author"] = author };

            // Only these three keys are copied besides the author, each trimmed and left out when
            // empty.
            foreach (string key in new[] { "source", "url", "license" })
            {
                string value = ((string?)credit[key] ?? "").Trim();

                if (value.Length > 0)
                    card[key] = value;
            }

            return card;
        }

        // One line for the card's original credit: the author and, when
        // there is one, the source.
        private static string CreditLine(JObject credit)
        {
            string? source = (string?)credit["source"];
            // Example: author "A" with source "B" gives "A, B"; with no source it is just "A".
            return string.IsNullOrEmpty(source) ? (string)credit["author"]! : (string)credit["author"]! + ", " + source;
        }

        // The card's creator line: the project's author, else Personnel's
        // vault user.
        private static string? Creator(PackProject p)
        {
            // The project manifest's author wins; Personnel's vault is asked only when it is
            // blank.
            string author = ((string?)p.Manifest["author"] ?? "").Trim();

            if (author.Length > 0)
                return author;

            try
            {
                // Invoke throws when Personnel lacks VaultState, and that is caught here like a
                // bad answer, leaving the card without a creator.
                JObject state = JObject.Parse((string)Invoke("VaultState")!);
                return (string?)state["userName"];
            }
            catch (Exception ex)
            {
                Core.Log.Warning($"[cards] reading the vault user for the creator line failed: {ex.Message}");
                return null;
            }
        }

        // ----------------------------------------------------------
        // Rendering
        // ----------------------------------------------------------

        // An orthographic shot of the whole body, centred 1.1 m above the
        // feet. A character taller than the chart fits - head bone plus room
        // for the head - is drawn at a reduced scale.
        private static byte[]? RenderBody(string npcId)
        {
            Transform? root = Preview.AvatarRoot();

            if (root == null)
            {
                Core.Log.Warning($"[cards] '{npcId}': no preview character for the body render.");
                return null;
            }

            // An orthographic size is half the visible height, so 1.1 frames 2.2 m, from the feet
            // up once the target below is set.
            float halfHeight = 1.1f;
            Vector3 feet = root.position;
            Transform? head = Preview.HeadTransform();

            Core.Log.Msg($"[cards] '{npcId}': feet at {feet.y:0.00}, head bone {(head != null ? (head.position.y - feet.y).ToString("0.00") + " m above" : "missing")}.");

            if (head != null)
            {
                float headBone = head.position.y - feet.y;
                // Example: a head bone 1.9 m up gives 1.9 + 0.3 × (1.9 / 1.6), about 2.26 m, which
                // is over 2.1, so halfHeight becomes 1.1 × 2.26 / 2.1, about 1.18. A 1.6 m head
                // bone gives 1.9 m and no change.
                float tall = headBone + HeadAllowance * Math.Max(1f, headBone / NormalHeadBone);

                if (tall > ChartFitMeters)
                {
                    halfHeight *= tall / ChartFitMeters;
                    Core.Log.Msg($"[cards] '{npcId}': about {tall:0.00} m tall, drawn at {ChartFitMeters / tall:0.00} of true scale to fit the chart.");
                }
            }

            // Raised by the same halfHeight, so the feet stay on the bottom edge at any scale.
            Vector3 target = feet + Vector3.up * halfHeight;

            // Orthographic, camera 3 m out along the facing direction, 780 by 900 pixels.
            return Shoot(root, target, Preview.FacingDirection(), true, halfHeight, 3f, 780, 900, npcId, "body");
        }

        private static byte[]? RenderHead(string npcId)
        {
            Transform? root = Preview.AvatarRoot();
            Transform? head = Preview.HeadTransform();

            if (root == null || head == null)
            {
                Core.Log.Warning($"[cards] '{npcId}': no head bone for the mugshot.");
                return null;
            }

            // Perspective shot with a 22 degree field of view from 1.15 m, aimed 5 cm above the
            // head bone, square at HeadSize pixels.
            return Shoot(root, head.position + Vector3.up * 0.05f, Preview.FacingDirection(), false, 22f, 1.15f, HeadSize, HeadSize, npcId, "head");
        }

        // Stops the blink coroutines and puts the lids at rest, so no render
        // catches the character mid-blink.
        private static void RestEyes(Transform root, string npcId, string whatFor)
        {
            // Inactive children are included.
            var eyes = root.GetComponentsInChildren<Eye>(true);

            if (eyes.Length == 0)
            {
                Core.Log.Warning($"[cards] '{npcId}': no eyes on the preview character, the {whatFor} shows the lids as they are.");
                return;
            }

            int blinking = 0;

            foreach (Eye eye in eyes)
            {
                // Only counted for the log; every eye is stopped and reset either way.
                if (eye._isBlinking)
                    blinking++;

                eye.StopEyeCoroutines();
                eye.SetEyelidPosition(eye._eyelidRestingPosition);
            }

            Core.Log.Msg($"[cards] '{npcId}': {eyes.Length} eyes on resting lids for the {whatFor}, {blinking} stopped mid-blink.");
        }

        private static byte[]? Shoot(Transform root, Vector3 target, Vector3 facing, bool ortho, float sizeOrFov, float distance, int width, int height, string npcId, string whatFor)
        {
            // Each child's original layer, so the finally block can put them back.
            var muted = new List<(GameObject go, int layer)>();
            GameObject? camHost = null;
            RenderTexture? target_ = null;
            Texture2D? shot = null;

            // Example: the 292 pixel mugshot renders at 584 by 584.
            int w = (int)(width * Supersample), h = (int)(height * Supersample);
            // The scene's ambient settings are saved here and restored in finally, whether or not
            // the render succeeds.
            AmbientMode ambientMode = RenderSettings.ambientMode;
            Color ambientLight = RenderSettings.ambientLight;

            try
            {
                // A flat ambient stands in for the world's fill while the
                // card cameras draw; the two directional lights give shape.
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.62f, 0.62f, 0.64f);

                // Every transform under the root, inactive ones included, moves to RigLayer so the
                // culling mask below sees the character and nothing else.
                foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
                {
                    muted.Add((child.gameObject, child.gameObject.layer));
                    child.gameObject.layer = RigLayer;
                }

                camHost = new GameObject("Personify_CardCam");
                var cam = camHost.AddComponent<Camera>();
                // Disabled so the camera draws only on the explicit Render call below, not each
                // frame.
                cam.enabled = false;
                cam.clearFlags = CameraClearFlags.SolidColor;
                // A transparent clear colour leaves everything around the character at alpha zero,
                // which Reduce treats as empty.
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                cam.cullingMask = 1 << RigLayer;
                cam.allowHDR = false;
                cam.allowMSAA = false;
                cam.orthographic = ortho;

                if (ortho)
                    cam.orthographicSize = sizeOrFov;
                else
                    cam.fieldOfView = sizeOrFov;

                cam.nearClipPlane = 0.05f;
                // The far plane lies 3 m beyond the target, enough to hold the character's depth.
                cam.farClipPlane = distance + 3f;
                // The camera sits on the facing side of the target and looks back along the
                // reversed facing, so it sees the character's front.
                cam.transform.position = target + facing * distance;
                cam.transform.rotation = Quaternion.LookRotation(-facing, Vector3.up);

                // A key light, and a weaker cool fill from the other side so
                // the far cheek does not go to solid shadow.
                AddLight(camHost, facing, new Vector3(-0.55f, 0.45f, 0.15f), 1.0f, Color.white);
                AddLight(camHost, facing, new Vector3(0.7f, 0.15f, -0.5f), 0.40f, new Color(0.80f, 0.86f, 1.0f));

                // ARGB32 with a 24-bit depth buffer and no MSAA; smoothing comes from the
                // supersampling instead.
                target_ = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32) { antiAliasing = 1 };
                cam.targetTexture = target_;
                cam.aspect = (float)w / h;

                // Done right before the render so no blink can restart in between.
                RestEyes(root, npcId, whatFor);

                cam.Render();

                // ReadPixels reads from whichever render texture is active, so the target is made
                // active and the previous one is put back afterwards.
                RenderTexture? previous = RenderTexture.active;
                RenderTexture.active = target_;

                shot = new Texture2D(w, h, TextureFormat.RGBA32, false);
                shot.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                shot.Apply();
                RenderTexture.active = previous;

                var raw = (byte[])shot.GetRawTextureData();

                // RGBA32 holds four bytes a pixel; any other length is treated as a failed render.
                if (raw == null || raw.Length != w * h * 4)
                {
                    Core.Log.Warning($"[cards] '{npcId}': the {whatFor} render came back with {(raw?.Length ?? 0)} bytes.");
                    return null;
                }

                return Reduce(raw, w, h, Supersample);
            }
            catch (Exception ex)
            {
                Core.Log.Error($"[cards] '{npcId}': rendering the {whatFor} failed ({ex.GetType().Name}: {ex.Message}).");
                return null;
            }
            finally
            {
                RenderSettings.ambientMode = ambientMode;
                RenderSettings.ambientLight = ambientLight;

                // Each object is restored separately so one failure does not leave the rest on
                // RigLayer; destroyed objects are skipped.
                foreach ((GameObject go, int layer) in muted)
                {
                    try
                    {
                        if (go != null)
                            go.layer = layer;
                    }
                    catch (Exception ex)
                    {
                        Core.Log.Error($"[cards] putting a preview object back on layer {layer} failed: {ex.Message}");
                    }
                }

                if (camHost != null)
                {
                    // Deactivated first so the camera and its child lights stop at once, since
                    // Destroy only takes effect later in the frame.
                    camHost.SetActive(false);
                    UnityEngine.Object.Destroy(camHost);
                }

                if (target_ != null)
                {
                    // The GPU memory is released before the texture object is destroyed.
                    target_.Release();
                    UnityEngine.Object.Destroy(target_);
                }

                if (shot != null)
                    UnityEngine.Object.Destroy(shot);
            }
        }

        private static void AddLight(GameObject parent, Vector3 view, Vector3 offset, float intensity, Color color)
        {
            var lightHost = new GameObject("Personify_CardLight");
            lightHost.transform.SetParent(parent.transform, false);
            Light light = lightHost.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = intensity;
            light.color = color;
            light.shadows = LightShadows.None;
            // The light points along the reversed sum of facing and offset, so it shines from the
            // camera side toward the character, shifted by the offset; a positive y in the offset
            // tilts the beam downward.
            lightHost.transform.rotation = Quaternion.LookRotation(-(view + offset).normalized, Vector3.up);
        }

        // Box-filtered downsample. Unity's raw texture data is bottom-up
        // RGBA; the rows are flipped here. Colour is weighted by alpha, and
        // transparency is averaged over the whole box - a half-covered edge
        // pixel reads as half-opacity.
        private static byte[] Reduce(byte[] src, int w, int h, int f)
        {
            int outW = w / f, outH = h / f;
            // Source pixels per output pixel, 4 when f is 2.
            float scale = f * f;
            var dst = new byte[outW * outH * 4];

            for (int y = 0; y < outH; y++)
            {
                for (int x = 0; x < outW; x++)
                {
                    // long sums leave room for f × f products of two bytes each.
                    long r = 0, g = 0, b = 0, a = 0;

                    for (int dy = 0; dy < f; dy++)
                    {
                        int row = ((y * f + dy) * w + x * f) * 4;

                        for (int dx = 0; dx < f; dx++)
                        {
                            int p = row + dx * 4;
                            // Colour is multiplied by its own alpha, so transparent samples add no
                            // colour.
                            byte al = src[p + 3];
                            r += src[p] * al;
                            g += src[p + 1] * al;
                            b += src[p + 2] * al;
                            a += al;
                        }
                    }

                    // Output row y is written from the bottom, turning Unity's bottom-up rows into
                    // top-down order.
                    int o = (outH - 1 - y) * outW + x;
                    o *= 4;

                    // Example with f 2: two opaque red samples and two fully transparent ones give
                    // r = 2 × 255 × 255 and a = 510, so red reads 255 and alpha (510 + 2) / 4 =
                    // 128. A block with no coverage stays all zero.
                    if (a > 0)
                    {
                        dst[o] = (byte)(r / a);
                        dst[o + 1] = (byte)(g / a);
                        dst[o + 2] = (byte)(b / a);
                        dst[o + 3] = (byte)((a + scale / 2) / scale);
                    }
                }
            }

            return dst;
        }

        // ----------------------------------------------------------
        // Vault and export tools
        // ----------------------------------------------------------

        // Every card in the export folder, newest first.
        internal static JArray Exports()
        {
            var list = new JArray();

            if (!Directory.Exists(ExportDir))
                return list;

            // The index knows what each export was made from; a card without
            // an entry is still listed, under its file name.
            Dictionary<string, JObject> known = LoadIndex().Properties()
                .Select(pr => pr.Value as JObject)
                .Where(o => o != null)
                .GroupBy(o => (string?)o!["file"] ?? "")
                .Select(g => g.First()!)
                .ToDictionary(o => (string?)o["file"] ?? "", o => o!, StringComparer.OrdinalIgnoreCase);

            // Every PNG in the folder is listed, newest write first, whether or not the index
            // knows it.
            foreach (FileInfo fi in new DirectoryInfo(ExportDir).GetFiles("*.png").OrderByDescending(f => f.LastWriteTimeUtc))
            {
                // stored stays null for an unindexed file, leaving code and role null and the name
                // taken from the file name.
                known.TryGetValue(fi.Name, out JObject? stored);
                string? code = (string?)stored?["code"];

                list.Add(new JObject
                {
                    ["file"] = fi.Name,
                    ["path"] = fi.FullName,
                    ["code"] = code,
                    ["name"] = (string?)stored?["name"] ?? Path.GetFileNameWithoutExtension(fi.Name),
                    ["role"] = (string?)stored?["role"],
                    ["sizeKb"] = fi.Length / 1024,
                    ["writtenAt"] = fi.LastWriteTimeUtc.ToString("o"),
                    ["url"] = PublishFile(fi)
                });
            }

            return list;
        }

        // An exported card's own file as a page image, published once per
        // path and write time.
        private static string? PublishFile(FileInfo fi)
        {
            // The name hashes the full path together with the write time, so a rewritten file gets
            // a new name and the page does not show a stale image.
            string name = "cardfile-" + Fnv(fi.FullName + "|" + fi.LastWriteTimeUtc.Ticks);

            // Already published this session under that name.
            if (Thumbs.Contains(name))
                return "s1://" + name;

            try
            {
                EditorHost.PublishImage(name, File.ReadAllBytes(fi.FullName));
                // Recorded only after a successful publish, so a failure is tried again on the
                // next listing.
                Thumbs.Add(name);
                return "s1://" + name;
            }
            catch (Exception ex)
            {
                Core.Log.Warning($"[cards] showing {fi.Name} failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Personnel's installed card list, passed through as parsed JSON.
        /// </summary>
        internal static JToken Installed() => Parse((string)Invoke("List")!, "installed cards");

        internal static JToken Remove(string code)
        {
            // The result pairs whether Personnel found the code with its pending restart flag.
            bool ok = (bool)Invoke("Remove", code)!;
            Core.Log.Msg($"[cards] removing installed card {code}: {(ok ? "done" : "no such card")}.");

            return new JObject
            {
                ["ok"] = ok,
                ["pendingRestart"] = (bool)Invoke("PendingRestart")!
            };
        }

        // Only files in the export folder or Personnel's import folder are
        // imported.
        internal static JToken ImportFile(string path)
        {
            // A null path becomes the current directory after GetFullPath, which then has to pass
            // the same folder check.
            string file = Path.GetFullPath(path ?? "");
            string import = (string?)Invoke("ImportFolder")!;
            // Both checks compare full paths as case-insensitive prefixes; when Personnel reports
            // no import folder, only the export folder is accepted.
            bool allowed = file.StartsWith(Path.GetFullPath(ExportDir), StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrEmpty(import) && file.StartsWith(Path.GetFullPath(import), StringComparison.OrdinalIgnoreCase));

            if (!allowed)
            {
                Core.Log.Warning($"[cards] import of {file} refused: not in a card folder.");
                return Calls.Fail("not_allowed");
            }

            return Parse((string)Invoke("ImportFile", file)!, "card import");
        }

        internal static JObject Folders() => new JObject
        {
            ["exports"] = ExportDir,
            ["import"] = (string?)Invoke("ImportFolder"),
            ["pendingRestart"] = (bool)Invoke("PendingRestart")!
        };

        internal static JObject OpenFolder(string which)
        {
            string? dir = which == "import" ? (string?)Invoke("ImportFolder") : ExportDir;

            if (string.IsNullOrEmpty(dir))
                return Calls.Fail("no_folder");

            // Created first so opening a folder that was never used does not fail.
            Directory.CreateDirectory(dir!);
            // Turned into a file URI so the system's file browser opens the folder.
            Application.OpenURL(new Uri(dir!).AbsoluteUri);
            Core.Log.Msg($"[cards] opened {dir} in the file browser.");

            return new JObject
            {
                ["ok"] = true,
                ["path"] = dir
            };
        }

        // Start a new pack seeded from a card's NPC. The card's layer
        // pictures land in sources/, with the appearance's layer file names
        // pointed at them.
        internal static JObject Remix(string path)
        {
            byte[] bytes;

            try
            {
                bytes = File.ReadAllBytes(path);
            }
            catch (Exception ex)
            {
                Core.Log.Warning($"[cards] remix: reading {path} failed: {ex.Message}");
                return Calls.Fail("read_failed");
            }

            // The fields read below are ok, message, npc, meta, portrait and layers as base64, and
            // contentHash.
            JObject? read = Parse((string)Invoke("ReadCard", bytes)!, "card read") as JObject;

            if (read == null || !((bool?)read["ok"] ?? false))
            {
                Core.Log.Warning($"[cards] remix: {path} is not a card ({(string?)read?["message"]}).");
                JObject fail = Calls.Fail("not_a_card");
                fail["text"] = (string?)read?["message"];
                return fail;
            }

            var npc = (JObject)read["npc"]!;
            var meta = read["meta"] as JObject;

            string name = (string?)npc["name"] ?? "Card NPC";
            // Creates a new project named after the NPC; null means it could not be created.
            PackProject? p = ProjectFiles.Create(name);

            if (p == null)
                return Calls.Fail("create_failed");

            string npcId = (string?)npc["id"] ?? "npc";

            // Written only when the portrait data is non-empty and the path, which includes the
            // NPC id, stays inside the project; otherwise the NPC keeps no portrait.
            if (read["portrait"] is JValue portraitBytes && (string?)portraitBytes is { Length: > 0 } baseString &&
                ProjectPath(p, "portraits/" + npcId + ".png") != null)
            {
                Write(p, "portraits/" + npcId + ".png", Convert.FromBase64String(baseString));
                npc["portrait"] = "portraits/" + npcId + ".png";
            }
            else
                npc.Remove("portrait");

            var layers = read["layers"] as JObject;

            if (layers != null)
            {
                // Each layer's entry name becomes its file name under sources/; Write skips any
                // name that would land outside the project.
                foreach (JProperty pr in layers.Properties())
                    Write(p, "sources/" + pr.Name, Convert.FromBase64String((string)pr.Value!));
            }

            // The appearance's layer file names read layers/<name> on a card
            // and sources/<name> in a project.
            foreach (string list in new[] { "faceLayers", "bodyLayers" })
            {
                if (npc["appearance"]?[list] is JArray arr)
                    foreach (JObject entry in arr.OfType<JObject>())
                        if ((string?)entry["file"] is { } file && file.StartsWith("layers/", StringComparison.Ordinal))
                            entry["file"] = "sources/" + file[7..];
            }

            // The editor block records the card the remix came from.
            JObject editorBlock = Personify.Project.PackProject.EditorBlock(npc);
            // Export reads this back: while the NPC's content hash still equals contentHash, its
            // card names no source.
            editorBlock["remixOf"] = new JObject
            {
                ["code"] = (string?)meta?["cardId"],
                ["contentHash"] = (string?)read["contentHash"],
                ["name"] = name
            };

            // The card's original credit comes along.
            if (meta?["credit"] is JObject credit)
                editorBlock["credit"] = credit.DeepClone();

            ((JArray)p.Manifest["npcs"]!).Add(npc);

            // The NPC is added to the manifest before saving; a failed save reports the same error
            // as a failed create.
            if (!ProjectFiles.Save(p))
                return Calls.Fail("create_failed");

            Core.Log.Msg($"[cards] remix of card {(string?)meta?["cardId"]} ('{name}') started as project '{p.Folder}'.");

            return new JObject
            {
                ["ok"] = true,
                ["folder"] = p.Folder
            };
        }

        private static void Write(PackProject p, string rel, byte[] data)
        {
            string? path = ProjectPath(p, rel);

            if (path == null)
            {
                Core.Log.Warning($"[cards] remix: card entry '{rel}' is outside the project - skipped.");
                return;
            }

            // Creates sources/ or portraits/ as needed.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, data);
        }

        // The full path of a project-relative name, or null when it would
        // lie outside the project folder.
        private static string? ProjectPath(PackProject p, string rel)
        {
            // Both paths are made absolute so ".." parts are resolved before they are compared.
            string root = Path.GetFullPath(p.Dir);
            string path = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator keeps a sibling such as packA2 from passing as inside packA.
            // Example: rel "../x.png" resolves beside the project and yields null.
            string prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;

            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? path : null;
        }

        // --- The online vault ---------------------------------------------
        // The vault calls answer through callbacks; the picture download
        // crosses back to the main thread through MainThread.

        private static readonly ConcurrentQueue<Action> MainThread = new ConcurrentQueue<Action>();
        /// <summary>
        /// One shared client for thumbnail downloads; each request gives up after 20 seconds.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Image names already published this session, card files and vault thumbnails alike;
        /// entries are only ever added.
        /// </summary>
        private static readonly HashSet<string> Thumbs = new HashSet<string>(StringComparer.Ordinal);

        internal static JToken VaultState() => Parse((string)Invoke("VaultState")!, "vault state");

        internal static JObject VaultConnect()
        {
            // Captured by the callback below, which may be called more than once while the connect
            // flow waits.
            string? handledCode = null;

            Invoke("VaultConnect", (Action<string>?) (s =>
            {
                var state = Parse(s, "vault connect");

                if (state is JObject wire && (string?)wire["state"] == "waiting")
                {
                    string? code = (string?)wire["userCode"];

                    // The clipboard and browser steps run once per new user code, not on every
                    // waiting update.
                    if (code != null && code != handledCode)
                    {
                        handledCode = code;
                        OpenVerifyPage(code, (string?)wire["verifyUrl"]);
                    }
                }

                // Every update, waiting or not, is passed on to the editor.
                EditorHost.Emit("vault.connect", state);
            }));

            return new JObject { ["ok"] = true, ["pending"] = true };
        }

        // Copies the device code to the clipboard and opens the verify page;
        // the connect dialog shows both if either fails.
        private static void OpenVerifyPage(string code, string? url)
        {
            try
            {
                GUIUtility.systemCopyBuffer = code;
                Core.Log.Msg($"[cards] vault code {code} copied to the clipboard.");
            }
            catch (Exception ex)
            {
                Core.Log.Warning($"[cards] vault code not copied ({ex.Message}); the dialog shows it.");
            }

            if (string.IsNullOrEmpty(url))
            {
                Core.Log.Warning("[cards] vault connect has no verify address to open.");
                return;
            }

            try
            {
                Application.OpenURL(url);
                Core.Log.Msg($"[cards] opened {url} in the browser.");
            }
            catch (Exception ex)
            {
                Core.Log.Warning($"[cards] opening {url} failed ({ex.Message}); the dialog shows the address.");
            }
        }

        internal static JObject VaultDisconnect()
        {
            // The callback's ok flag is not used; the editor gets a fresh state read instead.
            Invoke("VaultDisconnect", (Action<bool>) (ok => EditorHost.Emit("vault.state", VaultState())));
            return new JObject { ["ok"] = true, ["pending"] = true };
        }

        // A vault endpoint on behalf of the editor's JS: only /api/v1/ paths
        // are passed on.
        internal static JObject VaultGet(string reqId, string path)
        {
            // Only paths under /api/v1/ go to Personnel; anything else, an empty path included, is
            // refused before any call.
            if (string.IsNullOrEmpty(path) || !path.StartsWith("/api/v1/", StringComparison.Ordinal))
            {
                Core.Log.Warning($"[cards] vault path '{path}' refused.");
                return Calls.Fail("bad_path");
            }

            Invoke("VaultGet", path, (Action<bool, string>) ((ok, body) =>
            {
                // The raw body is sent as a string when the call failed or the body is not JSON.
                JToken text = body;

                if (ok)
                {
                    try { text = JToken.Parse(body); }
                    catch (JsonException ex) { Core.Log.Warning($"[cards] vault answer for {path} is not JSON: {ex.Message}"); }
                }

                EditorHost.Emit("vault.reply", new JObject { ["id"] = reqId, ["ok"] = ok, ["body"] = text });
            }));

            return new JObject { ["ok"] = true, ["pending"] = true };
        }

        internal static JObject VaultInstall(string reqId, string code)
        {
            Invoke("VaultInstall", code, (Action<string>) (r =>
            {
                // ok is always true in this event; success or failure lies in Personnel's parsed
                // answer.
                EditorHost.Emit("vault.reply", new JObject { ["id"] = reqId, ["ok"] = true, ["body"] = Parse(r, "vault install") });
            }));

            return new JObject { ["ok"] = true, ["pending"] = true };
        }

        // An exported card out to the vault. Only files inside Personify's
        // own card folder are uploadable, and the name takes no path parts.
        internal static JObject VaultUpload(string reqId, string file)
        {
            // GetFileName strips any folder parts, so "../x.png" looks for x.png inside the export
            // folder.
            string path = Path.GetFullPath(Path.Combine(ExportDir, Path.GetFileName(file ?? "")));

            if (!File.Exists(path))
            {
                Core.Log.Warning($"[cards] upload refused: {path} does not exist.");
                return Calls.Fail("not_found");
            }

            byte[] png = File.ReadAllBytes(path);

            Invoke("VaultUpload", png, (Action<string>) (r =>
            {
                EditorHost.Emit("vault.reply", new JObject { ["id"] = reqId, ["ok"] = true, ["body"] = Parse(r, "vault upload") });
            }));

            Core.Log.Msg($"[cards] uploading {Path.GetFileName(path)} ({png.Length / 1024} KB) to the vault.");
            return new JObject { ["ok"] = true, ["pending"] = true };
        }

        // A vault card's picture as a page image URL, cached per code for
        // the session.
        internal static JObject VaultThumb(string code)
        {
            // Codes are 1 to 16 letters or digits; char.IsLetterOrDigit also accepts non-ASCII
            // letters.
            if (string.IsNullOrEmpty(code) || code.Length > 16 || !code.All(char.IsLetterOrDigit))
                return Calls.Fail("bad_code");

            string name = "vault-" + code;

            // A cached thumbnail answers at once with its URL and no later event.
            if (Thumbs.Contains(name))
                return new JObject { ["ok"] = true, ["url"] = "s1://" + name };

            // The vault's base address comes from Personnel's state; without one there is nothing
            // to fetch.
            string? baseUrl = (string?)(VaultState() as JObject)?["baseUrl"];

            if (string.IsNullOrEmpty(baseUrl))
                return Calls.Fail("no_vault");

            string url = baseUrl.TrimEnd('/') + "/c/" + code + "/thumb.png";

            // The download runs on the thread pool and the call returns pending at once; the
            // result reaches the editor as a vault.thumb event.
            _ = Task.Run(async () =>
            {
                byte[]? png = null;
                string? error = null;

                try
                {
                    using HttpResponseMessage res = await Http.GetAsync(url).ConfigureAwait(false);

                    // Non-success statuses become an error text holding the numeric status code.
                    if (res.IsSuccessStatusCode)
                        png = await res.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    else
                        error = "HTTP " + (int)res.StatusCode;
                }
                catch (Exception ex)
                {
                    error = ex.GetType().Name + ": " + ex.Message;
                }

                // Publishing and the event are queued for Tick, which runs them on the main
                // thread.
                MainThread.Enqueue(() =>
                {
                    if (png == null)
                    {
                        Core.Log.Warning($"[cards] vault picture {url} failed ({error}).");
                        EditorHost.Emit("vault.thumb", new JObject { ["code"] = code, ["url"] = null });
                        return;
                    }

                    EditorHost.PublishImage(name, png);
                    // Only a successful download is cached, so a failed code is fetched again on
                    // the next request.
                    Thumbs.Add(name);
                    EditorHost.Emit("vault.thumb", new JObject { ["code"] = code, ["url"] = "s1://" + name });
                });
            });

            return new JObject { ["ok"] = true, ["pending"] = true };
        }

        // --- Personnel.Cards.CardsApi by reflection -----------------------

        private static readonly Dictionary<string, MethodInfo?> Methods = new Dictionary<string, MethodInfo?>(StringComparer.Ordinal);

        private static MethodInfo? Method(string name)
        {
            // Only found methods are reused; a missing one is looked up again on every call, so a
            // Personnel that appears later is picked up.
            if (Methods.TryGetValue(name, out MethodInfo? hit) && hit != null)
                return hit;

            hit = GameData.PersonnelMethod(Api, name);
            Methods[name] = hit;

            return hit;
        }

        private static object? Invoke(string name, params object?[] args)
        {
            // Personnel's methods are called as static, with a null target; exceptions thrown
            // inside them come out wrapped in TargetInvocationException.
            MethodInfo method = Method(name) ?? throw new InvalidOperationException("Personnel 2.4 or newer is needed for cards (" + name + " is missing).");
            return method.Invoke(null, args);
        }

        private static JToken Parse(string? json, string what)
        {
            // Empty or unparsable answers become an object with ok false and an error code instead
            // of throwing.
            if (string.IsNullOrEmpty(json))
            {
                Core.Log.Warning($"[cards] {what}: Personnel answered nothing.");
                return new JObject { ["ok"] = false, ["error"] = "empty" };
            }

            try
            {
                return JToken.Parse(json!);
            }
            catch (JsonException ex)
            {
                Core.Log.Error($"[cards] {what}: Personnel's answer is not JSON ({ex.Message}).");
                return new JObject { ["ok"] = false, ["error"] = "bad_answer" };
            }
        }

        // --- index + small utilities --------------------------------------

        private static JObject LoadIndex()
        {
            try
            {
                // A missing file gives an empty index, and so does an unreadable one, which makes
                // each NPC's next export mint a new code and leave its older file in place.
                return File.Exists(IndexFile) ? JObject.Parse(File.ReadAllText(IndexFile)) : new JObject();
            }
            catch (Exception ex)
            {
                Core.Log.Warning($"[cards] {IndexFile} is unreadable ({ex.Message}); card codes start fresh.");
                return new JObject();
            }
        }

        private static void SaveIndex(JObject index)
        {
            Directory.CreateDirectory(ExportDir);
            // The export folder is created first, since the index lives inside it.
            ProjectFiles.WriteAtomic(IndexFile, index.ToString(Formatting.Indented));
        }

        // 32-bit FNV-1a - for thumbnail resource names only.
        private static string Fnv(string s)
        {
            // 2166136261 and 16777619 are the 32-bit FNV offset basis and prime.
            uint h = 2166136261;

            foreach (byte b in Encoding.UTF8.GetBytes(s))
            {
                h ^= b;
                h *= 16777619;
            }

            // Eight lowercase hex digits, zero-padded.
            return h.ToString("x8");
        }

        /// <summary>
        /// State of one export: the project, the NPC id, and how many Tick steps have passed since
        /// the look was applied.
        /// </summary>
        private sealed class Job
        {
            public PackProject Project = null!;
            public string NpcId = null!;
            public int Frames;
        }
    }
}
