/*
 * UI parent layer ids 0 to 4; Count gives the number of layers.
 */
namespace ET
{
    public static class UIParentType
    {
        public const int Feature = 0;
        public const int Teach = 1;
        public const int Loading = 2;
        public const int System = 3;
        public const int Debug = 4;
        public const int Count = 5;
    }
}
