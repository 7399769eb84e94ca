/*
 * Owns the RTSP media player entities. Each Play call adds an RtspMediaPlayer child for the URL
 * and RawImage, always with pooling enabled, and Destroy disposes the list.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ET
{
    public class RtspMediaPlayerComponent : Entity
    {
        private const bool UseObjectPool = true;

        private ListComponentDisposeChildren<RtspMediaPlayer> _mediaList;

        public void Awake()
        {
            _mediaList = ListComponentDisposeChildren<RtspMediaPlayer>.Create();
        }

        public void Destroy()
        {
            _mediaList?.Dispose();
            _mediaList = null;
        }

        public void Play(string url, RawImage rawImage)
        {
            _mediaList.List.Add(EntityFactory.CreateWithParent<RtspMediaPlayer, string, RawImage, bool>(this, url, rawImage, UseObjectPool, true));
        }
    }
}
