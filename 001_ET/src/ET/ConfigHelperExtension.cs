using UnityEngine;
using System;
using Object = UnityEngine.Object;

namespace ET
{
	public static class ConfigHelperExtension
	{
		public static async ETTask<string> GetText(string key, string resName)
		{
			try
			{
				// The Config type resolves through ResourcesPath_Config. A loaded asset that is not a
				// GameObject gives null here. Any failure is rethrown with the key, keeping the
				// original as the inner exception.
				GameObject asset = (await Game.Scene.GetComponent<ResourcesComponent>().LoadAssetAsync(ResourcesPathType.Config, resName)) as GameObject;
				return GameObjectHelper.Get<TextAsset>(asset, key).text;
			}
			catch (Exception e)
			{
				throw new Exception($"load config file fail, key: {key}", e);
			}
		}
	}
}
