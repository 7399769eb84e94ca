/*
 * Keeps a list of pending waits, each an end time in stopwatch milliseconds paired with an ETTask,
 * and completes them when the entity Update system runs. Awake must run first: it publishes
 * Instance and starts the stopwatch, whose elapsed time is the clock both for setting and for
 * checking end times.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace ET
{
    [ObjectSystem]
    public class TimerComponentAwakeSystem : AwakeSystem<TimerComponent>
    {
        public override void Awake(TimerComponent self)
        {
            self.Awake();
        }
    }

    [ObjectSystem]
    public class TimerComponentUpdateSystem : UpdateSystem<TimerComponent>
    {
        public override void Update(TimerComponent self)
        {
            self.Update();
        }
    }

    /// <summary>
    /// Each update completes the waits whose end has passed on a stopwatch; a frame wait ends at
    /// the next update. Waits added while completing wait for the next update.
    /// </summary>
    public class TimerComponent : Entity
    {
        public static TimerComponent Instance { get; private set; }

        private readonly Stopwatch stopwatch = new Stopwatch();
        private List<(long, ETTask)> waits = new List<(long, ETTask)>();

        public void Awake()
        {
            Instance = this;
            this.stopwatch.Start();
        }

        public void Update()
        {
            long now = this.stopwatch.ElapsedMilliseconds;
            List<(long, ETTask)> current = this.waits;
            // Swapping in a fresh list keeps the foreach off a list that a continuation run by
            // SetResult could otherwise change under it.
            this.waits = new List<(long, ETTask)>();
            foreach ((long end, ETTask tcs) in current)
            {
                if (end <= now)
                {
                    tcs.SetResult();
                }
                else
                {
                    this.waits.Add((end, tcs));
                }
            }
        }

        public ETTask WaitFrameAsync()
        {
            return this.Wait(0);
        }

        public ETTask WaitForSecondAsync(float seconds)
        {
            // Seconds are truncated to whole milliseconds, so 0.0015 gives 1 ms. A negative value
            // gives an end that has already passed, which completes at the next Update.
            return this.Wait(this.stopwatch.ElapsedMilliseconds + (long)(seconds * 1000));
        }

        private ETTask Wait(long end)
        {
            ETTask tcs = ETTask.Create(true);
            this.waits.Add((end, tcs));
            return tcs;
        }
    }
}
