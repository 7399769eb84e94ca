/*
 * Creates RTSP video child entities. Awake takes the "Videos" GameObject from the given
 * ReferenceCollector and creates a disposable list. Each Play call adds an RtspVideo built on the
 * first child of Videos, with a default media request and the URL. Destroy disposes the list.
 */
using UnityEngine;
using static Evvelor.RTSPClient;

namespace ET
{
    public class RtspComponent : Entity
    {
        private const MEDIA_REQUEST Request = default;

        private GameObject _videos;

        private ListComponentDisposeChildren<RtspVideo> _videoList;

        public void Awake(ReferenceCollector rc)
        {
            _videos = rc.Get<GameObject>("Videos");
            
            _videoList = ListComponentDisposeChildren<RtspVideo>.Create();
        }

        public void Destroy()
        {
            _videoList?.Dispose();
            _videoList = null;
        }

        public void Play(string url)
        {
            // GetChild(0) throws when Videos has no children.
            GameObject canvasGo = _videos.transform.GetChild(0).gameObject;
            _videoList.List.Add(EntityFactory.CreateWithParent<RtspVideo, GameObject, MEDIA_REQUEST, string>(this, canvasGo, Request, url, true));
        }
    }
}
