/*
 * Connects UILoadingShortComponent to the entity lifecycle by forwarding the framework's Awake and
 * Destroy calls to the component's own methods.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ET
{
    [ObjectSystem]
    public class UILoadingShortAwakeSystem : AwakeSystem<UILoadingShortComponent>
    {
        public override void Awake(UILoadingShortComponent self)
        {
            self.Awake();
        }
    }
    [ObjectSystem]
    public class UILoadingShortDestroySystem : DestroySystem<UILoadingShortComponent>
    {
        public override void Destroy(UILoadingShortComponent self)
        {
            self.Destroy();
        }
    }
}
