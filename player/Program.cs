// The start: builds the scene of one role and runs the engine stand-in's player loop about 20 times a
// second, taking one typed action a line from standard input; quit or the end of input quits.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1 || (args[0] != "phone" && args[0] != "desktop"))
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
        double last = 0;
        // A frame runs before each look at the typed lines, so the scene has started before the first action.
        for (var running = true; running && !lines.IsCompleted;)
        {
            var now = clock.Elapsed.TotalSeconds;
            PlayerLoop.Frame((float)(now - last));
            last = now;
            Thread.Sleep(50);
            while (running && lines.TryTake(out var line))
                running = Act(scene, line);
        }
        PlayerLoop.Quit();
        return 0;
    }

    private static bool Act(RoleScene scene, string line)
    {
        try
        {
            return scene.Act(line);
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
        {
            Console.WriteLine("Unknown action: " + line);
            return true;
        }
    }
}
