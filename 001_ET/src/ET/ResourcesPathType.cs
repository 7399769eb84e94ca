/*
 * Integer ids for resource categories, numbered consecutively from First = 0 to Scene = 12, so
 * they can also index a 13-slot array.
 */
namespace ET
{
    public static class ResourcesPathType
    {
        public const int First = 0;
        public const int Code = 1;
        public const int Config = 2;
        public const int Font = 3;
        public const int Shader = 4;
        public const int UI = 5;
        public const int Avatar = 6;
        public const int Skill = 7;
        public const int DynamicObj = 8;
        public const int FX = 9;
        public const int Music = 10;
        public const int Image = 11;
        public const int Scene = 12;
    }
}
