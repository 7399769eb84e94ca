using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ET
{
    /// <summary>
    /// Where one bundle is and which version of it to load.
    /// </summary>
    public class BundleInfo
    {
        private readonly string path;
        private readonly string md5;

        public BundleInfo(string path, string md5)
        {
            this.path = path;
            this.md5 = md5;
        }

        public string GetPath()
        {
            return new Uri(this.path).AbsoluteUri;
        }

        /// <summary>
        /// The 32 hex digits of the MD5 are the 128-bit hash.
        /// </summary>
        public Hash128 GetHash128()
        {
            return Hash128.Parse(this.md5);
        }

        /// <summary>
        /// The version list carries no CRC; 0 skips the check.
        /// </summary>
        public uint GetCRC()
        {
            return 0;
        }
    }

    [ObjectSystem]
    public class BundleDownloaderComponentAwakeSystem : AwakeSystem<BundleDownloaderComponent>
    {
        public override void Awake(BundleDownloaderComponent self)
        {
            self.Awake();
        }
    }

    /// <summary>
    /// The bundles listed in StreamingAssets/Version.txt, by file name. Without that file the list
    /// is empty.
    /// </summary>
    public class BundleDownloaderComponent : Entity
    {
        public Dictionary<string, BundleInfo> BundleInfoDict = new Dictionary<string, BundleInfo>();

        public void Awake()
        {
            string versionPath = Path.Combine(Application.streamingAssetsPath, "Version.txt");
            if (!File.Exists(versionPath))
            {
                return;
            }

            VersionConfig versionConfig = JsonHelper.Deserialize<VersionConfig>(File.ReadAllText(versionPath));
            versionConfig.EndInit();
            foreach (FileVersionInfo fileVersionInfo in versionConfig.FileInfoDict.Values)
            {
                string path = Path.Combine(Application.streamingAssetsPath, fileVersionInfo.File);
                this.BundleInfoDict[fileVersionInfo.File] = new BundleInfo(path, fileVersionInfo.MD5);
            }
        }
    }
}
