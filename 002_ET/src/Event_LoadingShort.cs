/*
 * Shows or hides the UILoadingShort indicator from IsEnable, and does nothing when the window or
 * its component is missing.
 */
namespace ET
{
    public class Event_LoadingShort : AEvent<EventType.LoadingShort>
    {
        protected override void Run(EventType.LoadingShort a)
        {
            Game.Scene.GetComponent<UIComponent>().Get("UILoadingShort")
                ?.GetComponent<UILoadingShortComponent>()
                ?.SetEnable(a.IsEnable);
        }
    }
}
