/*
 * Eight sibling classes, each tied to one ResourcesPathType constant through Type, turn a resource
 * name into the three names used to load it. All follow one scheme: the asset name is the resource
 * name unchanged, the bundle name is a type prefix, the name and ".ab", and the addressable key is
 * the prefix and the name. The bundle name and the key are lower-cased as a whole. The classes
 * hold no state, so one instance of each can serve any number of calls.
 */
namespace ET
{
    /// <summary>
    /// Prefix "first_". For example, resName "Login" gives asset "Login", bundle "first_login.ab"
    /// and key "first_login".
    /// </summary>
    public class ResourcesPath_First : ResourcesPathBase
    {
        public override int Type
        {
            get { return ResourcesPathType.First; }
        }

        public override string GetAssetName(string resName)
        {
            // Only the asset name keeps the caller's casing; the bundle and key names are
            // lower-cased.
            return resName;
        }

        public override string GetBundleName(string resName)
        {
            // ToLower runs on the joined string, so "Hero" and "hero" map to the same bundle. A
            // null resName joins as empty, giving "first_.ab".
            return ("first_" + resName + ".ab").ToLower();
        }

        public override string GetAddressableKeyName(string resName)
        {
            return ("first_" + resName).ToLower();
        }
    }

    /// <summary>
    /// Same scheme with prefix "code_": "Boot" gives bundle "code_boot.ab" and key "code_boot".
    /// </summary>
    public class ResourcesPath_Code : ResourcesPathBase
    {
        public override int Type
        {
            get { return ResourcesPathType.Code; }
        }

        public override string GetAssetName(string resName)
        {
            return resName;
        }

        public override string GetBundleName(string resName)
        {
            return ("code_" + resName + ".ab").ToLower();
        }

        public override string GetAddressableKeyName(string resName)
        {
            return ("code_" + resName).ToLower();
        }
    }

    /// <summary>
    /// Same scheme with prefix "config_".
    /// </summary>
    public class ResourcesPath_Config : ResourcesPathBase
    {
        public override int Type
        {
            get { return ResourcesPathType.Config; }
        }

        public override string GetAssetName(string resName)
        {
            return resName;
        }

        public override string GetBundleName(string resName)
        {
            return ("config_" + resName + ".ab").ToLower();
        }

        public override string GetAddressableKeyName(string resName)
        {
            return ("config_" + resName).ToLower();
        }
    }

    /// <summary>
    /// Same scheme with prefix "ui_": "MainPanel" gives bundle "ui_mainpanel.ab" and key
    /// "ui_mainpanel".
    /// </summary>
    public class ResourcesPath_UI : ResourcesPathBase
    {
        public override int Type
        {
            get { return ResourcesPathType.UI; }
        }

        public override string GetAssetName(string resName)
        {
            return resName;
        }

        public override string GetBundleName(string resName)
        {
            return ("ui_" + resName + ".ab").ToLower();
        }

        public override string GetAddressableKeyName(string resName)
        {
            return ("ui_" + resName).ToLower();
        }
    }

    /// <summary>
    /// Same scheme with prefix "dynamicobj_". The prefix is already lower-case, so ToLower changes
    /// only the name part.
    /// </summary>
    public class ResourcesPath_DynamicObj : ResourcesPathBase
    {
        public override int Type
        {
            get { return ResourcesPathType.DynamicObj; }
        }

        public override string GetAssetName(string resName)
        {
            return resName;
        }

        public override string GetBundleName(string resName)
        {
            return ("dynamicobj_" + resName + ".ab").ToLower();
        }

        public override string GetAddressableKeyName(string resName)
        {
            return ("dynamicobj_" + resName).ToLower();
        }
    }

    /// <summary>
    /// Same scheme with prefix "music_".
    /// </summary>
    public class ResourcesPath_Music : ResourcesPathBase
    {
        public override int Type
        {
            get { return ResourcesPathType.Music; }
        }

        public override string GetAssetName(string resName)
        {
            return resName;
        }

        public override string GetBundleName(string resName)
        {
            return ("music_" + resName + ".ab").ToLower();
        }

        public override string GetAddressableKeyName(string resName)
        {
            return ("music_" + resName).ToLower();
        }
    }

    /// <summary>
    /// Same scheme with prefix "image_".
    /// </summary>
    public class ResourcesPath_Image : ResourcesPathBase
    {
        public override int Type
        {
            get { return ResourcesPathType.Image; }
        }

        public override string GetAssetName(string resName)
        {
            return resName;
        }

        public override string GetBundleName(string resName)
        {
            return ("image_" + resName + ".ab").ToLower();
        }

        public override string GetAddressableKeyName(string resName)
        {
            return ("image_" + resName).ToLower();
        }
    }

    /// <summary>
    /// Same scheme with prefix "scene_". The scene name is lower-cased too, so the bundle name can
    /// differ in case from the scene name passed in.
    /// </summary>
    public class ResourcesPath_Scene : ResourcesPathBase
    {
        public override int Type
        {
            get { return ResourcesPathType.Scene; }
        }

        public override string GetAssetName(string resName)
        {
            return resName;
        }

        public override string GetBundleName(string resName)
        {
            return ("scene_" + resName + ".ab").ToLower();
        }

        public override string GetAddressableKeyName(string resName)
        {
            return ("scene_" + resName).ToLower();
        }
    }
}
