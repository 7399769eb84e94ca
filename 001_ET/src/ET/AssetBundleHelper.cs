using System.Collections.Generic;
using UnityEngine;

namespace ET
{
    public static class AssetBundleHelper
    {
        public static string BundleNameToLower(string bundleName)
        {
            return bundleName.ToLower();
        }

        /// <summary>
        /// The bundle's dependencies from the loaded manifest, then the bundle itself. Without a
        /// manifest only the bundle is returned.
        /// </summary>
        public static string[] GetSortedDependencies(string assetBundleName)
        {
            AssetBundleManifest manifest = ResourcesComponent.AssetBundleManifestObject;
            if (manifest == null)
            {
                return new[] { assetBundleName };
            }
            List<string> names = new List<string>(manifest.GetAllDependencies(assetBundleName)) { assetBundleName };
            return names.ToArray();
        }

        /// <summary>
        /// "UIDraw" becomes "uidraw.ab".
        /// </summary>
        public static string StringToAB(string value)
        {
            return value.ToLower() + ".ab";
        }
    }
}
