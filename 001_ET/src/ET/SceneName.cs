/*
 * String names of the Empty and Demo scenes, shared as constants.
 */
namespace ET
{
    public static class SceneName
    {
        public const string Empty = "Empty";
        public const string Demo = "Demo";
    }
}
