/*
 * Turns Unity's AssetBundleRequest into an awaitable ETTask. LoadAllAssetsAsync starts the request
 * and returns a pending task. Each frame the update system checks the request, and once it is done
 * it completes the task with every asset. Awake must run first so there is a bundle to load from.
 */
using UnityEngine;

namespace ET
{
    [ObjectSystem]
    public class AssetsLoaderAsyncAwakeSystem : AwakeSystem<AssetsLoaderAsync, AssetBundle>
    {
        public override void Awake(AssetsLoaderAsync self, AssetBundle a)
        {
            self.Awake(a);
        }
    }

    [ObjectSystem]
    public class AssetsLoaderAsyncUpdateSystem : UpdateSystem<AssetsLoaderAsync>
    {
        public override void Update(AssetsLoaderAsync self)
        {
            self.Update();
        }
    }

    /// <summary>
    /// Loads all assets of a bundle asynchronously; the update system polls the request.
    /// </summary>
    public class AssetsLoaderAsync : Entity
    {
        private AssetBundle assetBundle;
        private AssetBundleRequest request;
        private ETTask<UnityEngine.Object[]> tcs;

        public void Awake(AssetBundle ab)
        {
            this.assetBundle = ab;
        }

        public void Update()
        {
            // With no pending task there is nothing to poll, and request is never read before a
            // load has started.
            if (this.tcs == null || !this.request.isDone)
            {
                return;
            }

            // The field is cleared before SetResult because the awaiting continuation runs inside
            // it and may start another load, which sets a new tcs.
            ETTask<UnityEngine.Object[]> t = this.tcs;
            this.tcs = null;
            t.SetResult(this.request.allAssets);
        }

        public ETTask<UnityEngine.Object[]> LoadAllAssetsAsync()
        {
            this.tcs = ETTask<UnityEngine.Object[]>.Create(true);
            this.request = this.assetBundle.LoadAllAssetsAsync();
            return this.tcs;
        }
    }
}
