/*
 * The Awake system hands a UI entity its name and GameObject. Disposing the entity destroys that
 * GameObject.
 */
using UnityEngine;

namespace ET
{
    [ObjectSystem]
    public class UIAwakeSystem : AwakeSystem<UI, string, GameObject>
    {
        public override void Awake(UI self, string name, GameObject gameObject)
        {
            self.Awake(name, gameObject);
        }
    }

    /// <summary>
    /// One screen: its name and its GameObject, which is destroyed with it.
    /// </summary>
    public sealed class UI : Entity
    {
        public string Name { get; private set; }
        public GameObject GameObject { get; private set; }

        public void Awake(string name, GameObject gameObject)
        {
            this.Name = name;
            this.GameObject = gameObject;
        }

        public override void Dispose()
        {
            // This guard turns a repeated Dispose into a no-op, so Destroy runs only once.
            if (this.IsDisposed)
            {
                return;
            }

            base.Dispose();

            UnityEngine.Object.Destroy(this.GameObject);
            // After disposal GameObject reads null rather than pointing at the destroyed object.
            this.GameObject = null;
        }
    }
}
