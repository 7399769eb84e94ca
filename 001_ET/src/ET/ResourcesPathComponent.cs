/*
 * Maps a numeric resource type to an object that turns a resource name into a bundle name, an
 * asset name or an addressable key. Awake fills this table once. The three Get methods look up the
 * type and pass the name on, or return string.Empty when the type is missing or maps to null.
 * ResourcesComponent treats an empty result as not found.
 */
using System.Collections.Generic;

namespace ET
{


	/// <summary>
	/// Naming rules for one resource type: each subclass reports its Type and derives the three
	/// names from a resource name.
	/// </summary>
	public abstract class ResourcesPathBase
    {
        public abstract int Type { get; }
		public abstract string GetBundleName(string resName);
		public abstract string GetAssetName(string resName);
		public abstract string GetAddressableKeyName(string resName);
    }



	/// <summary>
	/// Passes the framework's awake call on to ResourcesPathComponent.Awake, which builds the type
	/// table.
	/// </summary>
	[ObjectSystem]
	public class ResPathComponentAwakeSystem : AwakeSystem<ResourcesPathComponent>
	{
		public override void Awake(ResourcesPathComponent self)
		{
			self.Awake();
		}
	}




	public class ResourcesPathComponent : Entity
	{
		//资源类型
		private Dictionary<int, ResourcesPathBase> resPathDict;

		public void Awake()
		{
			// Types 3, 4, 7 and 9 have keys but map to null, so lookups for them return
			// string.Empty, the same as for an unknown type.
			this.resPathDict = new Dictionary<int, ResourcesPathBase>() {
                //資源類型_起始場景 = 0
                {ResourcesPathType.First, new ResourcesPath_First() },
                //資源類型_代碼 = 1
                {ResourcesPathType.Code, new ResourcesPath_Code() },
                //資源類型_設置 = 2
                {ResourcesPathType.Config, new ResourcesPath_Config() },
                //資源類型_Unit = 3
                {3, null },
                //資源類型_UnitConfig = 4
                {4, null },
                //資源類型_UI = 5
                {ResourcesPathType.UI, new ResourcesPath_UI() },
                //資源類型_Avatar = 6
                {ResourcesPathType.Avatar, new ResourcesPath_Avatar() },
                //資源類型_CardImage = 7
                {7, null },
                //資源類型_DynamicObject = 8
                {ResourcesPathType.DynamicObj, new ResourcesPath_DynamicObj() },
                //資源類型_VFX = 9
                {9, null },
                //資源類型_Music = 10
                {ResourcesPathType.Music, new ResourcesPath_Music() },
			    //資源類型_Image = 11
			    {ResourcesPathType.Image, new ResourcesPath_Image() },
			    //資源類型_Scene = 12
			    {ResourcesPathType.Scene, new ResourcesPath_Scene() },
			};
		}

		/// <summary>
		/// 獲取 某資源 的 AssetName
		/// </summary>
		/// <param name="resType"></param>
		/// <param name="resName"></param>
		/// <returns></returns>
		public string GetAssetName(int resType, string resName)
		{
			string assetName = string.Empty;
			
			ResourcesPathBase resourcesPath = null;
			// Example: GetAssetName(3, "x") finds the key, sees a null entry and returns
			// string.Empty. Calling any Get method before Awake throws, because resPathDict is
			// still null.
			if( resPathDict.TryGetValue( resType ,out resourcesPath) && resourcesPath != null)
            {
				assetName = resourcesPath.GetAssetName(resName);
            }

			return assetName;
		}
		/// <summary>
		/// 獲取 某資源 的 BundleName
		/// </summary>
		/// <param name="resType"></param>
		/// <param name="resName"></param>
		/// <returns></returns>
		public string GetBundleName(int resType,string resName)
        {
			string bundleName = string.Empty;

			ResourcesPathBase resourcesPath = null;
			if (resPathDict.TryGetValue(resType, out resourcesPath) && resourcesPath != null)
			{
				bundleName = resourcesPath.GetBundleName(resName);
			}

			return bundleName;
		}

		/// <summary>
		/// 獲取 某資源 的 AddressableKeyName
		/// </summary>
		/// <param name="resType"></param>
		/// <param name="resName"></param>
		/// <returns></returns>
		public string GetAddressableKeyName(int resType, string resName)
        {
			string addressableKeyName = string.Empty;

			ResourcesPathBase resourcesPath = null;
			if (resPathDict.TryGetValue(resType, out resourcesPath) && resourcesPath != null)
			{
				addressableKeyName = resourcesPath.GetAddressableKeyName(resName);
			}

			return addressableKeyName;
        }
	}

}
