// The start: does Unity's part for Gii's scripts: builds the scene, runs the frame loop on real time and
// takes the player's input typed on the console, a command a line.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

public static class Program
{
    private static readonly Stopwatch _clock = Stopwatch.StartNew();
    private static double _lastFrame;

    public static void Main()
    {
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lines.Add(line);
            }
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        var controller = GiiScene.Build();
        var commands = new GiiCommands(controller, Frame);
        while (!PlayerLoop.QuitRequested)
        {
            if (lines.TryTake(out var line))
            {
                commands.Run(line);
            }
            else if (lines.IsCompleted)
            {
                Application.Quit();
            }
            Frame();
        }
        // The frames after Quit let the leave reach the server.
        PlayerLoop.RunUntil(() => false, 1f);
    }

    /// <summary>One frame on real time, about sixty a second.</summary>
    private static void Frame()
    {
        var wait = _lastFrame + 1.0 / 60 - _clock.Elapsed.TotalSeconds;
        if (wait > 0)
        {
            Thread.Sleep(TimeSpan.FromSeconds(wait));
        }
        var now = _clock.Elapsed.TotalSeconds;
        PlayerLoop.Frame((float)Math.Min(now - _lastFrame, 0.1));
        _lastFrame = now;
    }
}
