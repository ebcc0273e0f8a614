// The example host: boots the stand-in game, lets the BepInEx chainloader add the plug-in, and runs
// Unity's frames until "quit", passing console lines to Unity's input or to the game's action lines.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using GameStub;
using UnityEngine;
using UnityEngine.StandIn;

var lines = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) lines.Add(line.Trim());
    lines.Add("quit");
}) { IsBackground = true }.Start();

Stand.Boot();
Chainloader.Start(Path.Combine(AppContext.BaseDirectory, "plugins"));

var clock = Stopwatch.StartNew();
for (long frame = 1; ; frame++)
{
    while (lines.TryTake(out var line))
    {
        if (line.Length == 0) continue;
        var words = line.Split(' ', 2);
        var rest = words.Length > 1 ? words[1] : "";
        switch (words[0])
        {
            case "quit":
                Frames.Quit();
                return 0;
            case "key":
                var keys = rest.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim(), true)).ToArray();
                foreach (var k in keys.Take(keys.Length - 1)) Keys.Hold(k);
                Keys.Press(keys[^1]);
                Frames.Step();
                foreach (var k in keys.Take(keys.Length - 1)) Keys.Release(k);
                break;
            case "click":
                Gui.Click(rest);
                break;
            case "type":
                Gui.Type(rest);
                break;
            case "gui":
                Console.WriteLine(Gui.Print());
                break;
            default:
                if (!Stand.Act(line)) Console.WriteLine("[Jogo] ? " + line);
                break;
        }
    }
    Frames.Step();
    // About 60 frames per second, on the real clock.
    var wait = frame * 1000 / 60 - clock.ElapsedMilliseconds;
    if (wait > 0) Thread.Sleep((int)wait);
}
