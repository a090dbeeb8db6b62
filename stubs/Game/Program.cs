// The stand-in game's start: settings from the command line, then typed commands from standard
// input, and the pages served on 127.0.0.1. Between commands the game keeps running frames, as a
// game does.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using StandIn;

var userData = Path.Combine(Environment.CurrentDirectory, "UserData");
var town = Path.Combine(AppContext.BaseDirectory, "town.json");
var port = 8377;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--userdata": userData = args[i + 1]; break;
        case "--town": town = args[i + 1]; break;
        case "--port": port = int.Parse(args[i + 1]); break;
        default: Console.Error.WriteLine("unknown setting " + args[i]); return 2;
    }
}

var game = new Game(userData, town);
game.Boot();
// Work for the main thread: typed lines and the pages' calls.
var work = new BlockingCollection<Action>();
new Server(port, f =>
{
    var done = new TaskCompletionSource<string>();
    work.Add(() => done.SetResult(f()));
    return done.Task;
}).Start();
Console.WriteLine($"> game ready; UserData {game.UserData}; pages on http://127.0.0.1:{port}/<app>/");

var quit = false;
new Thread(() =>
{
    string l;
    while ((l = Console.ReadLine()) != null)
    {
        var line = l;
        work.Add(() =>
        {
            var reply = game.Execute(line);
            if (reply.Length > 0) Console.WriteLine("> " + reply);
            quit |= line.Trim() == "quit";
            if (UnityEngine.Application.QuitRequested && !quit) { Console.WriteLine("> the game closes"); quit = true; }
        });
    }
    work.Add(() => { if (!quit) game.Execute("quit"); quit = true; });
}) { IsBackground = true }.Start();

while (!quit)
{
    if (work.TryTake(out var job, 16)) job();
    else game.Execute("frames 1");
}
return 0;
