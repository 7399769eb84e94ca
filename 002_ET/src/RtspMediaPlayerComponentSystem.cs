/*
 * Forwards the entity lifecycle to RtspMediaPlayerComponent, so the player list exists after awake
 * and is disposed on destroy.
 */
using UnityEngine;

namespace ET
{
    [ObjectSystem]
    public class RtspMediaPlayerComponentAwakeSystem : AwakeSystem<RtspMediaPlayerComponent>
    {
        public override void Awake(RtspMediaPlayerComponent self)
        {
            self.Awake();
        }
    }

    [ObjectSystem]
    public class RtspMediaPlayerComponentDestroySystem : DestroySystem<RtspMediaPlayerComponent>
    {
        public override void Destroy(RtspMediaPlayerComponent self)
        {
            self.Destroy();
        }
    }
}
