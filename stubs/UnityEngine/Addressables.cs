// Stand-in of Unity's Addressables, scenes and asset bundles. An asset's address is the name of a
// file in the data folder (Application.dataPath), with its extension telling the asset type:
// .prefab (a JSON GameObject tree), .txt/.json/.bytes (TextAsset), .png/.jpg (Texture2D),
// .manifest (AssetBundleManifest, JSON {bundle: [dependencies]}). An asset bundle is a zip of such
// files. Scenes are not written: loading a scene makes an empty one. Remote content: the data
// folder's catalog.json {"remote": folder} names the remote folder, whose catalog.json is
// {label: [file names]}; the local cache is the data folder's Cache folder (its catalog.json is the
// last updated remote catalog; a file is to download when its cached copy is missing or differs).
// Assets are found by address in the data folder, then in the cache. Operations complete on the
// next frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Assets
    {
        internal static Object Read(string fileName, byte[] data)
        {
            string ext = Path.GetExtension(fileName).ToLowerInvariant();
            Object asset;
            switch (ext)
            {
                case ".prefab": asset = Prefab.Parse(System.Text.Encoding.UTF8.GetString(data)); break;
                case ".png": case ".jpg": var tex = new Texture2D(2, 2); tex.LoadImage(data); asset = tex; break;
                case ".manifest": asset = new AssetBundleManifest(JsonConvert.DeserializeObject<Dictionary<string, string[]>>(System.Text.Encoding.UTF8.GetString(data))); break;
                default: asset = new TextAsset(System.Text.Encoding.UTF8.GetString(data)); break;
            }
            asset.name = Path.GetFileNameWithoutExtension(fileName);
            return asset;
        }

        /// <summary>The file in the data folder or the cache whose name without extension is the address.</summary>
        internal static string Find(string address) => new[] { Application.dataPath, Cache }.Where(Directory.Exists).SelectMany(Directory.GetFiles)
            .FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), address, StringComparison.OrdinalIgnoreCase));

        internal static string Cache => Path.Combine(Application.dataPath, "Cache");
    }

    public class AssetBundleManifest : Object
    {
        private readonly Dictionary<string, string[]> dependencies;
        internal AssetBundleManifest(Dictionary<string, string[]> dependencies) { this.dependencies = dependencies; }
        /// <summary>
        /// Returns only the bundles listed for the name in the manifest JSON, with nothing resolved
        /// further. Unity's GetAllDependencies also includes indirect dependencies.
        /// </summary>
        public string[] GetAllDependencies(string assetBundleName) => this.dependencies.TryGetValue(assetBundleName, out string[] d) ? d : new string[0];
    }

    public class AssetBundleRequest
    {
        public Object[] allAssets { get; internal set; }
        public bool isDone { get; internal set; }
        public event Action<AssetBundleRequest> completed;
        internal void Finish() { this.isDone = true; this.completed?.Invoke(this); }
    }

    public class AssetBundle : Object
    {
        private readonly Object[] assets;
        public bool isStreamedSceneAssetBundle { get; }

        private AssetBundle(Object[] assets, bool scenes) { this.assets = assets; this.isStreamedSceneAssetBundle = scenes; }

        public static AssetBundle LoadFromMemory(byte[] binary, uint crc = 0)
        {
            uint calculated;
            if (crc != 0 && (calculated = System.IO.Hashing.Crc32.HashToUInt32(binary)) != crc)
            {
                Debug.LogError($"CRC Mismatch. Provided {crc}, calculated {calculated} from data. Will not load AssetBundle");
                return null;
            }
            // Data that is not a zip makes ZipArchive throw here, whereas Unity's LoadFromMemory
            // logs an error and returns null for data it cannot read.
            using var zip = new ZipArchive(new MemoryStream(binary));
            var entries = zip.Entries.Where(e => e.Length > 0 || e.Name.Length > 0).ToArray();
            bool scenes = entries.Length > 0 && entries.All(e => e.Name.EndsWith(".unity"));
            Object[] assets = scenes ? new Object[0] : entries.Select(e =>
            {
                using var s = new MemoryStream();
                e.Open().CopyTo(s);
                return Assets.Read(e.Name, s.ToArray());
            }).ToArray();
            return new AssetBundle(assets, scenes);
        }

        public Object[] LoadAllAssets() => this.assets.ToArray();

        public AssetBundleRequest LoadAllAssetsAsync()
        {
            var request = new AssetBundleRequest { allAssets = this.LoadAllAssets() };
            PlayerLoop.Post(request.Finish);
            return request;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object o in this.assets) Destroy(o);
            this.DestroyNow();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal SceneData data;
        public string name => this.data?.name;
        public bool isLoaded => this.data != null && this.data.loaded;
    }

    internal sealed class SceneData
    {
        public string name;
        public bool loaded;
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public struct SceneInstance
    {
        public Scene Scene { get; internal set; }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator { }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct DownloadStatus
    {
        public long TotalBytes;
        public long DownloadedBytes;
        public bool IsDone;
    }

    internal sealed class Operation
    {
        private readonly List<Action> completed = new List<Action>();
        private readonly TaskCompletionSource<object> task = new TaskCompletionSource<object>();
        public AsyncOperationStatus Status;
        public bool IsDone, Released;
        public object Result;
        public Exception OperationException;
        public Func<DownloadStatus> Download = () => new DownloadStatus();

        public Task<object> Task => this.task.Task;

        public void Complete(object result, Exception error)
        {
            this.Result = result;
            this.OperationException = error;
            this.Status = error == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
            this.IsDone = true;
            if (error != null) Debug.LogError(error.Message);
            if (error == null) this.task.SetResult(result); else this.task.SetException(error);
            foreach (Action a in this.completed) a();
            this.completed.Clear();
        }

        /// <summary>Runs the work on the next frame and completes with its result or exception.</summary>
        public static Operation Next(Func<object> work)
        {
            var op = new Operation();
            PlayerLoop.Post(() =>
            {
                object result;
                try { result = work(); }
                catch (Exception e) { op.Complete(null, e); return; }
                op.Complete(result, null);
            });
            return op;
        }

        public void OnCompleted(Action a)
        {
            if (this.IsDone) a(); else this.completed.Add(a);
        }
    }

    public struct AsyncOperationHandle
    {
        internal Operation op;
        public bool IsDone => this.op.IsDone;
        public AsyncOperationStatus Status => this.op.Status;
        public bool IsValid() => this.op != null && !this.op.Released;
        public DownloadStatus GetDownloadStatus() => this.op.Download();
        /// <summary>
        /// Removing a Completed handler does nothing in this stub, here and in the generic handle,
        /// unlike Unity, where removing the handler unsubscribes it.
        /// </summary>
        public event Action<AsyncOperationHandle> Completed { add { AsyncOperationHandle h = this; this.op.OnCompleted(() => value(h)); } remove { } }
    }

    public struct AsyncOperationHandle<TObject>
    {
        internal Operation op;
        public bool IsDone => this.op.IsDone;
        public AsyncOperationStatus Status => this.op.Status;
        public TObject Result => this.op.Result is TObject r ? r : default;
        public Exception OperationException => this.op.OperationException;
        public bool IsValid() => this.op != null && !this.op.Released;
        public DownloadStatus GetDownloadStatus() => this.op.Download();
        public Task<TObject> Task => this.op.Task.ContinueWith(t => (TObject)t.GetAwaiter().GetResult(), TaskContinuationOptions.ExecuteSynchronously);
        public event Action<AsyncOperationHandle<TObject>> Completed { add { AsyncOperationHandle<TObject> h = this; this.op.OnCompleted(() => value(h)); } remove { } }
        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> h) => new AsyncOperationHandle { op = h.op };
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.AddressableAssets.ResourceLocators;

    public static class Addressables
    {
        private static readonly Dictionary<string, (Object asset, int count)> loaded = new Dictionary<string, (Object, int)>();

        private static AsyncOperationHandle<T> Handle<T>(Func<object> work) => new AsyncOperationHandle<T> { op = Operation.Next(work) };

        /// <summary>Loads the asset file named by the address; loads of a loaded asset share it and count a reference.</summary>
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) => Handle<TObject>(() =>
        {
            string address = key.ToString().ToLowerInvariant();
            if (!loaded.TryGetValue(address, out var entry) || Object.IsNull(entry.asset))
            {
                string file = Assets.Find(address) ?? throw new InvalidKeyException(key);
                entry = (Assets.Read(file, File.ReadAllBytes(file)), 0);
            }
            loaded[address] = (entry.asset, entry.count + 1);
            return entry.asset;
        });

        public static void Release<TObject>(TObject obj)
        {
            string address = loaded.FirstOrDefault(kv => ReferenceEquals(kv.Value.asset, obj)).Key;
            if (address == null) return;
            (Object asset, int count) = loaded[address];
            if (count > 1) { loaded[address] = (asset, count - 1); return; }
            loaded.Remove(address);
            Object.Destroy(asset);
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle)
        {
            if (handle.op.Result is Object o) Release(o);
            handle.op.Released = true;
        }

        public static void Release(AsyncOperationHandle handle) => handle.op.Released = true;

        /// <summary>
        /// activateOnLoad and priority are ignored, and the scene holds no objects. Unity loads the
        /// scene's content and, when activateOnLoad is false, waits for activation.
        /// </summary>
        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode = LoadSceneMode.Single, bool activateOnLoad = true, int priority = 100) => Handle<SceneInstance>(() =>
        {
            if (loadMode == LoadSceneMode.Single) PlayerLoop.UnloadSceneObjects();
            return new SceneInstance { Scene = new Scene { data = new SceneData { name = key.ToString(), loaded = true } } };
        });

        /// <summary>
        /// Only marks the scene as not loaded and ignores autoReleaseHandle. Unity destroys the
        /// scene's objects and, when autoReleaseHandle is true, releases the handle after
        /// completion.
        /// </summary>
        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(SceneInstance scene, bool autoReleaseHandle = true) => Handle<SceneInstance>(() =>
        {
            scene.Scene.data.loaded = false;
            return scene;
        });

        private sealed class Locator : IResourceLocator { }

        private static string RemoteFolder => JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Path.Combine(Application.dataPath, "catalog.json")))["remote"];

        /// <summary>The files of the label, from the cached catalog, whose cached copy is missing or differs from the remote one.</summary>
        private static List<(string from, string to)> Pending(object key)
        {
            var labels = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(File.ReadAllText(Path.Combine(Assets.Cache, "catalog.json")));
            if (!labels.TryGetValue(key.ToString(), out string[] files)) throw new InvalidKeyException(key);
            string remote = RemoteFolder;
            return files.Select(f => (Path.Combine(remote, f), Path.Combine(Assets.Cache, f)))
                .Where(p => !File.Exists(p.Item2) || !File.ReadAllBytes(p.Item2).SequenceEqual(File.ReadAllBytes(p.Item1))).ToList();
        }

        public static AsyncOperationHandle<IResourceLocator> InitializeAsync() => Handle<IResourceLocator>(() => Directory.Exists(RemoteFolder) ? new Locator() : throw new DirectoryNotFoundException(RemoteFolder));

        /// <summary>The remote catalog when it differs from the cached one.</summary>
        public static AsyncOperationHandle<List<string>> CheckForCatalogUpdates(bool autoReleaseHandle = true) => Handle<List<string>>(() =>
        {
            string remote = Path.Combine(RemoteFolder, "catalog.json"), cached = Path.Combine(Assets.Cache, "catalog.json");
            return File.Exists(cached) && File.ReadAllText(cached) == File.ReadAllText(remote) ? new List<string>() : new List<string> { remote };
        });

        public static AsyncOperationHandle<List<IResourceLocator>> UpdateCatalogs(IEnumerable<string> catalogs = null, bool autoReleaseHandle = true) => Handle<List<IResourceLocator>>(() =>
        {
            Directory.CreateDirectory(Assets.Cache);
            foreach (string catalog in catalogs) File.Copy(catalog, Path.Combine(Assets.Cache, "catalog.json"), true);
            return catalogs.Select(c => (IResourceLocator)new Locator()).ToList();
        });

        public static AsyncOperationHandle<long> GetDownloadSizeAsync(object key) => Handle<long>(() => Pending(key).Sum(p => new FileInfo(p.from).Length));

        /// <summary>Copies the label's pending files into the cache on a background task, counting the bytes copied.</summary>
        public static AsyncOperationHandle DownloadDependenciesAsync(object key, bool autoReleaseHandle = false)
        {
            var op = new Operation();
            List<(string from, string to)> pending;
            Exception error = null;
            try { pending = Pending(key); } catch (Exception e) { error = e; pending = new List<(string, string)>(); }
            long total = pending.Sum(p => new FileInfo(p.from).Length), copied = 0;
            op.Download = () => new DownloadStatus { TotalBytes = total, DownloadedBytes = Interlocked.Read(ref copied), IsDone = op.IsDone };
            Task.Run(() =>
            {
                if (error != null) throw error;
                var buffer = new byte[65536];
                foreach ((string from, string to) in pending)
                {
                    using FileStream source = File.OpenRead(from), target = File.Create(to);
                    int n;
                    while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        target.Write(buffer, 0, n);
                        Interlocked.Add(ref copied, n);
                    }
                }
            }).ContinueWith(t => PlayerLoop.Post(() => op.Complete(null, t.Exception?.InnerException)));
            return new AsyncOperationHandle { op = op };
        }
    }

    public class InvalidKeyException : Exception
    {
        public InvalidKeyException(object key) : base($"No asset found with the address '{key}'.") { }
    }
}
