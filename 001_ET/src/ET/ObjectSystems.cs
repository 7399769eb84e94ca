/*
 * Defines the system interfaces that EventSystem dispatches on, and generic bases that cast the
 * entity to its concrete type. Each base returns typeof(T) from Type(), which EventSystem uses as
 * the lookup key, and forwards Run to a typed abstract method. Awake with arguments uses its own
 * interfaces, not IRunSystem, so the shared Run path does not reach them.
 */
using System;

namespace ET
{
    public interface ISystemType
    {
        Type Type();
    }

    public interface IRunSystem : ISystemType
    {
        /// <summary>
        /// EventSystem calls it only with entities whose runtime type equals the system's Type().
        /// </summary>
        void Run(Entity entity);
    }

    public interface IAwakeSystem : IRunSystem
    {
    }

    /// <summary>
    /// Matched by EventSystem's Awake&lt;A&gt; through the argument type A, so AwakeSystem&lt;T,
    /// string&gt; and AwakeSystem&lt;T, object&gt; are different systems.
    /// </summary>
    public interface IAwakeSystem<A> : ISystemType
    {
        void Run(Entity entity, A a);
    }

    public interface IAwakeSystem<A, B> : ISystemType
    {
        void Run(Entity entity, A a, B b);
    }

    public interface IAwakeSystem<A, B, C> : ISystemType
    {
        void Run(Entity entity, A a, B b, C c);
    }

    public interface IStartSystem : IRunSystem
    {
    }

    public interface IUpdateSystem : IRunSystem
    {
    }

    public interface IFixedUpdateSystem : IRunSystem
    {
    }

    public interface IDestroySystem : IRunSystem
    {
    }

    public abstract class AwakeSystem<T> : IAwakeSystem where T : Entity
    {
        public Type Type() => typeof(T);

        /// <summary>
        /// The cast throws InvalidCastException for any other entity type.
        /// </summary>
        public void Run(Entity entity) => this.Awake((T)entity);

        public abstract void Awake(T self);
    }

    public abstract class AwakeSystem<T, A> : IAwakeSystem<A> where T : Entity
    {
        public Type Type() => typeof(T);

        public void Run(Entity entity, A a) => this.Awake((T)entity, a);

        public abstract void Awake(T self, A a);
    }

    public abstract class AwakeSystem<T, A, B> : IAwakeSystem<A, B> where T : Entity
    {
        public Type Type() => typeof(T);

        public void Run(Entity entity, A a, B b) => this.Awake((T)entity, a, b);

        public abstract void Awake(T self, A a, B b);
    }

    public abstract class AwakeSystem<T, A, B, C> : IAwakeSystem<A, B, C> where T : Entity
    {
        public Type Type() => typeof(T);

        public void Run(Entity entity, A a, B b, C c) => this.Awake((T)entity, a, b, c);

        public abstract void Awake(T self, A a, B b, C c);
    }

    /// <summary>
    /// Any start system on a type delays that entity's entry into the update lists until its Start
    /// has run.
    /// </summary>
    public abstract class StartSystem<T> : IStartSystem where T : Entity
    {
        public Type Type() => typeof(T);

        public void Run(Entity entity) => this.Start((T)entity);

        public abstract void Start(T self);
    }

    public abstract class UpdateSystem<T> : IUpdateSystem where T : Entity
    {
        public Type Type() => typeof(T);

        public void Run(Entity entity) => this.Update((T)entity);

        public abstract void Update(T self);
    }

    public abstract class FixedUpdateSystem<T> : IFixedUpdateSystem where T : Entity
    {
        public Type Type() => typeof(T);

        public void Run(Entity entity) => this.FixedUpdate((T)entity);

        public abstract void FixedUpdate(T self);
    }

    /// <summary>
    /// Runs inside Entity.Dispose before the components and children are disposed, so they are
    /// still reachable here.
    /// </summary>
    public abstract class DestroySystem<T> : IDestroySystem where T : Entity
    {
        public Type Type() => typeof(T);

        public void Run(Entity entity) => this.Destroy((T)entity);

        public abstract void Destroy(T self);
    }
}
