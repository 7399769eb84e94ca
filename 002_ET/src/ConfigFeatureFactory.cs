/*
 * Loads the lowercased "config" bundle from the online bundle service, then awaits
 * ConfigComponentSystem.Load on the scene's ConfigComponent while that bundle is loaded, and
 * unloads the bundle afterwards.
 */
using UnityEngine;

namespace ET
{
    public static class ConfigFeatureFactory
    {
        private const string Config = "Config"; // Bundle Name

        public static async ETTask Create()
        {
            ResourcesComponent resourcesComponent = Game.Scene.GetComponent<ResourcesComponent>();
            await resourcesComponent.LoadBundleAsync(EBundleService.Online, $"{Config}".ToLower());

            await ConfigComponentSystem.Load(Game.Scene.GetComponent<ConfigComponent>());

            // Unloading waits until Load has finished, so the bundle stays available for the whole
            // load.
            resourcesComponent.UnloadBundle(EBundleService.Online, $"{Config}".ToLower());
        }
    }
}
