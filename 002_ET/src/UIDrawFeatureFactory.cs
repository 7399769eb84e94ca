/*
 * Builds and tears down the UIDraw feature window. Create awaits the UIDraw asset bundle before
 * loading the prefab from it. It instantiates the prefab and wraps it in a UI entity under
 * Game.Scene with a UIDrawComponent. It then registers the UI in the Feature layer. Remove
 * reverses this: it unregisters the UI by name, then unloads the bundle.
 */
using System;
using UnityEngine;
namespace ET
{
    public class UIDrawFeatureFactory
    {
        public static async ETTask<UI> Create()
        {
            try
            {
                ResourcesComponent resourcesComponent = Game.Scene.GetComponent<ResourcesComponent>();

                await resourcesComponent.LoadBundleAsync(AssetBundleHelper.StringToAB("UIDraw"));
                GameObject bundleGameObject = await resourcesComponent.LoadAssetAsync(ResourcesPathType.UI, "UIDraw") as GameObject;
                GameObject go = UnityEngine.Object.Instantiate(bundleGameObject);
                UI ui = EntityFactory.Create<UI, string, UnityEngine.GameObject>(Game.Scene, "UIDraw", go);
                ui.AddComponent<UIDrawComponent>();

                Game.Scene.GetComponent<UIComponent>().Add(ui, UIParentType.Feature);
                return ui;
            }
            catch (Exception e)
            {
                // Any failure while loading or building is logged and null is returned, so callers
                // must check the result.
                Debug.LogError(e);
                return null;
            }
        }

        public static void Remove()
        {
            Game.Scene.GetComponent<UIComponent>().Remove("UIDraw");
            Game.Scene.GetComponent<ResourcesComponent>().UnloadBundle(ResourcesPathType.UI, "UIDraw");
        }
    }
}
