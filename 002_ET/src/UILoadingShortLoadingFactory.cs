/*
 * Creates and removes the short loading screen. Create awaits the UILoadingShort bundle before
 * loading its prefab and instantiates it. It attaches a UILoadingShortComponent to a new UI entity
 * under Game.Scene and adds it to the Loading layer. On any exception it logs and returns null.
 * Remove unregisters the UI by name before unloading the bundle.
 */
using System;
using UnityEngine;

namespace ET
{
	public static class UILoadingShortLoadingFactory
	{
		public static async ETTask<UI> Create()
		{
			try
			{
				ResourcesComponent resourcesComponent = Game.Scene.GetComponent<ResourcesComponent>();
				await resourcesComponent.LoadBundleAsync(AssetBundleHelper.StringToAB("UILoadingShort"));
				GameObject bundleGameObject = await resourcesComponent.LoadAssetAsync(ResourcesPathType.UI, "UILoadingShort") as GameObject;
				GameObject go = UnityEngine.Object.Instantiate(bundleGameObject);
								
				UI ui = EntityFactory.Create<UI, string, UnityEngine.GameObject>(Game.Scene, "UILoadingShort", go);
				ui.AddComponent<UILoadingShortComponent>();
				Game.Scene.GetComponent<UIComponent>().Add(ui, UIParentType.Loading);
				return ui;
			}
			catch (Exception e)
			{
				Debug.LogError(e);
				return null;
			}
		}

		public static void Remove()
		{
			Game.Scene.GetComponent<UIComponent>().Remove("UILoadingShort");
			Game.Scene.GetComponent<ResourcesComponent>().UnloadBundle(ResourcesPathType.UI, "UILoadingShort");
		}
	}
}
