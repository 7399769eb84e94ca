using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using IngameDebugConsole;
using UnityEngine;

namespace ET
{
    /// <summary>
    /// Starts the program as Unity's player would: the start scene, then the player loop at about
    /// 60 frames a second until standard input closes or the program is interrupted, then quits.
    /// Each line of standard input, one a frame, goes to the stand-in's input device and screen
    /// (click, type, mouse, screen) or else to the in-game debug console.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var lines = new BlockingCollection<string>();
            var quit = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; quit.Set(); };
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Add(line);
                quit.Set();
            }) { IsBackground = true }.Start();

            StartScene.Create();
            var frame = Stopwatch.StartNew();
            while (!quit.IsSet || lines.Count > 0)
            {
                if (lines.TryTake(out string line) && !Device.Run(line))
                {
                    UnityEngine.Object.FindObjectsOfType<DebugLogManager>(true)[0].Type(line);
                }
                PlayerLoop.RunFrame();
                int rest = 16 - (int)frame.ElapsedMilliseconds;
                if (rest > 0) quit.Wait(rest);
                frame.Restart();
            }
            PlayerLoop.Quit();
        }
    }
}
