// The stand-in game's web view: serves each registered app's page on 127.0.0.1 with the small
// bridge script the pages call the mod through, so a browser shows them. Calls run on the game's
// main thread, between frames.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Sideload.Api;

namespace StandIn
{
    public sealed class Server
    {
        private const string Bridge = @"// Stand-in for the Sideload page bridge: sideload.call(name, arg) answers the handler's string,
// sideload.onEvent(fn) hears the events sent to the page, and s1://name pictures are shown.
window.sideload = {
  call: function (name, arg) {
    return fetch('call/' + encodeURIComponent(name), { method: 'POST', body: arg == null ? '' : String(arg) })
      .then(function (r) { return r.text(); });
  },
  onEvent: function (fn) {
    var seen = 0;
    setInterval(function () {
      fetch('events?after=' + seen).then(function (r) { return r.json(); }).then(function (list) {
        list.forEach(function (e) { seen++; fn(e[0], e[1]); });
      });
    }, 500);
  }
};
new MutationObserver(function () {
  document.querySelectorAll('img[src^=""s1://""]').forEach(function (img) {
    img.src = 'image/' + encodeURIComponent(img.getAttribute('src').substring(5));
  });
}).observe(document, { subtree: true, childList: true, attributes: true, attributeFilter: ['src'] });
";
        private readonly HttpListener _http = new();
        private readonly Func<Func<string>, Task<string>> _onMainThread;

        public Server(int port, Func<Func<string>, Task<string>> onMainThread)
        {
            _onMainThread = onMainThread;
            _http.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            _http.Start();
            Task.Run(async () =>
            {
                while (_http.IsListening)
                {
                    var ctx = await _http.GetContextAsync();
                    _ = Task.Run(() => Answer(ctx));
                }
            });
        }

        private async Task Answer(HttpListenerContext ctx)
        {
            var res = ctx.Response;
            try
            {
                // /<app>/<file> or /<app>/call/<name>
                var path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/');
                var slash = path.IndexOf('/');
                var app = CallTarget.Find(slash < 0 ? path : path.Substring(0, slash));
                var rest = slash < 0 ? "" : path.Substring(slash + 1);
                byte[] body;
                if (path == "sideload.js") { body = Encoding.UTF8.GetBytes(Bridge); res.ContentType = "text/javascript"; }
                else if (app == null) { res.StatusCode = 404; body = Encoding.UTF8.GetBytes("no such app"); }
                else if (slash < 0) { res.Redirect("/" + app.Id + "/"); body = new byte[0]; }
                else if (rest == "events" && app is SurfaceHandle events)
                {
                    var after = int.TryParse(ctx.Request.QueryString["after"], out var n) ? n : 0;
                    body = Encoding.UTF8.GetBytes(await _onMainThread(() => Newtonsoft.Json.JsonConvert.SerializeObject(
                        events.Events.Skip(after).Select(e => new[] { e.name, e.payload }))));
                    res.ContentType = "application/json";
                }
                else if (rest.StartsWith("image/") && app is SurfaceHandle images)
                {
                    body = images.Images.TryGetValue(rest.Substring(6), out var png) ? png : new byte[0];
                    res.ContentType = "image/png";
                }
                else if (rest.StartsWith("call/") && ctx.Request.HttpMethod == "POST")
                {
                    var arg = await new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
                    var name = rest.Substring(5);
                    body = Encoding.UTF8.GetBytes(await _onMainThread(() => app.Call(name, arg) ?? "") );
                    res.ContentType = "application/json";
                }
                else
                {
                    body = app.Bundle.Read(rest.Length == 0 ? "index.html" : rest);
                    if (body == null) { res.StatusCode = 404; body = new byte[0]; }
                    else if (rest.Length == 0 || rest == "index.html")
                    {
                        var html = Encoding.UTF8.GetString(body).Replace("<head>", "<head><script src=\"/sideload.js\"></script>");
                        body = Encoding.UTF8.GetBytes(html);
                        res.ContentType = "text/html; charset=utf-8";
                    }
                }
                await res.OutputStream.WriteAsync(body);
            }
            catch (Exception e) { Console.Error.WriteLine("[server] " + e.Message); res.StatusCode = 500; }
            finally { res.Close(); }
        }
    }
}
