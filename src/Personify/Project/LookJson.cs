/*
 * Converts between the editor's AppearanceDraft and the appearance JSON stored on an NPC, using
 * Personnel's field names. FromDraft writes visible layers into the appearance arrays and appends
 * each hidden layer, with its list name and position, to an array the caller supplies. ToDraft
 * reads the appearance and then re-inserts the hidden layers from
 * npc["personify"]["hiddenLayers"]. Fields that are missing or have the wrong JSON type keep
 * AppearanceDraft's defaults through F and S.
 */
using Newtonsoft.Json.Linq;
using Personify.Editor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Personify.Project
{
    /// <summary>Draft &lt;-&gt; look, mapping to Personnel's names. Hidden layers are kept in a sidecar list under "personify" and spliced back in at their index.</summary>
    public static class LookJson
    {
        /// <summary>
        /// hidden may be null, and then hidden layers are simply dropped; the caller decides where
        /// the array is stored.
        /// </summary>
        public static JObject FromDraft(AppearanceDraft d, JArray hidden)
        {
            JObject o = new JObject
            {
                ["gender"] = d.Gender, ["height"] = d.Height, ["weight"] = d.Weight,
                ["skinColor"] = d.SkinColor, ["hairPath"] = d.HairPath, ["hairColor"] = d.HairColor,
                ["eyebrowScale"] = d.EyebrowScale, ["eyebrowThickness"] = d.EyebrowThickness,
                ["eyebrowRestingHeight"] = d.EyebrowRestingHeight, ["eyebrowRestingAngle"] = d.EyebrowRestingAngle,
                ["leftEyeLidColor"] = d.LeftEyeLidColor, ["rightEyeLidColor"] = d.RightEyeLidColor,
                ["leftEye"] = new JObject { ["top"] = d.LeftEyeTop, ["bottom"] = d.LeftEyeBottom },
                ["rightEye"] = new JObject { ["top"] = d.RightEyeTop, ["bottom"] = d.RightEyeBottom },
                ["eyeballMaterial"] = d.EyeballMaterial, ["eyeBallTint"] = d.EyeBallTint,
                ["pupilDilation"] = d.PupilDilation,
                // visible layers only
                ["faceLayers"] = Layers(d.FaceLayers, "face", "tint", hidden, "faceLayers"),
                ["bodyLayers"] = Layers(d.BodyLayers, "body", "tint", hidden, "bodyLayers"),
                ["accessories"] = Layers(d.Accessories, null, "color", hidden, "accessories")
            };
            // The distortion key is written only when there is at least one bone entry, and null
            // bone entries are skipped.
            if (d.Distortion != null && d.Distortion.Count > 0)
            {
                JObject dist = new JObject();
                foreach (KeyValuePair<string, BoneDistortionDraft> b in d.Distortion)
                {
                    if (b.Value == null) continue;
                    dist[b.Key] = new JObject { ["scaleX"] = b.Value.ScaleX, ["scaleY"] = b.Value.ScaleY, ["scaleZ"] = b.Value.ScaleZ, ["hide"] = b.Value.Hide };
                }
                o["distortion"] = dist;
            }
            return o;
        }

        /// <summary>
        /// A null npc or missing appearance returns a default draft, apart from any hidden layers
        /// and the eyelid setting.
        /// </summary>
        public static AppearanceDraft ToDraft(JObject npc)
        {
            AppearanceDraft d = new AppearanceDraft();
            JObject a = npc?["appearance"] as JObject;
            JToken hidden = npc?["personify"]?["hiddenLayers"];
            if (a != null)
            {
                d.Gender = F(a, "gender", d.Gender); d.Height = F(a, "height", d.Height); d.Weight = F(a, "weight", d.Weight);
                d.SkinColor = S(a, "skinColor", d.SkinColor); d.HairPath = S(a, "hairPath", d.HairPath); d.HairColor = S(a, "hairColor", d.HairColor);
                d.EyebrowScale = F(a, "eyebrowScale", d.EyebrowScale); d.EyebrowThickness = F(a, "eyebrowThickness", d.EyebrowThickness);
                d.EyebrowRestingHeight = F(a, "eyebrowRestingHeight", d.EyebrowRestingHeight); d.EyebrowRestingAngle = F(a, "eyebrowRestingAngle", d.EyebrowRestingAngle);
                d.LeftEyeLidColor = S(a, "leftEyeLidColor", d.LeftEyeLidColor); d.RightEyeLidColor = S(a, "rightEyeLidColor", d.RightEyeLidColor);
                d.LeftEyeTop = F(a["leftEye"] as JObject, "top", d.LeftEyeTop); d.LeftEyeBottom = F(a["leftEye"] as JObject, "bottom", d.LeftEyeBottom);
                d.RightEyeTop = F(a["rightEye"] as JObject, "top", d.RightEyeTop); d.RightEyeBottom = F(a["rightEye"] as JObject, "bottom", d.RightEyeBottom);
                d.EyeballMaterial = S(a, "eyeballMaterial", d.EyeballMaterial); d.EyeBallTint = S(a, "eyeBallTint", d.EyeBallTint);
                d.PupilDilation = F(a, "pupilDilation", d.PupilDilation);
                ReadLayers(a["faceLayers"] as JArray, d.FaceLayers, true);
                ReadLayers(a["bodyLayers"] as JArray, d.BodyLayers, true);
                ReadLayers(a["accessories"] as JArray, d.Accessories, true);
                if (a["distortion"] is JObject dist)
                    foreach (JProperty pr in dist.Properties())
                        if (pr.Value is JObject b)
                            d.Distortion[pr.Name] = new BoneDistortionDraft { ScaleX = F(b, "scaleX", 1), ScaleY = F(b, "scaleY", 1), ScaleZ = F(b, "scaleZ", 1), Hide = (bool?)b["hide"] ?? false };
            }
            if (hidden is JArray hl)
            {
                // Entries are inserted in ascending index order, with a missing index last.
                // Example: a face list [A,B,C] with B hidden is stored as [A,C] plus B at index 1.
                // Reading gives [A,C], then B is inserted at 1, giving [A,B,C]. Indexes beyond the
                // list end are appended, and negative ones go to 0.
                foreach (JObject h in hl.OfType<JObject>().OrderBy(h => (int?)h["index"] ?? int.MaxValue))
                {
                    List<LayerDraft> list = ListOf(d, (string)h["list"]); if (list == null) continue;
                    LayerDraft l = Layer(h, false);
                    list.Insert(Math.Max(0, Math.Min(list.Count, (int?)h["index"] ?? list.Count)), l);
                }
            }
            else if (hidden is JObject all) // the older format: whole lists of hidden layers
            {
                // In this form the hidden layers are appended after the visible ones.
                ReadLayers(all["faceLayers"] as JArray, d.FaceLayers, false);
                ReadLayers(all["bodyLayers"] as JArray, d.BodyLayers, false);
                ReadLayers(all["accessories"] as JArray, d.Accessories, false);
            }
            // Eyelids stop following the skin when "eyelidsCustom" is true or "eyelidFollowsSkin"
            // is false; otherwise the draft's default stays.
            if ((bool?)npc?["personify"]?["eyelidsCustom"] == true || ((bool?)npc?["personify"]?["eyelidFollowsSkin"]) == false) d.EyelidFollowsSkin = false;
            return d;
        }

        static void ReadLayers(JArray src, List<LayerDraft> dst, bool visible)
        {
            if (src == null) return;
            // Non-object array entries are skipped.
            foreach (JToken t in src) if (t is JObject l) dst.Add(Layer(l, visible));
        }

        /// <summary>A mod tint wins; a plain color-override tint is the fallback. ?? treats "" as set.</summary>
        static LayerDraft Layer(JObject l, bool visible)
            => new LayerDraft { Path = (string)l["path"] ?? "", Source = (string)l["file"] ?? "", Tint = (string)l["tint"] ?? (string)l["color"] ?? "#FFFFFF", Visible = visible };

        static List<LayerDraft> ListOf(AppearanceDraft d, string list)
        {
            // Hidden entries naming any other list are logged and skipped by the caller.
            switch (list) { case "faceLayers": return d.FaceLayers; case "bodyLayers": return d.BodyLayers; case "accessories": return d.Accessories; }
            ProjectLog.Warn($"[look] hidden layer names an unknown list '{list}' - skipped.");
            return null;
        }

        static JArray Layers(List<LayerDraft> src, string kind, string colourKey, JArray hidden, string listName)
        {
            JArray arr = new JArray();
            int i = 0;
            foreach (LayerDraft l in src ?? new List<LayerDraft>())
            {
                if (l == null) continue;
                JObject o;
                // Face and body layers with a Source file become file entries tagged with their
                // kind. Accessories have a null kind, so they always need a Path, and an accessory
                // with only a Source is dropped.
                if (!string.IsNullOrWhiteSpace(l.Source) && kind != null) o = new JObject { ["file"] = l.Source, ["kind"] = kind, [colourKey] = l.Tint };
                else if (string.IsNullOrWhiteSpace(l.Path)) continue;
                else o = new JObject { ["path"] = l.Path, [colourKey] = l.Tint };
                if (l.Visible) arr.Add(o);
                else if (hidden != null)
                {
                    JObject h = new JObject { ["list"] = listName, ["index"] = i };
                    if (o["file"] != null) h["file"] = o["file"]; else h["path"] = o["path"];
                    // The tint is always stored under "tint", even for accessories; Layer reads
                    // "tint" before "color", so the colour survives a round trip.
                    h["tint"] = l.Tint; hidden.Add(h);
                }
                // The index advances for visible and hidden layers but not for skipped ones, so a
                // hidden layer's index is its position among the written layers.
                i++;
            }
            return arr;
        }

        /// <summary>
        /// Only numeric JSON values are accepted; a string such as "1.5", a null, or a missing
        /// object gives the fallback.
        /// </summary>
        static float F(JObject o, string key, float fallback) => o?[key] is JValue v && (v.Type == JTokenType.Float || v.Type == JTokenType.Integer) ? (float)v : fallback;

        /// <summary>
        /// Only JSON string values are accepted; numbers and nulls give the fallback.
        /// </summary>
        static string S(JObject o, string key, string fallback) => o?[key] is JValue v && v.Type == JTokenType.String ? (string)v : fallback;
    }
}
