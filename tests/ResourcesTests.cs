/*
 * Tests of ResourcesComponent cover four paths: assets loaded by type number and name from files
 * under Application.dataPath, scene loading and unloading, remote updates copied into a Cache
 * folder from a catalog, and AssetBundles loaded from a Version.txt list with reference counts.
 * Each async call is pumped with Station.RunUntil and its result or exception is taken with
 * GetResult. Every test names its files with a fresh GUID and deletes them in finally. The scene's
 * ResourcesComponent and the static AssetBundleManifestObject are shared between tests, so the
 * bundle test resets the static manifest when it ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace ET
{
    public class ResourcesTests
    {
        /// <summary>
        /// Inside this class the property hides UnityEngine.Resources, so Resources.X means the
        /// scene's component.
        /// </summary>
        private static ResourcesComponent Resources => Game.Scene.GetComponent<ResourcesComponent>();
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each call produces a new file
        /// name.
        /// </summary>
        private static string NewName() => "restest" + Guid.NewGuid().ToString("N");

        private static T Wait<T>(ETTask<T> task)
        {
            Assert.True(Station.RunUntil(() => task.IsCompleted));
            return task.GetResult();
        }

        private static void Wait(ETTask task)
        {
            Assert.True(Station.RunUntil(() => task.IsCompleted));
            task.GetResult();
        }

        [Fact]
        public void AssetsLoadOnceAreSharedCachedUnloadedAndGiveTexts()
        {
            Station.Start();
            // Type 5 is expected to read ui_<name>.prefab and type 2 to read config_<name>.prefab.
            // Type 3 finds nothing and yields null.
            string name = NewName(), file = Path.Combine(Application.dataPath, $"ui_{name}.prefab");
            string config = Path.Combine(Application.dataPath, $"config_{name}.prefab");
            File.WriteAllText(file, "{\"name\": \"Panel\", \"components\": []}");
            File.WriteAllText(config, "{\"name\": \"Cfg\", \"components\": [{\"type\": \"ReferenceCollector\", \"data\": []}]}");
            try
            {
                // Both loads start before either finishes, and the test expects them to resolve to
                // the same object.
                ETTask<UnityEngine.Object> a = Resources.LoadAssetAsync(5, name), b = Resources.LoadOneAsync(5, name);
                UnityEngine.Object first = Wait(a);
                Assert.IsType<GameObject>(first);
                Assert.Same(first, Wait(b));
                // Once the file is deleted, only the cache can answer the third load, which proves
                // the load was not read again from disk.
                File.Delete(file);
                Assert.Same(first, Wait(Resources.LoadAssetAsync(5, name)));
                Resources.UnloadOneAsset(5, name);
                // The == comparison uses Unity's overload, which reports a destroyed object as
                // null; Assert.Null would not.
                Assert.True(first == null);
                // With the file gone, two concurrent loads must both fail rather than leaving one
                // of them waiting.
                ETTask<UnityEngine.Object> c = Resources.LoadAssetAsync(5, name), d = Resources.LoadAssetAsync(5, name);
                Assert.Contains("failed", Assert.ThrowsAny<Exception>(() => Wait(c)).Message);
                Assert.Contains("failed", Assert.ThrowsAny<Exception>(() => Wait(d)).Message);
                File.WriteAllText(file, "{\"name\": \"Panel\", \"components\": []}");
                UnityEngine.Object second = Wait(Resources.LoadAssetAsync(5, name));
                // Reloading after the unload builds a new object instead of returning the
                // destroyed one.
                Assert.NotSame(first, second);
                Resources.UnloadBundle(5, name);
                Assert.True(second == null);
                // An unknown type gives null rather than throwing.
                Assert.Null(Wait(Resources.LoadAssetAsync(3, name)));

                ReferenceCollector rc = ((GameObject)Wait(Resources.LoadAssetAsync(2, name))).GetComponent<ReferenceCollector>();
                rc.data.Add(new ReferenceCollectorData { key = "greeting", gameObject = new TextAsset("hello") });
                // OnAfterDeserialize runs after data is edited at runtime, so a lookup by key
                // finds the added entry.
                rc.OnAfterDeserialize();
                Assert.Equal("hello", Wait(ConfigHelperExtension.GetText("greeting", name)));
                // A missing key fails with a message that names the key.
                Assert.Contains("key: nokey", Assert.ThrowsAny<Exception>(() => Wait(ConfigHelperExtension.GetText("nokey", name))).Message);
                Resources.UnloadOneAsset(2, name);
            }
            finally
            {
                File.Delete(file);
                File.Delete(config);
            }
        }

        [Fact]
        public void ScenesLoadOnceAndUnloadOnlyWhenCached()
        {
            Station.Start();
            string name = NewName();
            // After Station.Start, a second empty-scene creation is expected to be rejected.
            Assert.Contains("repeatly", Assert.ThrowsAny<Exception>(() => Wait(SceneFeatureFactory.CreateEmptyScene())).Message);
            Wait(SceneFeatureFactory.CreateDemoScene());
            Assert.True(Game.Scene.GetComponent<UIComponent>().Get(UIType.UIDraw).GameObject.activeInHierarchy);
            // This returns the operation handle itself, so the test polls IsDone rather than
            // awaiting a task.
            var handle = Resources.LoadSceneAsyncOperation(name, LoadSceneMode.Additive);
            Assert.True(Station.RunUntil(() => handle.IsDone));
            Assert.True(handle.Result.Scene.isLoaded);
            Assert.Equal(name, handle.Result.Scene.name);
            // Loading a scene that is already loaded throws.
            Assert.ThrowsAny<Exception>(() => Wait(Resources.LoadSceneAsync(name, LoadSceneMode.Additive)));
            Wait(Resources.UnloadScene(name));
            Assert.False(handle.Result.Scene.isLoaded);
            // A second unload throws at the call itself, with no task to wait on, because the
            // scene is no longer cached.
            Assert.Contains("not cached", Assert.Throws<Exception>(() => Resources.UnloadScene(name)).Message);
            // A scene can be loaded again once it has been unloaded.
            Assert.True(Wait(Resources.LoadSceneAsync(name, LoadSceneMode.Additive)).Result.Scene.isLoaded);
            Wait(Resources.UnloadScene(name));
            // A scene unloaded before its load has finished is not loaded: the unload completes at once.
            Resources.LoadSceneAsyncOperation(name + "b", LoadSceneMode.Additive);
            Wait(Resources.UnloadScene(name + "b"));
            // The demo scene is unloaded so later tests start without it.
            Wait(Resources.UnloadScene("demo"));
        }

        [Fact]
        public void RemoteUpdateDownloadsWhatDiffersFromTheCacheWithProgress()
        {
            Station.Start();
            // ET's synchronization context is installed so async continuations run on the thread
            // that Station pumps.
            SynchronizationContext.SetSynchronizationContext(ThreadSynchronizationContext.Instance);
            string name = NewName(), remote = Path.Combine(Path.GetTempPath(), name);
            // The local catalog only names the remote folder. Downloaded files land in Cache under
            // dataPath.
            string catalog = Path.Combine(Application.dataPath, "catalog.json"), cache = Path.Combine(Application.dataPath, "Cache");
            Directory.CreateDirectory(remote);
            File.WriteAllText(Path.Combine(remote, $"ui_{name}.prefab"), "{\"name\": \"Remote\", \"components\": []}");
            File.WriteAllText(Path.Combine(remote, $"{name}.txt"), new string('x', 200000));
            File.WriteAllText(Path.Combine(remote, "catalog.json"), $"{{\"remoteAsset\": [\"ui_{name}.prefab\", \"{name}.txt\"]}}");
            // Backslashes are doubled so that Windows paths stay valid inside the JSON string.
            File.WriteAllText(catalog, $"{{\"remote\": \"{remote.Replace("\\", "\\\\")}\"}}");
            var events = new List<(long done, long total)>();
            try
            {
                // InitializeAsync gives true when the catalog exists and the remote differs from
                // the cache, and false after the update or once the catalog is deleted.
                Assert.True(Wait(Resources.InitializeAsync()));
                // Nothing is cached yet, so the expected total is the whole remote set: the
                // prefab's length plus the 200000-byte text file.
                long total = new FileInfo(Path.Combine(remote, $"ui_{name}.prefab")).Length + 200000;
                Assert.Equal(total, Wait(Resources.RemoteTotalBytes()));
                Resources.Download_UpdateEvent = (done, all) => events.Add((done, all));
                Wait(Resources.StartUpdateAsync());
                Assert.NotEmpty(events);
                // Every progress event reports the same total and never reports more bytes done
                // than that total.
                Assert.All(events, e => Assert.True(e.total == total && e.done <= total));
                Assert.Equal(File.ReadAllText(Path.Combine(remote, $"{name}.txt")), File.ReadAllText(Path.Combine(cache, $"{name}.txt")));
                // After the update nothing differs, so the bytes left to download drop to 0.
                Assert.Equal(0, Wait(Resources.RemoteTotalBytes()));
                Assert.IsType<GameObject>(Wait(Resources.LoadAssetAsync(5, name)));
                Resources.UnloadOneAsset(5, name);
                Assert.False(Wait(Resources.InitializeAsync()));
                File.WriteAllText(Path.Combine(remote, $"{name}.txt"), "changed");
                // Only the changed file differs now, and "changed" is 7 bytes, so 7 bytes are left
                // to download.
                Assert.Equal(7, Wait(Resources.RemoteTotalBytes()));
                File.Delete(catalog);
                Assert.False(Wait(Resources.InitializeAsync()));
            }
            finally
            {
                // The callback is cleared so that no later update reports into this test's list.
                Resources.Download_UpdateEvent = null;
                File.Delete(catalog);
                Directory.Delete(remote, true);
                if (Directory.Exists(cache)) Directory.Delete(cache, true);
            }
        }

        private static byte[] Zip(params (string name, string text)[] files)
        {
            var stream = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
            // archive writes its central directory, so ToArray must come afterwards.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach ((string entry, string text) in files)
                {
                    using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
                    writer.Write(text);
                }
            }
            return stream.ToArray();
        }

        [Fact]
        public void BundlesLoadFromTheVersionListAndUnloadByReferenceCount()
        {
            Station.Start();
            // The local manifest makes main depend on dep; the server manifest lists no
            // dependencies.
            string main = NewName() + ".ab", dep = NewName() + ".ab", folder = Application.streamingAssetsPath;
            var bundles = new Dictionary<string, byte[]>
            {
                [main] = Zip(("Note.txt", "note")),
                [dep] = Zip(("Dep.txt", "dep")),
                ["assetsmanifestlocal"] = Zip(("AssetBundleManifest.manifest", $"{{\"{main}\": [\"{dep}\"]}}")),
                ["assetsmanifestserver"] = Zip(("AssetBundleManifest.manifest", "{}")),
            };
            Directory.CreateDirectory(folder);
            var version = new VersionConfig();
            foreach (var (file, data) in bundles)
            {
                File.WriteAllBytes(Path.Combine(folder, file), data);
                // Each version entry records the file's MD5 as hex and its size, taken from the
                // same bytes that were written.
                version.FileInfoDict[file] = new FileVersionInfo { File = file, MD5 = Convert.ToHexString(MD5.HashData(data)), Size = data.Length };
            }
            File.WriteAllText(Path.Combine(folder, "Version.txt"), Newtonsoft.Json.JsonConvert.SerializeObject(version));
            try
            {
                VersionConfig read = JsonHelper.Deserialize<VersionConfig>(File.ReadAllText(Path.Combine(folder, "Version.txt")));
                read.EndInit();
                // After EndInit, TotalSize is the sum of the four entries' sizes.
                Assert.Equal(bundles.Values.Sum(b => b.Length), read.TotalSize);
                Game.Scene.GetComponent<BundleDownloaderComponent>().Awake();

                // A listed bundle whose file is missing fails every waiting caller; once it is there it loads.
                File.Delete(Path.Combine(folder, main));
                ETTask m1 = Resources.LoadOneBundleAsync(main), m2 = Resources.LoadOneBundleAsync(main);
                // m2 is waited on before m1 to show that every caller of the shared load fails,
                // whichever order they are awaited in.
                Assert.Contains("request error", Assert.ThrowsAny<Exception>(() => Wait(m2)).Message);
                Assert.Contains("request error", Assert.ThrowsAny<Exception>(() => Wait(m1)).Message);
                File.WriteAllBytes(Path.Combine(folder, main), bundles[main]);
                Wait(Resources.LoadOneBundleAsync(main));
                Resources.UnloadBundle(main);
                // Data that fails the CRC given with the download yields no bundle.
                using (var www = Game.Scene.CreateWithParent<UnityWebRequestAssetBundleAsync>())
                {
                    // Flipping the low bit of the true CRC makes the check fail by a single bit.
                    Wait(www.DownloadAsync(new Uri(Path.Combine(folder, dep)).AbsoluteUri, default, System.IO.Hashing.Crc32.HashToUInt32(bundles[dep]) ^ 1));
                    Assert.Null(UnityEngine.Networking.DownloadHandlerAssetBundle.GetContent(www.Request));
                }

                ETTask a = Resources.LoadOneBundleAsync(dep), b = Resources.LoadOneBundleAsync(dep);
                Wait(a);
                Wait(b);
                Resources.LoadOneBundle(main);
                // DebugString lists "name:count" lines. After the two async loads of dep and the
                // synchronous load of main, dep counts 2 and main counts 1.
                Assert.Contains($"{dep}:2\n", Resources.DebugString());
                Assert.Contains($"{main}:1\n", Resources.DebugString());
                // An asset is found by its bundle and its name without an extension: the entry
                // Note.txt answers to "Note".
                TextAsset note = (TextAsset)Resources.GetAsset(main, "Note");
                Assert.Equal("note", note.text);
                Assert.Equal("dep", ((TextAsset)Resources.GetAsset(dep, "Dep")).text);
                Assert.ThrowsAny<Exception>(() => Resources.GetAsset(main, "None"));

                Wait(Resources.LoadAssetsManifestAsync_Local());
                // Only after the local manifest is loaded does the static manifest report dep as
                // main's dependency.
                Assert.Equal(new[] { dep }, ResourcesComponent.AssetBundleManifestObject.GetAllDependencies(main));
                Resources.UnloadBundle(main);
                // Unloading main destroys the assets taken from it, and dep drops to a count of 1.
                Assert.True(note == null);
                Assert.DoesNotContain(main, Resources.DebugString());
                Assert.Contains($"{dep}:1\n", Resources.DebugString());
                Resources.UnloadBundle(dep);
                Assert.DoesNotContain(dep, Resources.DebugString());
                // Unloading a bundle that is no longer counted throws instead of going negative.
                Assert.Contains("not found assetBundle", Assert.Throws<Exception>(() => Resources.UnloadBundle(dep)).Message);

                // Loading the server manifest replaces the static one, and that manifest lists no
                // dependencies.
                Wait(Resources.LoadAssetsManifestAsync_Server());
                Assert.Empty(ResourcesComponent.AssetBundleManifestObject.GetAllDependencies(main));
                Resources.UnloadBundle("assetsmanifestserver");
                Resources.UnloadBundle("assetsmanifestlocal");
                // The manifest bundles are counted like any other bundle, so the list is empty
                // only after both are unloaded.
                Assert.Equal("", Resources.DebugString());
            }
            finally
            {
                // The static manifest is reset so the next test does not see this test's
                // dependencies.
                ResourcesComponent.AssetBundleManifestObject = null;
                foreach (string file in bundles.Keys.Append("Version.txt")) File.Delete(Path.Combine(folder, file));
            }
        }
    }
}
