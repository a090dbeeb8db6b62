// Stand-in for the community card vault behind Personnel's CardsApi.Vault* - a sign-in service and
// a card server that cannot be had here. This one runs on this machine: the device-code sign-in
// is approved for the machine's user, uploaded cards are kept in <UserData>/Personnel/Vault, and
// the vault answers on 127.0.0.1 at the port of <UserData>/Personnel/vault.json (default 8378).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using BigGustave;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Personnel.Cards
{
    public static partial class CardsApi
    {
        /// <summary>Frames between showing the device code and its approval.</summary>
        private const int ApproveAfterFrames = 30;

        private static readonly ConcurrentQueue<Action> _mainThread = new();
        private static readonly HttpClient _http = new();
        private static HttpListener _server;
        private static Action<string> _connecting;
        private static int _approveAt;

        private static string VaultDir => Path.Combine(PersonnelMod.Root, "Vault");
        private static string AccountFile => Path.Combine(VaultDir, "account.json");

        private static int Port
        {
            get
            {
                var file = Path.Combine(PersonnelMod.Root, "vault.json");
                return File.Exists(file) ? (int?)JObject.Parse(File.ReadAllText(file))["port"] ?? 8378 : 8378;
            }
        }

        private static string BaseUrl => $"http://127.0.0.1:{Port}";

        private static string UserName => File.Exists(AccountFile) ? (string)JObject.Parse(File.ReadAllText(AccountFile))["userName"] : null;

        public static string VaultState() => new JObject
        {
            ["connected"] = UserName != null, ["userName"] = UserName, ["baseUrl"] = BaseUrl,
        }.ToString(Formatting.None);

        /// <summary>The device-code sign-in: "waiting" with the code to enter, then "connected".</summary>
        public static bool VaultConnect(Action<string> onState)
        {
            var code = NewCode().Substring(0, 4) + "-" + NewCode().Substring(0, 4);
            _connecting = onState;
            // The approval comes by itself once ApproveAfterFrames frames have passed, with no one
            // entering the code. In a device-code sign-in, the service approves only after the
            // user has entered the user code at the verification page, and the client keeps
            // polling until then.
            _approveAt = UnityEngine.Time.frameCount + ApproveAfterFrames;
            _mainThread.Enqueue(() => onState(new JObject { ["state"] = "waiting", ["userCode"] = code, ["verifyUrl"] = BaseUrl + "/device" }.ToString(Formatting.None)));
            return true;
        }

        public static bool VaultDisconnect(Action<bool> done)
        {
            if (File.Exists(AccountFile)) File.Delete(AccountFile);
            _mainThread.Enqueue(() => done(true));
            return true;
        }

        public static bool VaultGet(string path, Action<bool, string> done)
        {
            Fetch(BaseUrl + path, (ok, body) => done(ok, Encoding.UTF8.GetString(body ?? new byte[0])));
            return true;
        }

        public static bool VaultInstall(string code, Action<string> done)
        {
            Fetch($"{BaseUrl}/c/{code}/card.png", (ok, body) =>
            {
                if (!ok) { done(new JObject { ["ok"] = false, ["error"] = "not_found" }.ToString(Formatting.None)); return; }
                Directory.CreateDirectory(ImportFolder());
                var file = Path.Combine(ImportFolder(), code + ".png");
                File.WriteAllBytes(file, body);
                done(ImportFile(file));
            });
            return true;
        }

        public static bool VaultUpload(byte[] cardPng, Action<string> done)
        {
            Task.Run(async () =>
            {
                string answer;
                try
                {
                    using var res = await _http.PostAsync(BaseUrl + "/api/v1/cards", new ByteArrayContent(cardPng));
                    answer = await res.Content.ReadAsStringAsync();
                }
                catch (Exception e) { answer = new JObject { ["ok"] = false, ["error"] = "offline", ["message"] = e.Message }.ToString(Formatting.None); }
                _mainThread.Enqueue(() => done(answer));
            });
            return true;
        }

        private static void Fetch(string url, Action<bool, byte[]> done) => Task.Run(async () =>
        {
            bool ok; byte[] body;
            try
            {
                using var res = await _http.GetAsync(url);
                ok = res.IsSuccessStatusCode;
                body = await res.Content.ReadAsByteArrayAsync();
            }
            catch (Exception e) { ok = false; body = Encoding.UTF8.GetBytes(e.Message); }
            _mainThread.Enqueue(() => done(ok, body));
        });

        /// <summary>Every frame, on the main thread: the vault's answers, and the sign-in's approval.</summary>
        internal static void Tick()
        {
            if (_connecting != null && UnityEngine.Time.frameCount >= _approveAt)
            {
                var answer = _connecting;
                _connecting = null;
                Directory.CreateDirectory(VaultDir);
                // Only a user name is kept as the account. A device-code sign-in ends with the
                // service issuing an access token, but here nothing is issued, and the vault's own
                // upload handler checks only the user name in this file.
                File.WriteAllText(AccountFile, new JObject { ["userName"] = Environment.UserName }.ToString());
                answer(new JObject { ["state"] = "connected", ["userName"] = Environment.UserName }.ToString(Formatting.None));
            }
            while (_mainThread.TryDequeue(out var action)) action();
        }

        // ---- the vault server

        internal static void StartServer()
        {
            _server = new HttpListener();
            _server.Prefixes.Add(BaseUrl + "/");
            try { _server.Start(); }
            catch (Exception e) { PersonnelMod.Log.Warning($"the vault cannot listen on {BaseUrl}: {e.Message}"); return; }
            Task.Run(async () =>
            {
                while (_server.IsListening)
                {
                    var ctx = await _server.GetContextAsync();
                    _ = Task.Run(() => Serve(ctx));
                }
            });
            PersonnelMod.Log.Msg($"community vault on {BaseUrl}.");
        }

        private static string StoredCard(string code) => Path.Combine(VaultDir, "cards", Path.GetFileName(code) + ".png");

        private static void Serve(HttpListenerContext ctx)
        {
            var res = ctx.Response;
            var path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
            byte[] body;
            try
            {
                if (path == "/api/v1/cards" && ctx.Request.HttpMethod == "POST") body = Json(Upload(ctx.Request.InputStream));
                else if (path == "/api/v1/cards")
                    body = Json(new JArray(Directory.Exists(Path.Combine(VaultDir, "cards"))
                        ? Directory.GetFiles(Path.Combine(VaultDir, "cards"), "*.png").OrderBy(f => f).Select(f => Summary(Read(File.ReadAllBytes(f))))
                        : Enumerable.Empty<JObject>()));
                else if (path.StartsWith("/c/") && path.Split('/') is { Length: 4 } parts && File.Exists(StoredCard(parts[2])))
                {
                    var card = File.ReadAllBytes(StoredCard(parts[2]));
                    body = parts[3] == "thumb.png" ? Thumbnail(card) : card;
                    res.ContentType = "image/png";
                }
                else if (path == "/device") body = Encoding.UTF8.GetBytes("<p>This machine signs you in to the vault.</p>");
                else { res.StatusCode = 404; body = Json(new JObject { ["error"] = "not_found" }); }
            }
            catch (Exception e) { res.StatusCode = 500; body = Json(new JObject { ["error"] = e.Message }); }
            res.OutputStream.Write(body);
            res.Close();
        }

        private static byte[] Json(JToken t) => Encoding.UTF8.GetBytes(t.ToString(Formatting.None));

        private static JObject Summary(JObject card) => new()
        {
            ["code"] = (string)card["meta"]?["cardId"], ["name"] = (string)card["npc"]?["name"], ["creator"] = (string)card["meta"]?["creator"],
        };

        private static JObject Upload(Stream body)
        {
            if (UserName == null) return new JObject { ["ok"] = false, ["error"] = "not_connected" };
            var data = new MemoryStream();
            body.CopyTo(data);
            var card = Read(data.ToArray());
            var code = (string)card["meta"]?["cardId"];
            if ((bool?)card["ok"] != true || string.IsNullOrEmpty(code) || !code.All(char.IsLetterOrDigit))
                return new JObject { ["ok"] = false, ["error"] = "not_a_card" };
            Directory.CreateDirectory(Path.Combine(VaultDir, "cards"));
            File.WriteAllBytes(StoredCard(code), data.ToArray());
            return new JObject { ["ok"] = true, ["code"] = code, ["url"] = $"{BaseUrl}/c/{code}" };
        }

        /// <summary>The card at a quarter of its size.</summary>
        private static byte[] Thumbnail(byte[] card)
        {
            var png = Png.Open(card);
            int w = png.Width / 4, h = png.Height / 4;
            var thumb = PngBuilder.Create(w, h, true);
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                    thumb.SetPixel(png.GetPixel(x * 4, y * 4), x, y);
            return thumb.Save();
        }
    }
}
