/*
 * Builds and removes the message box window. Create loads the UIMessageBox bundle and then its
 * prefab, and instantiates it. It adds a UIMessageBoxComponent to a new UI entity under Game.Scene
 * and places it in the System layer. Errors are logged and yield null. Remove unregisters the UI
 * before unloading its bundle.
 */
using System;
using UnityEngine;

namespace ET
{
	public static class UIMessageBoxSystemFactory
	{
		public static async ETTask<UI> Create()
		{
			try
			{
				ResourcesComponent resourcesComponent = Game.Scene.GetComponent<ResourcesComponent>();
				await resourcesComponent.LoadBundleAsync(AssetBundleHelper.StringToAB("UIMessageBox"));
				GameObject bundleGameObject = await resourcesComponent.LoadAssetAsync(ResourcesPathType.UI, "UIMessageBox") as GameObject;
				GameObject go = UnityEngine.Object.Instantiate(bundleGameObject);
				
				UI ui = EntityFactory.Create<UI, string, UnityEngine.GameObject>(Game.Scene, "UIMessageBox", go);
				ui.AddComponent<UIMessageBoxComponent>();
				Game.Scene.GetComponent<UIComponent>().Add(ui, UIParentType.System);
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
			Game.Scene.GetComponent<UIComponent>().Remove("UIMessageBox");
			Game.Scene.GetComponent<ResourcesComponent>().UnloadBundle(ResourcesPathType.UI, "UIMessageBox");
		}
	}
}
