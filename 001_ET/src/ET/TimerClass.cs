/*
 * Kinds of timer an entry can be tagged with, None being the default value 0.
 */
namespace ET
{
    public enum TimerClass
    {
        None,
        OnceWaitTimer,
        OnceTimer,
        RepeatedTimer
    }
}
