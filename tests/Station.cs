using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ET
{
    /// <summary>The program, started once through the example's start code and driven frame by frame.</summary>
    public static class Station
    {
        private static bool started;

        /// <summary>The test thread is the program's main thread: awaits come back to it as Init arranges.</summary>
        public static void Start()
        {
            SynchronizationContext.SetSynchronizationContext(ThreadSynchronizationContext.Instance);
            if (started) return;
            started = true;
            StartScene.Create();
            Assert.True(RunUntil(() => Game.Scene.GetComponent<UIComponent>()?.Get(UIType.UIDraw) != null));
            Frames(2);
        }

        /// <summary>Runs frames until the condition holds or the time is up; returns the condition.</summary>
        public static bool RunUntil(Func<bool> condition, double seconds = 10)
        {
            SynchronizationContext.SetSynchronizationContext(ThreadSynchronizationContext.Instance);
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                PlayerLoop.RunFrame();
                Thread.Sleep(5);
            }
            return true;
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) PlayerLoop.RunFrame();
        }
    }
}
