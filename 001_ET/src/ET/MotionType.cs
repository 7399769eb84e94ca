/*
 * Movement states a character can be in, with None as the default value 0.
 */
namespace ET
{
    public enum MotionType
    {
        None,
        Idle,
        Run,
    }
}
