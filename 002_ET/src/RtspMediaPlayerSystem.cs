/*
 * Forwards the lifecycle to RtspMediaPlayer. Awake passes on the URL, RawImage and pooling flag.
 * The update system calls Update every frame, which uploads frames and drains the state queue.
 * Destroy releases the player.
 */
using UnityEngine.UI;

namespace ET
{
    [ObjectSystem]
    public class RtspMediaPlayerAwakeSystem : AwakeSystem<RtspMediaPlayer, string, RawImage, bool>
    {
        public override void Awake(RtspMediaPlayer self, string url, RawImage rawImage, bool useObjectPool)
        {
            self.Awake(url, rawImage, useObjectPool);
        }
    }

    [ObjectSystem]
    public class RtspMediaPlayerUpdateSystem : UpdateSystem<RtspMediaPlayer>
    {
        /// <summary>
        /// Without this system, no frames would reach the texture and no Playing state would
        /// trigger detection.
        /// </summary>
        public override void Update(RtspMediaPlayer self)
        {
            self.Update();
        }
    }

    [ObjectSystem]
    public class RtspMediaPlayerDestroySystem : DestroySystem<RtspMediaPlayer>
    {
        public override void Destroy(RtspMediaPlayer self)
        {
            self.Destroy();
        }
    }
}
