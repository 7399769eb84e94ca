/*
 * Registers ObjectSystem handlers that forward the entity framework's Awake, Start and Destroy
 * calls to the matching DetectionComponent methods. The socket lookup therefore happens in Start,
 * after Awake.
 */
using UnityEngine;

namespace ET
{
    [ObjectSystem]
    public class DetectionComponentAwakeSystem : AwakeSystem<DetectionComponent>
    {
        public override void Awake(DetectionComponent self)
        {
            self.Awake();
        }
    }

    [ObjectSystem]
    public class DetectionComponentStartSystem : StartSystem<DetectionComponent>
    {
        public override void Start(DetectionComponent self)
        {
            self.Start();
        }
    }

    [ObjectSystem]
    public class DetectionComponentDestroySystem : DestroySystem<DetectionComponent>
    {
        public override void Destroy(DetectionComponent self)
        {
            self.Destroy();
        }
    }
}
