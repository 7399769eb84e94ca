/*
 * Handles InitStartAsync. It loads or creates the app config, applies its verbose-log flag now and
 * on every reload, and starts watching the config. It then builds the features in order: configs,
 * the short loading UI, the message box, the loading overlay shown, the empty scene, the drawing
 * UI, the overlay hidden again, and finally a render-order reset.
 */
using System;

namespace ET
{
    public class Event_InitStartAsync : AEventAsync<EventType.InitStartAsync>
    {
        protected override async ETTask Run(EventType.InitStartAsync a)
        {
            AppConfig newConfig = ConfigManager.LoadOrCreate();
            ToggleDebugConsole(newConfig.enableVerboseLog);
            ConfigManager.OnConfigLoaded += (config) => ToggleDebugConsole(config.enableVerboseLog);
            ConfigManager.StartWatch();

            await ConfigFeatureFactory.Create();
            await UILoadingShortLoadingFactory.Create();
            await UIMessageBoxSystemFactory.Create();
            // Published only after UILoadingShortComponent has been created, because the handler
            // looks the window up by name and does nothing when it is missing.
            Game.EventSystem.Publish(new EventType.LoadingShort() { IsEnable = true });

            await SceneFeatureFactory.CreateEmptyScene();
            await UIDrawFeatureFactory.Create();
            Game.EventSystem.Publish(new EventType.LoadingShort() { IsEnable = false });
            // Runs last so that the render order covers every UI created above.
            UIRoot.Instance.ResetRenderOrder();
        }

        /// <summary>
        /// 切換Console Log & DebugConsole
        /// </summary>
        private void ToggleDebugConsole(bool enable)
        {
            // While logging is disabled, the LogWarning below is dropped as well.
            UnityEngine.Debug.unityLogger.logEnabled = enable;
            UnityEngine.GameObject debugConsoleObj = UnityEngine.Object.FindAnyObjectByType<Init>()
                .GetComponent<ReferenceCollector>()
                .Get<UnityEngine.GameObject>("IngameDebugConsole");
            if (debugConsoleObj != null)
            {
                debugConsoleObj.SetActive(enable);
            }
            else
            {
                UnityEngine.Debug.LogWarning("IngameDebugConsole not found.");
            }
        }

    }
}
