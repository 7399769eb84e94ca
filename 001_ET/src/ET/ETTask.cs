/*
 * Provides a lightweight awaitable task and the builders that let async methods return it. An
 * async method runs synchronously in Start until it awaits a task that is not yet complete. The
 * awaiter then stores the state machine's MoveNext as its single continuation, and SetResult or
 * SetException invokes it on the completing thread. ETTask<T> stores its result before completing,
 * and GetResult rethrows a captured exception with its original stack.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using UnityEngine;

namespace ET
{
    /// <summary>
    /// A task that is its own completion source and awaiter. The continuation of its one awaiter
    /// runs inside SetResult or SetException; a task completed before the await is read at once.
    /// </summary>
    [AsyncMethodBuilder(typeof(ETAsyncTaskMethodBuilder))]
    public class ETTask : ICriticalNotifyCompletion
    {
        /// <summary>
        /// Awaiting it continues at once; since it is shared and already completed, any attempt to
        /// complete it throws.
        /// </summary>
        public static ETTask CompletedTask { get; } = new ETTask { IsCompleted = true };

        private ExceptionDispatchInfo exception;
        /// <summary>
        /// Only one continuation is kept: a second awaiter registered before completion replaces
        /// the first.
        /// </summary>
        private Action continuation;

        /// <summary>
        /// Tasks are not pooled: fromPool is accepted and ignored.
        /// </summary>
        public static ETTask Create(bool fromPool = false)
        {
            return new ETTask();
        }

        public bool IsCompleted { get; private set; }

        public ETTask GetAwaiter()
        {
            return this;
        }

        public void GetResult()
        {
            // Rethrows the captured exception with its original stack; on a task that is not yet
            // complete it returns without waiting.
            this.exception?.Throw();
        }

        public void SetResult()
        {
            this.Complete(null);
        }

        public bool TrySetResult()
        {
            // Returns false where SetResult would throw on a completed task.
            if (this.IsCompleted)
            {
                return false;
            }
            this.Complete(null);
            return true;
        }

        public void SetException(Exception e)
        {
            this.Complete(ExceptionDispatchInfo.Capture(e));
        }

        private void Complete(ExceptionDispatchInfo e)
        {
            // Completing twice throws, and that includes SetException after SetResult.
            if (this.IsCompleted)
            {
                throw new InvalidOperationException("ETTask is already completed");
            }
            this.IsCompleted = true;
            this.exception = e;
            // The continuation is cleared before it runs, so it can never be invoked a second time
            // and the task no longer references it.
            Action action = this.continuation;
            this.continuation = null;
            action?.Invoke();
        }

        public void OnCompleted(Action action)
        {
            this.UnsafeOnCompleted(action);
        }

        public void UnsafeOnCompleted(Action action)
        {
            // A task that is already complete runs the continuation at once, on the caller's
            // stack.
            if (this.IsCompleted)
            {
                action();
                return;
            }
            this.continuation = action;
        }

        /// <summary>
        /// Fire and forget: a failure is logged.
        /// </summary>
        public void Coroutine()
        {
            // Nothing waits here, so the caller goes on; the logging lambda becomes the task's
            // continuation.
            this.UnsafeOnCompleted(() =>
            {
                try
                {
                    this.GetResult();
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
            });
        }
    }

    [AsyncMethodBuilder(typeof(ETAsyncTaskMethodBuilder<>))]
    public class ETTask<T> : ETTask
    {
        private T result;

        public new static ETTask<T> Create(bool fromPool = false)
        {
            return new ETTask<T>();
        }

        public new ETTask<T> GetAwaiter()
        {
            return this;
        }

        public new T GetResult()
        {
            // A stored exception is thrown first, so result is returned only on success.
            base.GetResult();
            return this.result;
        }

        public void SetResult(T value)
        {
            // The value is stored before completion so that a continuation running inside
            // SetResult can read it.
            this.result = value;
            this.SetResult();
        }

        public bool TrySetResult(T value)
        {
            if (this.IsCompleted)
            {
                return false;
            }
            this.SetResult(value);
            return true;
        }
    }

    public struct ETAsyncTaskMethodBuilder
    {
        private ETTask tcs;

        public static ETAsyncTaskMethodBuilder Create()
        {
            // Each async call gets a fresh task; tcs is a reference, so every copy of this struct
            // shares that one task.
            return new ETAsyncTaskMethodBuilder { tcs = new ETTask() };
        }

        public ETTask Task => this.tcs;

        public void SetResult()
        {
            this.tcs.SetResult();
        }

        public void SetException(Exception e)
        {
            this.tcs.SetException(e);
        }

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            // Runs the method body synchronously until its end or its first await on an incomplete
            // task.
            stateMachine.MoveNext();
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine) where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            awaiter.OnCompleted(stateMachine.MoveNext);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine) where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            // MoveNext is passed as the continuation, so the method resumes inside the awaited
            // task's SetResult or SetException.
            awaiter.UnsafeOnCompleted(stateMachine.MoveNext);
        }

        /// <summary>
        /// Left empty; the builder keeps no reference to the state machine.
        /// </summary>
        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
        }
    }

    public struct ETAsyncTaskMethodBuilder<T>
    {
        private ETTask<T> tcs;

        public static ETAsyncTaskMethodBuilder<T> Create()
        {
            return new ETAsyncTaskMethodBuilder<T> { tcs = new ETTask<T>() };
        }

        public ETTask<T> Task => this.tcs;

        public void SetResult(T result)
        {
            // Awaiters receive the value through ETTask<T>.SetResult, which stores it before their
            // continuation runs.
            this.tcs.SetResult(result);
        }

        public void SetException(Exception e)
        {
            this.tcs.SetException(e);
        }

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            stateMachine.MoveNext();
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine) where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            awaiter.OnCompleted(stateMachine.MoveNext);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine) where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            awaiter.UnsafeOnCompleted(stateMachine.MoveNext);
        }

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
        }
    }
}
