using UnityEngine;

namespace ET
{
    public static class ConfigComponentSystem
    {
        /// <summary>
        /// Reads the text of every entry of the Config asset's ReferenceCollector.
        /// </summary>
        public static async ETTask Load(ConfigComponent self)
        {
            GameObject config = (await Game.Scene.GetComponent<ResourcesComponent>().LoadAssetAsync(ResourcesPathType.Config, "Config")) as GameObject;
            foreach (ReferenceCollectorData data in config.GetComponent<ReferenceCollector>().data)
            {
                self.Texts[data.key] = await ConfigHelperExtension.GetText(data.key, "Config");
            }
        }
    }
}
