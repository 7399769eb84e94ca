/*
 * Wraps a loaded AssetBundle in an entity. The awake system passes the name and the bundle to
 * Awake, which sets the count to one. Dispose unloads the bundle a single time.
 */
using UnityEngine;

namespace ET
{
    [ObjectSystem]
    public class ABInfoAwakeSystem : AwakeSystem<ABInfo, string, AssetBundle>
    {
        public override void Awake(ABInfo self, string name, AssetBundle assetBundle)
        {
            self.Awake(name, assetBundle);
        }
    }

    /// <summary>
    /// A loaded bundle and its reference count. Disposing it unloads the bundle with its assets.
    /// </summary>
    public class ABInfo : Entity
    {
        public string Name { get; private set; }
        public int RefCount;
        public AssetBundle AssetBundle { get; private set; }

        public void Awake(string name, AssetBundle assetBundle)
        {
            this.Name = name;
            this.AssetBundle = assetBundle;
            // Starts at 1 for the caller that created the entity; nothing in this class reads or
            // lowers it.
            this.RefCount = 1;
        }

        public override void Dispose()
        {
            // A second Dispose returns here, so the bundle is never unloaded twice.
            if (this.IsDisposed)
            {
                return;
            }

            // Destroy systems, components and children are handled before the bundle goes away.
            base.Dispose();

            this.AssetBundle?.Unload(true);
            this.AssetBundle = null;
        }
    }
}
