/*
 * Loads, saves and hot-reloads the AppConfig kept as a UTF-8 JSON file in the executable's folder.
 * LoadOrCreate reads the file once and caches the result. If the file is absent, unreadable or
 * parses to null, it writes defaults through Save. StartWatch re-parses the file on each change
 * under the same lock, replaces the cache, and posts OnConfigLoaded back to the thread that
 * started the watch.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

public static class ConfigManager
{
    /// <summary>
    /// Shared by load, save and the watcher callback, so cache updates and file access never
    /// interleave.
    /// </summary>
    private static readonly object _lock = new object();
    /// <summary>
    /// Stays null until the first load or default rebuild. After that, LoadOrCreate returns it
    /// without reading the disk again.
    /// </summary>
    private static AppConfig _cached;
    private static FileSystemWatcher _watcher;

    public static event Action<AppConfig> OnConfigLoaded;

    private const string FileName = "appsettings.json";

    public static string GetExecutableDirectory()
    {
        // Path of the main program (EXE directory).
        var dir = Directory.GetParent(Application.dataPath);
        // Falls back to the data path itself when it has no parent directory.
        return dir != null ? dir.FullName : Application.dataPath;
    }

    public static string GetConfigPath()
    {
        return Path.Combine(GetExecutableDirectory(), FileName);
    }

    /// <summary>
    /// Load appsettings.json; if missing or broken, rebuild predefined default values.
    /// </summary>
    public static AppConfig LoadOrCreate()
    {
        lock (_lock)
        {
            // The cached value wins, so later edits on disk reach callers only through the
            // watcher.
            if (_cached != null)
                return _cached;

            var path = GetConfigPath();
            try
            {
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path, new System.Text.UTF8Encoding(false));
                    // A JSON literal null yields null here and falls through to the default
                    // rebuild. Properties missing from the file keep AppConfig's field defaults.
                    var loaded = JsonConvert.DeserializeObject<AppConfig>(json);
                    if (loaded != null)
                    {
                        _cached = loaded;
                        Debug.Log($"[Config] Loaded: {path}");
                        return _cached;
                    }
                    else
                    {
                        Debug.LogWarning("[Config] JSON 解析為 null，將重建預設設定檔。");
                    }
                }
                else
                {
                    Debug.Log($"[Config] Not found, will create default: {path}");
                }
            }
            catch (Exception e)
            {
                // Any read or parse error ends up here, and the unreadable file is then
                // overwritten with defaults below.
                Debug.LogWarning($"[Config] 讀取失敗（將重建）：{e.Message}");
            }

            // 重建預設
            _cached = AppConfig.Default();
            // Save takes _lock again on the same thread, which C# monitors allow.
            Save(_cached);
            return _cached;
        }
    }

    public static void Save(AppConfig cfg)
    {
        lock (_lock)
        {
            var path = GetConfigPath();
            var dir = Path.GetDirectoryName(path);
            // A folder is created only when the path has a directory part that does not exist yet.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Indented output keeps the file hand-editable; every public field is written.
            var json = JsonConvert.SerializeObject(cfg, Formatting.Indented);
            File.WriteAllText(path, json, new System.Text.UTF8Encoding(false));
            Debug.Log($"[Config] Saved: {path}");
        }
    }

    /// <summary>
    /// Monitor file changes
    /// </summary>
    public static void StartWatch()
    {
        var path = GetConfigPath();
        var folder = Path.GetDirectoryName(path);
        var filter = Path.GetFileName(path);

        if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(filter))
            return;

        // Calling StartWatch again replaces the previous watcher. Subscribers touch the scene, so
        // they run on the thread that started the watch (its context is pumped each frame).
        var context = System.Threading.SynchronizationContext.Current;
        // Disposing the old watcher stops its events before the new one is attached.
        _watcher?.Dispose();
        _watcher = new FileSystemWatcher(folder, filter)
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size,
            EnableRaisingEvents = true
        };

        // This runs on a thread-pool thread. Save's own writes also trigger a reload.
        _watcher.Changed += (_, __) =>
        {
            try
            {
                // 延遲一下避免寫入尚未結束
                System.Threading.Thread.Sleep(50);
                // The lock keeps this reload from overlapping a LoadOrCreate or Save in progress.
                lock (_lock)
                {
                    var json = File.ReadAllText(path, new System.Text.UTF8Encoding(false));
                    var loaded = JsonConvert.DeserializeObject<AppConfig>(json);
                    if (loaded != null)
                    {
                        _cached = loaded;
                        // The posted callback captures this parsed instance, so subscribers get
                        // exactly what was read here even if a later change replaces the cache
                        // first.
                        context.Post(_ =>
                        {
                            OnConfigLoaded?.Invoke(loaded);
                            Debug.Log("[Config] Reloaded due to file change.");
                        }, null);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors such as the file still being held by its writer are only logged. The
                // cache keeps its previous value.
                Debug.LogWarning($"[Config] Reload failed: {e.Message}");
            }
        };

        Debug.Log("[Config] File watcher started.");
    }
}
