/*
 * Holds a version number and per-file name, MD5 and size entries. After initialization, EndInit
 * adds every file's Size onto TotalSize.
 */
using System.Collections.Generic;
namespace ET
{
	public class FileVersionInfo
	{
		public string File;
		public string MD5;
		public long Size;
	}

	public class VersionConfig: Object
	{
		public int Version;
		public long TotalSize;
		public Dictionary<string, FileVersionInfo> FileInfoDict = new Dictionary<string, FileVersionInfo>();

		public override void EndInit()
		{
			base.EndInit();
			foreach (FileVersionInfo fileVersionInfo in FileInfoDict.Values)
			{
				this.TotalSize += fileVersionInfo.Size;
			}
		}
	}
}
