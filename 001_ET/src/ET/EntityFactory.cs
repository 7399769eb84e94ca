namespace ET
{
    /// <summary>
    /// Creates an entity as a child of parent and runs its awake system with the given arguments.
    /// Entities are not pooled: fromPool is accepted and ignored.
    /// </summary>
    public static class EntityFactory
    {
        public static T Create<T>(Entity parent) where T : Entity, new()
        {
            T entity = parent.New<T>(false);
            Game.EventSystem.Awake(entity);
            return entity;
        }

        public static T Create<T, A>(Entity parent, A a) where T : Entity, new()
        {
            T entity = parent.New<T>(false);
            Game.EventSystem.Awake(entity, a);
            return entity;
        }

        public static T Create<T, A, B>(Entity parent, A a, B b) where T : Entity, new()
        {
            T entity = parent.New<T>(false);
            Game.EventSystem.Awake(entity, a, b);
            return entity;
        }

        public static T CreateWithParent<T>(Entity parent) where T : Entity, new()
        {
            return Create<T>(parent);
        }

        public static T CreateWithParent<T, A, B, C>(Entity parent, A a, B b, C c, bool fromPool = false) where T : Entity, new()
        {
            T entity = parent.New<T>(false);
            Game.EventSystem.Awake(entity, a, b, c);
            return entity;
        }
    }
}
