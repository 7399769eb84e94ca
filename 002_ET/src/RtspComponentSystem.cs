/*
 * Forwards the lifecycle to RtspComponent: the awake system passes the ReferenceCollector given to
 * AddComponent into Awake, and the destroy system calls Destroy.
 */
using UnityEngine;
using static Evvelor.RTSPClient;

namespace ET
{
    [ObjectSystem]
    public class RtspComponentAwakeSystem : AwakeSystem<RtspComponent, ReferenceCollector>
    {
        public override void Awake(RtspComponent self, ReferenceCollector a)
        {
            self.Awake(a);
        }
    }

    [ObjectSystem]
    public class RtspComponentDestroySystem : DestroySystem<RtspComponent>
    {
        public override void Destroy(RtspComponent self)
        {
            self.Destroy();
        }
    }
}
