/*
 * Connects UIMessageBoxComponent to the entity lifecycle; Awake must run on creation because it
 * sets Instance and wires the buttons before any Show call.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ET
{
    [ObjectSystem]
    public class UIMessageBoxAwakeSystem : AwakeSystem<UIMessageBoxComponent>
    {
        public override void Awake(UIMessageBoxComponent self)
        {
            self.Awake();
        }
    }
    [ObjectSystem]
    public class UIMessageBoxDestroySystem : DestroySystem<UIMessageBoxComponent>
    {
        public override void Destroy(UIMessageBoxComponent self)
        {
            self.Destroy();
        }
    }
}
