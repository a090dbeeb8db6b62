// The stand-in game's start: settings from the command line, then typed commands from standard
// input. Between commands the game keeps running frames, as a game does.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using StandIn;

var userData = Path.Combine(Environment.CurrentDirectory, "UserData");
var town = Path.Combine(AppContext.BaseDirectory, "town.json");
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--userdata": userData = args[i + 1]; break;
        case "--town": town = args[i + 1]; break;
        default: Console.Error.WriteLine("unknown setting " + args[i]); return 2;
    }
}

var game = new Game(userData, town);
game.Boot();
Console.WriteLine("> game ready; UserData " + game.UserData);

var lines = new BlockingCollection<string>();
new Thread(() =>
{
    string l;
    while ((l = Console.ReadLine()) != null) lines.Add(l);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

while (true)
{
    if (lines.TryTake(out var line, 16))
    {
        var reply = game.Execute(line);
        if (reply.Length > 0) Console.WriteLine("> " + reply);
        if (line.Trim() == "quit") return 0;
    }
    else if (lines.IsCompleted)
    {
        game.Execute("quit");
        return 0;
    }
    else game.Execute("frames 1");
}
