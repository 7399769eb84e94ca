/*
 * Wraps a UnityWebRequest for an AssetBundle in an awaitable ETTask. DownloadAsync starts the
 * request and returns the task. The update system calls Update every frame, which completes the
 * task on success and fails it when the request has an error or isCancel is set.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace ET
{
	/// <summary>
	/// 更新系統
	/// </summary>
	[ObjectSystem]
	public class UnityWebRequestAssetBundleUpdateSystem : UpdateSystem<UnityWebRequestAssetBundleAsync>
	{
		public override void Update(UnityWebRequestAssetBundleAsync self)
		{
			self.Update();
		}
	}

	/// <summary>
	/// 異部請求AssetBundle
	/// </summary>
	public class UnityWebRequestAssetBundleAsync: Entity
	{
		public UnityWebRequest Request;
		public bool isCancel;
		public ETTask tcs;

		public override void Dispose()
		{
			if (this.IsDisposed)
			{
				return;
			}

			base.Dispose();

			// Disposing releases the request, so the downloaded content must be read before
			// disposal.
			this.Request?.Dispose();
			this.Request = null;
			this.isCancel = false;
		}
		public float Progress
		{
			get
			{
				if (this.Request == null)
				{
					return 0;
				}

				return this.Request.downloadProgress;
			}
		}
		public ulong ByteDownloaded
		{
			get
			{
				if (this.Request == null)
				{
					return 0;
				}

				return this.Request.downloadedBytes;
			}
		}
		/// <summary>
		/// 更新
		/// </summary>
		public void Update()
		{
			if (this.isCancel)
			{
				this.tcs.SetException(new Exception($"request error: {this.Request.error}"));
				return;
			}

			if (!this.Request.isDone)
			{
				return;
			}

			// A finished request is not necessarily a success; one that carries an error message
			// fails the task.
			if (!string.IsNullOrEmpty(this.Request.error))
			{
				this.tcs.SetException(new Exception($"request error: {this.Request.error}"));
				return;
			}

			this.tcs.SetResult();
		}
		/// <summary>
		/// 異部下載
		/// </summary>
		/// <param name="url"></param>
		/// <param name="hash"></param>
		/// <param name="crc"></param>
		/// <returns></returns>
		public ETTask DownloadAsync(string url, Hash128 hash, uint crc)
		{
			this.tcs = ETTask.Create(true);
			// Spaces are encoded as %20 so that file names containing spaces are requested intact.
			url = url.Replace(" ", "%20");
			this.Request = UnityWebRequestAssetBundle.GetAssetBundle(url, hash, crc);
			this.Request.SendWebRequest();
			return this.tcs;
		}
	}
}
