using System;

namespace ET
{
    public interface IEvent
    {
        Type Type();
    }

    /// <summary>
    /// Handler of the event A. Non-abstract subclasses are found by EventSystem.Add.
    /// </summary>
    public abstract class AEvent<A> : IEvent
    {
        public Type Type() => typeof(A);

        protected abstract void Run(A a);

        public void Handle(A a)
        {
            this.Run(a);
        }
    }

    public abstract class AEventAsync<A> : IEvent
    {
        public Type Type() => typeof(A);

        protected abstract ETTask Run(A a);

        public ETTask Handle(A a)
        {
            return this.Run(a);
        }
    }
}
