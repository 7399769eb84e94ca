/*
 * Contract for a UI tab that a container switches, enables and disables by long id.
 */
namespace ET
{
    public interface IUITab
    {
        void SwitchTab(long id);
        void Enable();
        void Disable();
        long GetId();
    }
}
