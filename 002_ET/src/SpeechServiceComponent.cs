/*
 * An Entity subclass that declares no members of its own.
 */
namespace ET
{
    public class SpeechServiceComponent : Entity
    {
    }
}
