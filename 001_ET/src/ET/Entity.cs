using System;
using System.Collections.Generic;

namespace ET
{
    /// <summary>
    /// A node of the scene tree: components are kept one per type, other entities as children.
    /// Dispose runs the destroy systems, disposes the components and children, then leaves the
    /// parent.
    /// </summary>
    public class Entity : IDisposable
    {
        private Entity parent;
        private readonly Dictionary<Type, Entity> components = new Dictionary<Type, Entity>();
        private readonly List<Entity> children = new List<Entity>();

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Setting it moves the entity from its old parent's children to the new parent's.
        /// </summary>
        public Entity Parent
        {
            get => this.parent;
            set
            {
                this.parent?.Remove(this);
                this.parent = value;
                this.parent?.children.Add(this);
            }
        }

        public T GetParent<T>() where T : Entity
        {
            return this.parent as T;
        }

        public T GetComponent<T>() where T : Entity
        {
            this.components.TryGetValue(typeof(T), out Entity component);
            return component as T;
        }

        public T AddComponent<T>() where T : Entity, new()
        {
            T component = this.New<T>(true);
            Game.EventSystem.Awake(component);
            return component;
        }

        public T AddComponent<T, A>(A a) where T : Entity, new()
        {
            T component = this.New<T>(true);
            Game.EventSystem.Awake(component, a);
            return component;
        }

        public T CreateWithParent<T>() where T : Entity, new()
        {
            return EntityFactory.CreateWithParent<T>(this);
        }

        public T CreateWithParent<T, A>(A a) where T : Entity, new()
        {
            return EntityFactory.Create<T, A>(this, a);
        }

        public T CreateWithParent<T, A, B>(A a, B b) where T : Entity, new()
        {
            return EntityFactory.Create<T, A, B>(this, a, b);
        }

        /// <summary>
        /// Makes a child or a component of this entity and registers it for its systems; the
        /// caller runs its awake. A second component of one type throws.
        /// </summary>
        internal T New<T>(bool isComponent) where T : Entity, new()
        {
            T entity = new T();
            if (isComponent)
            {
                this.components.Add(typeof(T), entity);
                entity.parent = this;
            }
            else
            {
                entity.Parent = this;
            }
            Game.EventSystem.Register(entity);
            return entity;
        }

        private void Remove(Entity entity)
        {
            if (this.components.TryGetValue(entity.GetType(), out Entity component) && component == entity)
            {
                this.components.Remove(entity.GetType());
            }
            else
            {
                this.children.Remove(entity);
            }
        }

        public virtual void Dispose()
        {
            if (this.IsDisposed)
            {
                return;
            }
            this.IsDisposed = true;

            Game.EventSystem.Destroy(this);

            foreach (Entity component in new List<Entity>(this.components.Values))
            {
                component.Dispose();
            }
            foreach (Entity child in this.children.ToArray())
            {
                child.Dispose();
            }
            this.components.Clear();
            this.children.Clear();

            this.Parent = null;
        }
    }
}
