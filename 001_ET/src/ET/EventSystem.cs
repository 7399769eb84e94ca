/*
 * Finds systems and event handlers by reflection and drives entity lifecycles. Add instantiates
 * [ObjectSystem] classes keyed by the entity type they serve, and IEvent classes keyed by event
 * type. Register runs on creation: entities with a start system wait in a queue until the next
 * Update, and then, like the rest, join the update or fixed-update list if they have such systems.
 * Systems are looked up by the entity's exact runtime type, so a subclass does not run its base's
 * systems. Publish and PublishAsync dispatch on the static type T of the value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ET
{
    public enum DLLType
    {
        Core,
        Hotfix,
    }

    public class BaseAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ObjectSystemAttribute : BaseAttribute
    {
    }

    /// <summary>
    /// Holds the [ObjectSystem] systems and the event handlers of the added assemblies. Awake runs
    /// on creation, Start before an entity's first Update and FixedUpdate, Destroy on Dispose.
    /// </summary>
    public sealed class EventSystem
    {
        /// <summary>
        /// A shared empty result for entities without systems, so lookups allocate nothing; it must
        /// stay empty.
        /// </summary>
        private static readonly List<object> None = new List<object>();

        private readonly Dictionary<DLLType, Assembly> assemblies = new Dictionary<DLLType, Assembly>();
        private readonly Dictionary<Type, List<object>> systems = new Dictionary<Type, List<object>>();
        private readonly Dictionary<Type, List<object>> events = new Dictionary<Type, List<object>>();
        private readonly Queue<Entity> starts = new Queue<Entity>();
        private readonly List<Entity> updates = new List<Entity>();
        private readonly List<Entity> fixedUpdates = new List<Entity>();

        /// <summary>
        /// Core and Hotfix may be one assembly: the distinct assemblies are scanned again as a
        /// whole, so each system and handler is held once.
        /// </summary>
        public void Add(DLLType dllType, Assembly assembly)
        {
            // Replacing the Hotfix entry drops its old types, because only the assemblies now in
            // the dictionary are rescanned. Entities that are already registered keep their list
            // places and pick up the new system instances on their next call.
            this.assemblies[dllType] = assembly;
            this.systems.Clear();
            this.events.Clear();
            foreach (Type type in this.assemblies.Values.Distinct().SelectMany(a => a.GetTypes()))
            {
                // Abstract bases and open generics such as AwakeSystem<T> cannot be instantiated.
                if (type.IsAbstract || type.IsGenericTypeDefinition)
                {
                    continue;
                }

                // inherit is false, so the attribute must sit on the class itself. Such a class
                // must implement ISystemType and have a parameterless constructor, or the scan
                // throws.
                if (type.IsDefined(typeof(ObjectSystemAttribute), false))
                {
                    ISystemType system = (ISystemType)Activator.CreateInstance(type);
                    GetList(this.systems, system.Type()).Add(system);
                }
                else if (typeof(IEvent).IsAssignableFrom(type))
                {
                    // A class marked [ObjectSystem] is taken only as a system, never also as a
                    // handler.
                    IEvent handler = (IEvent)Activator.CreateInstance(type);
                    GetList(this.events, handler.Type()).Add(handler);
                }
            }
        }

        private static List<object> GetList(Dictionary<Type, List<object>> dict, Type type)
        {
            if (!dict.TryGetValue(type, out List<object> list))
            {
                list = new List<object>();
                dict.Add(type, list);
            }
            return list;
        }

        private List<object> GetSystems(Entity entity)
        {
            return this.systems.TryGetValue(entity.GetType(), out List<object> list) ? list : None;
        }

        /// <summary>
        /// An entity with a start system waits in the start queue; it enters the update lists once
        /// it has started.
        /// </summary>
        public void Register(Entity entity)
        {
            // Register runs before Awake. The queue is drained only in Update, so Start comes at
            // the next Update, after Awake and before the entity's first update tick.
            if (this.GetSystems(entity).Any(s => s is IStartSystem))
            {
                this.starts.Enqueue(entity);
                return;
            }
            this.AddTicks(entity);
        }

        private void AddTicks(Entity entity)
        {
            List<object> list = this.GetSystems(entity);
            if (list.Any(s => s is IUpdateSystem))
            {
                this.updates.Add(entity);
            }
            if (list.Any(s => s is IFixedUpdateSystem))
            {
                this.fixedUpdates.Add(entity);
            }
        }

        public void Awake(Entity entity)
        {
            // Only parameterless awake systems match here. Exceptions are not caught, so a failing
            // awake reaches the code that created the entity.
            foreach (object system in this.GetSystems(entity))
            {
                (system as IAwakeSystem)?.Run(entity);
            }
        }

        public void Awake<A>(Entity entity, A a)
        {
            // Matching uses the argument's static type: AwakeSystem<T, string> is not run by
            // Awake<object>.
            foreach (object system in this.GetSystems(entity))
            {
                (system as IAwakeSystem<A>)?.Run(entity, a);
            }
        }

        public void Awake<A, B>(Entity entity, A a, B b)
        {
            foreach (object system in this.GetSystems(entity))
            {
                (system as IAwakeSystem<A, B>)?.Run(entity, a, b);
            }
        }

        public void Awake<A, B, C>(Entity entity, A a, B b, C c)
        {
            foreach (object system in this.GetSystems(entity))
            {
                (system as IAwakeSystem<A, B, C>)?.Run(entity, a, b, c);
            }
        }

        public void Destroy(Entity entity)
        {
            this.Run<IDestroySystem>(entity);
        }

        public void Update()
        {
            // The loop drains the queue fully, so entities enqueued by a Start also start in this
            // same call.
            while (this.starts.Count > 0)
            {
                Entity entity = this.starts.Dequeue();
                // An entity disposed before its Start is dropped and never ticked.
                if (entity.IsDisposed)
                {
                    continue;
                }
                this.Run<IStartSystem>(entity);
                // The entity joins the list before the tick below, so its first Update follows its
                // Start in the same call.
                this.AddTicks(entity);
            }
            this.Tick<IUpdateSystem>(this.updates);
        }

        public void FixedUpdate()
        {
            this.Tick<IFixedUpdateSystem>(this.fixedUpdates);
        }

        /// <summary>
        /// Entities added while ticking wait for the next tick; disposed ones are dropped.
        /// </summary>
        private void Tick<T>(List<Entity> entities) where T : IRunSystem
        {
            // Counted once: with 3 entities and a fourth added during the loop, count stays 3 and
            // the fourth first runs next tick.
            int count = entities.Count;
            for (int i = 0; i < count; ++i)
            {
                // An entity disposed earlier in this tick by another entity's system is skipped.
                if (!entities[i].IsDisposed)
                {
                    this.Run<T>(entities[i]);
                }
            }
            // Removal waits until after the loop so the indices stay valid while ticking.
            entities.RemoveAll(e => e.IsDisposed);
        }

        /// <summary>
        /// A failing system is logged so the other entities still run.
        /// </summary>
        private void Run<T>(Entity entity) where T : IRunSystem
        {
            // The try is per system, so a failure also leaves the entity's other systems running.
            foreach (object system in this.GetSystems(entity))
            {
                if (system is T run)
                {
                    try
                    {
                        run.Run(entity);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError(e);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the handlers of T; asynchronous ones are started and not awaited.
        /// </summary>
        public void Publish<T>(T a)
        {
            if (!this.events.TryGetValue(typeof(T), out List<object> handlers))
            {
                return;
            }
            foreach (object handler in handlers)
            {
                // An exception from a synchronous handler leaves Publish and skips the handlers
                // after it; a failure inside an asynchronous handler's task is logged by
                // Coroutine.
                if (handler is AEvent<T> aEvent)
                {
                    aEvent.Handle(a);
                }
                else if (handler is AEventAsync<T> aEventAsync)
                {
                    aEventAsync.Handle(a).Coroutine();
                }
            }
        }

        /// <summary>
        /// Runs the handlers of T one after another, awaiting each asynchronous one.
        /// </summary>
        public async ETTask PublishAsync<T>(T a)
        {
            if (!this.events.TryGetValue(typeof(T), out List<object> handlers))
            {
                return;
            }
            foreach (object handler in handlers)
            {
                if (handler is AEvent<T> aEvent)
                {
                    aEvent.Handle(a);
                }
                else if (handler is AEventAsync<T> aEventAsync)
                {
                    // The loop suspends here, so the next handler starts only after this task
                    // completes; a failure ends PublishAsync with that exception.
                    await aEventAsync.Handle(a);
                }
            }
        }
    }
}
