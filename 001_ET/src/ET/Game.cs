namespace ET
{
    /// <summary>
    /// The root entity. Every component of the game hangs under it.
    /// </summary>
    public sealed class Scene : Entity
    {
    }

    /// <summary>
    /// Entry points the host calls each frame. Scene and EventSystem are made on first use, so
    /// after Close the next use starts afresh.
    /// </summary>
    public static class Game
    {
        private static Scene scene;
        private static EventSystem eventSystem;

        public static Scene Scene => scene ??= new Scene();

        public static EventSystem EventSystem => eventSystem ??= new EventSystem();

        public static void Update()
        {
            // Continuations posted from other threads run first, on this thread.
            ThreadSynchronizationContext.Instance.Update();
            EventSystem.Update();
        }

        public static void FixedUpdate()
        {
            EventSystem.FixedUpdate();
        }

        public static void LateUpdate()
        {
            // No entity has a late update.
        }

        public static void Close()
        {
            scene?.Dispose();
            scene = null;
            eventSystem = null;
        }
    }
}
