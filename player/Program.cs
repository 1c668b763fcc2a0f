// The start: `player phone|desktop` builds that role's scene and runs its frames, about every 50 ms, each followed
// by the typed lines that came in, one action each; quit or the end of input quits.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args is not (["phone"] or ["desktop"]))
        {
            Console.Error.WriteLine("usage: dotnet run --project player -- phone|desktop");
            return 2;
        }
        var scene = new RoleScene(args[0] == "desktop");
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;)
                lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        PlayerLoop.Begin();
        var clock = Stopwatch.StartNew();
        for (var running = true; running && !lines.IsCompleted; Thread.Sleep(50))
        {
            PlayerLoop.Frame((float)clock.Elapsed.TotalSeconds);
            clock.Restart();
            while (running && lines.TryTake(out var line))
                running = scene.Act(line);
        }
        PlayerLoop.Quit();
        return 0;
    }
}
