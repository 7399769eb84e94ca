/*
 * Maps an avatar resource name to its load names: the asset name stays unchanged, while the bundle
 * and addressable keys get an avatar_ prefix and are lowercased.
 */
namespace ET
{
    public class ResourcesPath_Avatar : ResourcesPathBase
    {
        public override int Type
        {
            get { return ResourcesPathType.Avatar; }
        }

        public override string GetAssetName(string resName)
        {
            return resName;
        }

        public override string GetBundleName(string resName)
        {
            // For example, "Hero" gives "avatar_hero.ab"; the addressable key below is the same
            // without ".ab".
            return ("avatar_" + resName + ".ab").ToLower();
        }

        public override string GetAddressableKeyName(string resName)
        {
            return ("avatar_" + resName).ToLower();
        }
    }
}
