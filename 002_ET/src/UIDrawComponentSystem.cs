/*
 * Ties UIDrawComponent into the entity life cycle: four [ObjectSystem] classes forward the Awake,
 * Start, Update and Destroy calls for that component to its methods of the same names. They add no
 * logic of their own.
 */
namespace ET
{
    [ObjectSystem]
    public class UIDrawComponentAwakeSystem : AwakeSystem<UIDrawComponent>
    {
        public override void Awake(UIDrawComponent self)
        {
            self.Awake();
        }
    }

    [ObjectSystem]
    public class UIDrawComponentStartSystem : StartSystem<UIDrawComponent>
    {
        public override void Start(UIDrawComponent self)
        {
            self.Start();
        }
    }

    [ObjectSystem]
    public class UIDrawComponentUpdateSystem : UpdateSystem<UIDrawComponent>
    {
        public override void Update(UIDrawComponent self)
        {
            self.Update();
        }
    }

    [ObjectSystem]
    public class UIDrawComponentDestroySystem : DestroySystem<UIDrawComponent>
    {
        public override void Destroy(UIDrawComponent self)
        {
            self.Destroy();
        }
    }
}
