/*
 * An empty UI view entity whose registered awake system does nothing.
 */
namespace ET
{
    [ObjectSystem]
    public class UIViewComponentAwakeSystem : AwakeSystem<UIViewComponent>
    {
        public override void Awake(UIViewComponent self)
        {
        }
    }
    
    public class UIViewComponent : Entity
    {
    }
}
