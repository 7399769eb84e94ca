/*
 * Tests for loading and live reloading of the settings file and for the in-game debug console,
 * checked through ConfigManager, the warning-frame material and captured console output. The
 * helpers reach ConfigManager's private statics by reflection. LoadAtStart writes the file and
 * clears the cached config under the manager's own lock, then loads. Settle waits for reloads from
 * earlier writes to finish. Typed captures what one typed console line prints. Each settings test
 * puts the original file back in its finally block, so later tests start from the same settings.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using IngameDebugConsole;
using UnityEngine;
using Xunit;

namespace ET
{
    public class SettingsAndConsoleTests
    {
        /// <summary>
        /// Read once when the type is first used, so every test here works on the same file.
        /// </summary>
        private static readonly string path = ConfigManager.GetConfigPath();

        /// <summary>
        /// GetField returns null for an unknown name, so a misspelt field name fails here with a
        /// NullReferenceException.
        /// </summary>
        private static object Field(string name) => typeof(ConfigManager).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>Writes the file (or deletes it when text is null) and loads it as at start, the watcher kept out meanwhile.</summary>
        private static AppConfig LoadAtStart(string text)
        {
            // Holding the manager's own lock object makes the write, the cache reset and the load
            // one step for any code that takes the same lock.
            lock (Field("_lock"))
            {
                if (text == null) File.Delete(path);
                else File.WriteAllText(path, text);
                // Clearing _cached means LoadOrCreate cannot return a config cached by an earlier
                // load.
                typeof(ConfigManager).GetField("_cached", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                return ConfigManager.LoadOrCreate();
            }
        }

        /// <summary>Lets the watcher's reloads of earlier writes pass, so they don't reach the next step.</summary>
        private static void Settle()
        {
            // The sleep is wall-clock time for the file change to be noticed; the frames then let
            // the main loop act on it.
            Thread.Sleep(300);
            Station.Frames(2);
        }

        private static GameObject ConsoleObject() =>
            UnityEngine.Object.FindAnyObjectByType<Init>().GetComponent<ReferenceCollector>().Get<GameObject>("IngameDebugConsole");

        /// <summary>Types a line into the console as the program does and returns what it logged.</summary>
        private static string Typed(string line)
        {
            // Console.Out is restored in finally, so a throwing Type call cannot leave the console
            // redirected for later tests.
            TextWriter stdout = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { ConsoleObject().GetComponent<DebugLogManager>().Type(line); }
            finally { Console.SetOut(stdout); }
            return log.ToString();
        }

        [Fact]
        public void MissingBrokenAndNullFilesGetTheDefaultsAndKeptKeysAreRead()
        {
            Station.Start();
            string original = File.ReadAllText(path);
            try
            {
                // Three bad starts: null deletes the file, a truncated JSON text, and the literal
                // null. Each must give the defaults and write them back to the file.
                foreach (string text in new[] { null, "{ \"enableVerboseLog\": tru", "null" })
                {
                    AppConfig config = LoadAtStart(text);
                    Assert.Equal(10f, config.waringFramePixelThickness);
                    AppConfig written = Newtonsoft.Json.JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(path));
                    Assert.True(written.enableVerboseLog);
                    Assert.Equal("127.0.0.1", written.remoteUdpHostName);
                }

                // A file holding only some keys keeps their values, and every key it omits takes
                // its default.
                AppConfig partial = LoadAtStart("{ \"remoteUdpHostName\": \"127.0.0.2\", \"waringFrameBlinkSpeed\": 4 }");
                Assert.Equal("127.0.0.2", partial.remoteUdpHostName);
                Assert.Equal(4f, partial.waringFrameBlinkSpeed);
                Assert.True(partial.enableVerboseLog);
                Assert.True(partial.isWaringFrameBlink);
                Assert.Equal(10f, partial.waringFramePixelThickness);
            }
            finally
            {
                // Restoring through LoadAtStart keeps the cached config in step with the file that
                // is put back.
                LoadAtStart(original);
                Settle();
            }
        }

        [Fact]
        public void EditedFileIsReloadedIntoTheConsoleTheLogAndTheWarningFrame()
        {
            Station.Start();
            // Settling first keeps a reload left over from an earlier test from being taken for
            // this test's reload.
            Settle();
            string original = File.ReadAllText(path);
            Material frame = Game.Scene.GetComponent<UIComponent>().Get(UIType.UIDraw).GameObject
                .GetComponent<ReferenceCollector>().Get<Material>("CustomRawImageBorderFramePixelThickness");
            AppConfig reloaded = null;
            // The handler is removed in finally, so later tests do not write into this test's
            // variable.
            Action<AppConfig> onLoaded = c => reloaded = c;
            ConfigManager.OnConfigLoaded += onLoaded;
            try
            {
                // Written without the lock, so the change has to arrive through the running
                // program's own reload.
                File.WriteAllText(path, "{ \"enableVerboseLog\": false, \"waringFramePixelThickness\": 25, \"waringFrameBlinkSpeed\": 3, \"isWaringFrameBlink\": false }");
                // Waits for both the event and the material update, because the material may
                // change a frame after the event fires.
                Assert.True(Station.RunUntil(() => reloaded != null && frame.GetFloat("_ThicknessPx") == 25f));
                Assert.False(reloaded.enableVerboseLog);
                Assert.Equal(25f, ConfigManager.LoadOrCreate().waringFramePixelThickness);
                Assert.Equal(3f, frame.GetFloat("_BlinkSpeed"));
                Assert.Equal(0f, frame.GetFloat("_BlinkEnabled"));
                Assert.False(ConsoleObject().activeSelf);
                Assert.False(Debug.unityLogger.logEnabled);

                // Hidden, the console runs nothing, even with logging turned back on to see it.
                Debug.unityLogger.logEnabled = true;
                Assert.DoesNotContain("nosuch", Typed("nosuch"));
                Debug.unityLogger.logEnabled = false;

                // Putting the original file back must show the console again and turn logging back
                // on without a restart.
                File.WriteAllText(path, original);
                Assert.True(Station.RunUntil(() => ConsoleObject().activeSelf && Debug.unityLogger.logEnabled));
                Assert.Equal(ConfigManager.LoadOrCreate().waringFramePixelThickness, frame.GetFloat("_ThicknessPx"));
            }
            finally
            {
                ConfigManager.OnConfigLoaded -= onLoaded;
                File.WriteAllText(path, original);
                Settle();
                // Logging is turned back on even if an assert failed while it was off.
                Debug.unityLogger.logEnabled = true;
            }
        }

        [Fact]
        public void TypedCommandRunsWhenItFitsAndIsAnsweredWithAWarningOtherwise()
        {
            Station.Start();
            // The super command works with exactly one argument. None or two gets the "Can't run"
            // warning, and an unknown command name gets a different warning.
            Assert.NotNull(Game.Scene.GetComponent<ConsoleComponent>());
            Assert.True(ConsoleObject().activeInHierarchy);
            Assert.DoesNotContain("[Warning]", Typed("super bob"));
            Assert.Contains("[Warning] Can't run command super", Typed("super"));
            Assert.Contains("[Warning] Can't run command super", Typed("super bob alice"));
            Assert.Contains("[Warning] Can't find command: nosuch", Typed("nosuch bob"));
        }
    }
}
