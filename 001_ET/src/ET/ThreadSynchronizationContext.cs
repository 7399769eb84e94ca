using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

namespace ET
{
    /// <summary>
    /// Set as the main thread's context, so continuations of awaited Tasks, posted from any thread,
    /// run in Update on the main thread.
    /// </summary>
    public class ThreadSynchronizationContext : SynchronizationContext
    {
        public static ThreadSynchronizationContext Instance { get; } = new ThreadSynchronizationContext();

        private readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();

        public void Update()
        {
            while (this.queue.TryDequeue(out Action action))
            {
                // An async void method rethrows its failure through Post; it is logged here.
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
            }
        }

        public override void Post(SendOrPostCallback callback, object state)
        {
            this.queue.Enqueue(() => callback(state));
        }
    }
}
