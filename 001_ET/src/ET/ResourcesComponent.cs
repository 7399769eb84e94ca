/*
 * Loads and releases game assets in two ways: AssetBundles by name, whose assets are cached per
 * bundle and reference-counted, and Addressables keys resolved through ResourcesPathComponent and
 * cached per key. When several calls ask for the same bundle or key at once, only the first one
 * loads. The others park an ETTask in a pending list that is completed or failed when that load
 * ends. InitializeAsync and StartUpdateAsync drive Addressables start-up, the catalog check and
 * remote downloads. Scenes are tracked by name so each one is loaded once and can be unloaded
 * later.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace ET
{
	/// <summary>
	/// 资源组件
	/// </summary>
	public class ResourcesComponent : Entity
	{

		//记录 key：AssetBundleName ，string ： Asset名
		private readonly Dictionary<string, Dictionary<string, UnityEngine.Object>> resourceCache = new Dictionary<string, Dictionary<string, UnityEngine.Object>>();
		/// <summary>
		/// Loaded bundles by name, each with the reference count that UnloadOneBundle decrements.
		/// </summary>
		private readonly Dictionary<string, ABInfo> bundles = new Dictionary<string, ABInfo>();
		/// <summary>
		/// Callers waiting on a bundle whose download is in progress, keyed by bundle name.
		/// </summary>
		private readonly Dictionary<string, List<ETTask>> bundleLoadings = new Dictionary<string, List<ETTask>>();
		/// <summary>
		/// Tasks for each in-progress Addressables load, keyed by the lowered key; the first
		/// caller's task is in the list too.
		/// </summary>
		private readonly Dictionary<string, List<ETTask<UnityEngine.Object>>> addressableLoadings = new Dictionary<string, List<ETTask<UnityEngine.Object>>>();
		/// <summary>
		/// Handles of scenes that are loaded or still loading; a name is added as soon as its load
		/// starts.
		/// </summary>
		private readonly Dictionary<string, AsyncOperationHandle<SceneInstance>> sceneCache = new Dictionary<string, AsyncOperationHandle<SceneInstance>>();
		/// <summary>
		/// Assets loaded through Addressables, keyed by the name from GetAddressableKeyName.
		/// </summary>
		private readonly Dictionary<string, UnityEngine.Object> addressResourceCache = new Dictionary<string, UnityEngine.Object>();
		private ResourcesPathComponent _resourcesPathComponent;
		/// <summary>
		/// Receives downloaded bytes and total bytes once per frame while StartUpdateAsync
		/// downloads.
		/// </summary>
		public System.Action<long, long> Download_UpdateEvent;

		public static AssetBundleManifest AssetBundleManifestObject { get; set; }

		/// <summary>
		/// Fetched from Game.Scene on first use, then reused.
		/// </summary>
		private ResourcesPathComponent resourcesPathComponent
		{
			get
			{
				if (this._resourcesPathComponent == null)
				{
					this._resourcesPathComponent = Game.Scene.GetComponent<ResourcesPathComponent>();
				}
				return this._resourcesPathComponent;
			}
		}

		public override void Dispose()
		{
			if (this.IsDisposed)
			{
				return;
			}

			base.Dispose();

			// Unload(true) also destroys objects already loaded from each bundle.
			foreach (KeyValuePair<string, ABInfo> bundle in this.bundles)
			{
				Debug.Log("unload : " + bundle.Key);
				bundle.Value?.AssetBundle?.Unload(true);
			}

			this.bundles.Clear();
			this.resourceCache.Clear();
			this.bundleLoadings.Clear();
			this.addressableLoadings.Clear();
			this.sceneCache.Clear();
		}

		/// <summary>
		/// The bundle name is normalised through BundleNameToLower, but the asset name must match
		/// exactly. A missing bundle or a missing asset both throw.
		/// </summary>
		public UnityEngine.Object GetAsset(string bundleName, string prefab)
		{
			Dictionary<string, UnityEngine.Object> dict;
			if (!this.resourceCache.TryGetValue(AssetBundleHelper.BundleNameToLower(bundleName), out dict))
			{
				throw new Exception($"not found asset: {bundleName} {prefab}");
			}

			UnityEngine.Object resource = null;
			if (!dict.TryGetValue(prefab, out resource))
			{
				throw new Exception($"not found asset: {bundleName} {prefab}");
			}

			return resource;
		}

		public void UnloadBundle(string assetBundleName)
		{
			assetBundleName = assetBundleName.ToLower();

			// Releases one reference on every bundle named by GetSortedDependencies for the
			// lowered name.
			string[] dependencies = AssetBundleHelper.GetSortedDependencies(assetBundleName);

			foreach (var item in dependencies)
			{
				this.UnloadOneBundle(item);
			}
		}

		private void UnloadOneBundle(string assetBundleName)
		{
			Debug.Log("UnloadOneBundle:" + assetBundleName);
			assetBundleName = assetBundleName.ToLower();
			ABInfo abInfo;
			if (!this.bundles.TryGetValue(assetBundleName, out abInfo))
			{
				throw new Exception($"not found assetBundle: {assetBundleName}");
			}

			// Example: a bundle with RefCount 2 drops to 1 and stays loaded; at 1 it drops to 0
			// and is removed and disposed. A name that was never loaded throws.
			--abInfo.RefCount;
			if (abInfo.RefCount > 0)
			{
				return;
			}

			this.bundles.Remove(assetBundleName);
			abInfo.Dispose();
		}

		public void UnloadBundle(int resPathType, string resName)
		{
			UnloadOneAsset(resPathType, resName);
		}

		public void UnloadBundleBeforeDownloadBundle()
		{
			this.UnloadBundle("assetsmanifestlocal");
		}

		/// <summary>
		/// Creates the per-bundle dictionary on first use; a later asset with the same name
		/// overwrites the earlier one.
		/// </summary>
		public void AddResource(string bundleName, string assetName, UnityEngine.Object resource)
		{
			Dictionary<string, UnityEngine.Object> dict;
			if (!this.resourceCache.TryGetValue(AssetBundleHelper.BundleNameToLower(bundleName), out dict))
			{
				dict = new Dictionary<string, UnityEngine.Object>();
				this.resourceCache[AssetBundleHelper.BundleNameToLower(bundleName)] = dict;
			}

			dict[assetName] = resource;
		}

		public void LoadOneBundle(string assetBundleName)
		{
			ABInfo abInfo;
			// An already loaded bundle only gains a reference; nothing is downloaded again.
			if (this.bundles.TryGetValue(assetBundleName, out abInfo))
			{
				++abInfo.RefCount;
				return;
			}

			// When Define.IsAsync is false this returns without loading anything.
			if (!Define.IsAsync)
			{
				return;
			}

			BundleInfo bundleInfo = null;
			if (!Game.Scene.GetComponent<BundleDownloaderComponent>().BundleInfoDict.TryGetValue(assetBundleName, out bundleInfo))
			{
				Debug.LogError("找不到BundleInfo : " + assetBundleName);
				return;
			}

			AssetBundle assetBundle = null;
			using (var www = Game.Scene.CreateWithParent<UnityWebRequestAssetBundleAsync>())
			{
				www.DownloadAsync(bundleInfo.GetPath(), bundleInfo.GetHash128(), bundleInfo.GetCRC());
				// The request runs off the main thread; the content is read once it is done.
				while (!www.Request.isDone)
				{
				}
				assetBundle = DownloadHandlerAssetBundle.GetContent(www.Request);
			}
			if (assetBundle == null)
			{
				throw new Exception("assets bundle not found: " + assetBundleName);
			}
			// Assets are cached only for bundles that are not streamed-scene bundles, under each
			// object's name.
			if (!assetBundle.isStreamedSceneAssetBundle)
			{
				foreach (UnityEngine.Object item in assetBundle.LoadAllAssets())
				{
					this.AddResource(assetBundleName, item.name, item);
				}
			}
			abInfo = this.CreateWithParent<ABInfo, string, AssetBundle>(assetBundleName, assetBundle);
			this.bundles[assetBundleName] = abInfo;
		}

		public async ETTask LoadBundleAsync(string assetBundleName)
		{
			await ETTask.CompletedTask;
		}

		public async ETTask LoadOneBundleAsync(string assetBundleName)
		{
			// If another call is already downloading this bundle, this caller waits for it to
			// finish. It then falls through to the lookup below and only adds a reference.
			if (this.bundleLoadings.TryGetValue(assetBundleName, out List<ETTask> bundleLoadingSources))
			{
				var tcs = ETTask.Create(true);
				bundleLoadingSources.Add(tcs);
				await tcs;
			}

			ABInfo abInfo;
			if (this.bundles.TryGetValue(assetBundleName, out abInfo))
			{
				++abInfo.RefCount;
				return;
			}

			if (!Define.IsAsync)
			{
				return;
			}

			BundleInfo bundleInfo = null;
			if (!Game.Scene.GetComponent<BundleDownloaderComponent>().BundleInfoDict.TryGetValue(assetBundleName, out bundleInfo))
			{
				Debug.LogError("找不到BundleInfo : " + assetBundleName);
				return;
			}
            // The pending list is created only after the BundleInfo lookup succeeds, so callers
            // queue only behind a real download.
            this.bundleLoadings[assetBundleName] = new List<ETTask>();

            AssetBundle assetBundle = null;
			try
			{
				using (var www = Game.Scene.CreateWithParent<UnityWebRequestAssetBundleAsync>())
				{
					await www.DownloadAsync(bundleInfo.GetPath(), bundleInfo.GetHash128(), bundleInfo.GetCRC());
					assetBundle = DownloadHandlerAssetBundle.GetContent(www.Request);
				}
				if (assetBundle == null)
				{
					throw new Exception("assets bundle not found: " + assetBundleName);
				}
			}
			catch (Exception e)
			{
				// A failed download fails its waiters too and leaves no pending list, so a later
				// call loads afresh.
				List<ETTask> waiters = this.bundleLoadings[assetBundleName];
				this.bundleLoadings.Remove(assetBundleName);
				foreach (ETTask waiter in waiters)
				{
					waiter.SetException(e);
				}
				throw;
			}
			// Assets are loaded through AssetsLoaderAsync and cached under the bundle name before
			// the bundle is registered.
			if (!assetBundle.isStreamedSceneAssetBundle)
			{
				UnityEngine.Object[] ab;
				using (var assetsLoader = Game.Scene.CreateWithParent<AssetsLoaderAsync, AssetBundle>(assetBundle))
                {
					ab = await assetsLoader.LoadAllAssetsAsync();
                }
				foreach (UnityEngine.Object item in ab)
				{
					this.AddResource(assetBundleName, item.name, item);
				}
			}
			abInfo = this.CreateWithParent<ABInfo, string, AssetBundle>(assetBundleName, assetBundle);
			this.bundles[assetBundleName] = abInfo;
			// On success every queued waiter is resumed, and the list is removed so later calls
			// find the bundle in bundles instead.
			if (bundleLoadings.ContainsKey(assetBundleName))
			{
				for (int j = 0; j < this.bundleLoadings[assetBundleName].Count; j++)
				{
					this.bundleLoadings[assetBundleName][j].SetResult();
				}
				this.bundleLoadings[assetBundleName].Clear();
				this.bundleLoadings.Remove(assetBundleName);
			}
		}

		/// <summary>
		/// GetAsset throws if the bundle load returned early without loading, for example when
		/// Define.IsAsync is false.
		/// </summary>
		public async ETTask LoadAssetsManifestAsync_Local()
		{
			await this.LoadOneBundleAsync("assetsmanifestlocal");
			AssetBundleManifestObject = (AssetBundleManifest)this.GetAsset("assetsmanifestlocal", "AssetBundleManifest");
		}

        public async ETTask LoadAssetsManifestAsync_Server()
        {
			await this.LoadOneBundleAsync("assetsmanifestserver");
			AssetBundleManifestObject = (AssetBundleManifest)this.GetAsset("assetsmanifestserver", "AssetBundleManifest");
		}

        public async ETTask LoadBundleAsync(int resPathType,string resName)
        {
			string bundleName = this.resourcesPathComponent.GetBundleName(resPathType, resName);
			await this.LoadBundleAsync(bundleName);
        }

		/// <summary>
		/// Goes through the Addressables path and its cache, not the AssetBundle tables.
		/// </summary>
		public async ETTask<UnityEngine.Object> LoadAssetAsync(int resPathType, string resName)
        {
			return await LoadOneAsync(resPathType, resName);
        }

		public string DebugString()
		{
			var sb = new StringBuilder();
			foreach (ABInfo abInfo in this.bundles.Values)
			{
				sb.Append($"{abInfo.Name}:{abInfo.RefCount}\n");
			}

			return sb.ToString();
		}

		void ShowLog(string log)
		{
		}

		void ShowErrorLog(string log)
		{
		}

		/// <summary>
		/// Wraps the callback-based Addressables initialization in an ETTask so it can be awaited.
		/// </summary>
		public async ETTask<bool> InitializeAsync()
		{
			ETTask<bool> tcs = ETTask<bool>.Create(true);
			Addressables.InitializeAsync().Completed += (initAsync) =>
			{
				if (initAsync.Status == AsyncOperationStatus.Succeeded)
				{
					Debug.Log("初始化成功.");
					tcs.TrySetResult(true);
				}
				else
				{
					Debug.LogError("初始化失敗.");
					tcs.TrySetResult(false);
				}
			};

			// The catalog check runs only when initialization reported true, because && stops at
			// the first false.
			return (await tcs) && (await this.CheckForCatalogUpdate());
		}

		private async ETTask<bool> CheckForCatalogUpdate()
		{
			ETTask<bool> tcs = ETTask<bool>.Create(true);
			Debug.Log("開始檢查遠端與本地catalog差異.");

			Addressables.CheckForCatalogUpdates().Completed += (checkAsync) =>
			{
				if (checkAsync.Status == AsyncOperationStatus.Succeeded)
				{
					List<string> catalogsToUpdate = checkAsync.Result;
					if (catalogsToUpdate.Count > 0)
					{
						// Only the catalogs reported as changed are fetched, and the task
						// completes when that second operation ends.
						AsyncOperationHandle<List<IResourceLocator>> updateHandle = Addressables.UpdateCatalogs(catalogsToUpdate);
						updateHandle.Completed += (updateAsync) =>
						{
							if (updateAsync.Status == AsyncOperationStatus.Succeeded)
							{
								Debug.Log("本地catalog更新完成.");
								tcs.TrySetResult(true);
							}
							else
							{
								Debug.LogError("檢查資源更新失敗");
								tcs.TrySetResult(false);
							}
						};
					}
					else
					{
						Debug.Log("本地catalog已最新");
						tcs.TrySetResult(false);
					}
				}
				else
				{
					Debug.Log("本地catalog更新不用更新，檢查資源更新");
					tcs.TrySetResult(true);
				}
			};

			return await tcs;
		}

		public async ETTask<long> RemoteTotalBytes()
		{
			// Asks for the size still to download for the "remoteAsset" key, then releases the
			// size handle before returning the size.
			AsyncOperationHandle<long> sizeHandle = Addressables.GetDownloadSizeAsync("remoteAsset");

			long totalSize = await sizeHandle.Task;

			Unload(sizeHandle);

			return totalSize;
		}

		public async ETTask StartUpdateAsync()
		{
			Debug.Log("開始更新資源.");

			// autoReleaseHandle is false so the handle stays valid while its status is polled
			// below; it is released at the end.
			AsyncOperationHandle downloadHandle = Addressables.DownloadDependenciesAsync("remoteAsset", false);

			// When nothing is left to download, the polling loop is skipped and the handle is
			// released straight away.
			if (downloadHandle.GetDownloadStatus().TotalBytes > 0)
			{
				// Progress is polled once per frame rather than by callback, so listeners get one
				// update per frame.
				while (!downloadHandle.IsDone)
				{
					DownloadStatus status = downloadHandle.GetDownloadStatus();
					Download_UpdateEvent?.Invoke(status.DownloadedBytes, status.TotalBytes);
					await TimerComponent.Instance.WaitFrameAsync();
				}
				Debug.Log("更新資源完成.");
			}
			Addressables.Release(downloadHandle);
		}

		/// <summary>
		/// Returns (false, asset) when the asset is cached, and (true, null) when it is not cached
		/// but a load is pending under the same name. Otherwise it returns (false, null).
		/// </summary>
		private (bool isLoading, UnityEngine.Object target) GetCacheAsset(string assetName)
		{
			UnityEngine.Object target = null;
				if (!this.addressResourceCache.TryGetValue(assetName, out target))
				{
					if (this.addressableLoadings.ContainsKey(assetName))
					{
						this.ShowLog("asset is loading: " + assetName);
						return (true, target);
					}
					this.ShowLog("asset is not in cache: " + assetName);
				}

			return (false, target);
		}

		/// <summary>
		/// Keeps the first non-null asset for a name; an existing entry is replaced only when it
		/// holds null.
		/// </summary>
		private void AddCacheAsset(string assetName, UnityEngine.Object resource)
		{
				if (!this.addressResourceCache.TryGetValue(assetName, out var resource1))
				{
					this.addressResourceCache.Add(assetName, resource);
				}
				else if (resource1 == null)
				{
					this.addressResourceCache[assetName] = resource;
				}
		}

		private void RemoveCacheAsset(string assetName)
		{
				this.addressResourceCache.Remove(assetName);
		}

		/// <summary>
		/// An empty key from ResourcesPathComponent means the type is unknown, so the error is
		/// logged and null is returned. A cached asset is returned without another load.
		/// </summary>
		public async ETTask<UnityEngine.Object> LoadOneAsync(int resPathType, string resName)
		{
			string assetName = this.resourcesPathComponent.GetAddressableKeyName(resPathType, resName);
			if(assetName.Length <= 0)
			{
				Debug.LogError(string.Format("LoadOneAsync() 找不到 BundleName! resPathType : {0}, resName : {1}", resPathType, resName));
				return null;
			}
			var (isLoading, target) = this.GetCacheAsset(assetName);
			if (target != null)
			{
				return target;
			}

			target = await LoadAsync(assetName);

			this.AddCacheAsset(assetName, target);
			return target;
		}

		/// <summary>
		/// Coalesces loads of one key. The first caller creates the pending list and starts a
		/// single Addressables load, and later callers add their own task to that list. When the
		/// load ends, every task gets the result or an exception, and the list is removed so the
		/// next call loads afresh.
		/// </summary>
		private async ETTask<UnityEngine.Object> LoadAsync(string assetName)
		{
			assetName = assetName.ToLower();
				if (this.addressableLoadings.TryGetValue(assetName, out var bundleLoadingSources))
				{
					var tcs = ETTask<UnityEngine.Object>.Create(true);
					bundleLoadingSources.Add(tcs);

					return await tcs;
				}

				bundleLoadingSources = new List<ETTask<UnityEngine.Object>>();
				this.addressableLoadings.Add(assetName, bundleLoadingSources);

				var tcs_ = ETTask<UnityEngine.Object>.Create(true);
				var handle = Addressables.LoadAssetAsync<UnityEngine.Object>(assetName);

				// tcs_ is added before Completed is subscribed, so it is in the list whenever the
				// callback runs.
				bundleLoadingSources.Add(tcs_);
				
				handle.Completed += async =>
				{
					this.ShowLog("asset loading is complete: " + assetName);
                    for (int i = 0; i < bundleLoadingSources.Count; ++i)
                    {
						if (async.Status == AsyncOperationStatus.Succeeded)
						{
							bundleLoadingSources[i].TrySetResult(async.Result);
						}
						else
						{
							bundleLoadingSources[i].SetException(new Exception($"LoadAsync(assetName:{assetName}) failed!"));
						}
					}
					bundleLoadingSources.Clear();
					this.addressableLoadings.Remove(assetName);
				};

				return await tcs_;
		}

		/// <summary>
		/// Resolves with the whole handle rather than the asset, so the caller can release the
		/// handle later.
		/// </summary>
		private async ETTask<AsyncOperationHandle<T>> LoadAsyncByType<T>(string assetName)
			where T : UnityEngine.Object
		{
			var tcs = ETTask<AsyncOperationHandle<T>>.Create(true);
			Addressables.LoadAssetAsync<T>(assetName.ToLower()).Completed += async =>
			{
				if (async.Status == AsyncOperationStatus.Succeeded)
				{
					tcs.TrySetResult(async);
				}
				else
				{
					tcs.SetException(new Exception($"LoadAsyncByType(assetName:{assetName}) failed!"));
				}
			};

			return await tcs;
		}

		public async ETTask<AsyncOperationHandle<SceneInstance>> LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
		{
			if (this.sceneCache.TryGetValue(sceneName, out var sceneHandle))
			{
				throw new Exception("To load scene with name:" + sceneName + " repeatly is unsupported!");
			}

			var tcs = ETTask<AsyncOperationHandle<SceneInstance>>.Create(true);
			// The scene is activated when it finishes loading, and the load runs at priority 100.
			sceneHandle = Addressables.LoadSceneAsync(sceneName, mode, true, 100);

			// The handle is cached before the load finishes, so a second request for the same name
			// throws even while the first is still loading.
			sceneCache.Add(sceneName, sceneHandle);

			sceneHandle.Completed += async =>
			{
				if (async.Status == AsyncOperationStatus.Succeeded)
				{
					tcs.TrySetResult(async);
				}
				else
				{
					// A failed load is not kept, so the name can be loaded again.
					sceneCache.Remove(sceneName);
					tcs.SetException(new Exception($"LoadSceneAsync(sceneName:{sceneName}) failed!"));
				}
			};

			var result = await tcs;

			return result;
		}

		/// <summary>
		/// Registers the name like LoadSceneAsync but returns the handle at once. The caller
		/// watches for completion, and a failed load stays registered.
		/// </summary>
		public AsyncOperationHandle<SceneInstance> LoadSceneAsyncOperation(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
		{
			if (this.sceneCache.TryGetValue(sceneName, out var sceneHandle))
			{
				throw new Exception("To load scene with name:" + sceneName + " repeatly is unsupported!");
			}

			sceneHandle = Addressables.LoadSceneAsync(sceneName, mode, true, 100);

			sceneCache.Add(sceneName, sceneHandle);

			return sceneHandle;
		}

		public void UnloadOneAsset(int resPathType, string resName)
		{
			string assetName = this.resourcesPathComponent.GetAddressableKeyName(resPathType, resName);
			if (assetName.Length <= 0)
			{
				Debug.LogError(string.Format("UnloadOneAsset() 找不到 BundleName! resPathType : {0}, resName : {1}", resPathType, resName));
				return;
			}
			var (isLoading, target) = this.GetCacheAsset(assetName);
			// Releasing a key that is still loading throws.
			if (isLoading)
			{
				throw new Exception("To attemp to release asset with loading!");
			}

			if (target == null)
			{
				this.ShowLog("Already Unload:" + assetName);
				return;
			}

			// The asset is released through Addressables and dropped from the cache, so the next
			// LoadOneAsync loads it again.
			this.Unload(target);
			this.RemoveCacheAsset(assetName);

			this.ShowLog("Unload:" + assetName);
		}

		public void Unload(UnityEngine.Object asset)
		{
			Addressables.Release(asset);
		}

		public void Unload(AsyncOperationHandle<UnityEngine.Object> async)
		{
			// Handles that are no longer valid are skipped.
			if (async.IsValid())
			{
				Addressables.Release(async);
			}
		}

		public void Unload<T>(T asset) where T : UnityEngine.Object
		{
			Addressables.Release(asset);
		}

		public void Unload<T>(AsyncOperationHandle<T> async)
		{
			if (async.IsValid())
			{
				Addressables.Release(async);
			}
		}

		public ETTask UnloadScene(string sceneName)
		{
			if (!this.sceneCache.TryGetValue(sceneName, out AsyncOperationHandle<SceneInstance> scene_instance))
			{
				throw new Exception("Scene with name:" + sceneName + " is not cached yet!");
			}

			// The entry is removed before unloading starts, so the name can be loaded again even
			// if this unload fails.
			sceneCache.Remove(sceneName);

			var tcs = ETTask.Create(true);

			var instance = scene_instance.Result;

			// A scene that is not currently loaded completes the task right away, without calling
			// Addressables.
			if (!instance.Scene.isLoaded)
			{
				Debug.LogWarning("Scene is not load.");
				tcs.SetResult();
				return tcs;
			}
			Addressables.UnloadSceneAsync(instance, true).Completed += async =>
			{
				if (async.Status == AsyncOperationStatus.Succeeded)
				{
					tcs.TrySetResult();
				}
				else
				{
					tcs.SetException(new Exception($"UnloadScene(sceneName:{sceneName}) failed!"));
				}
			};

			return tcs;
		}
	}
}
