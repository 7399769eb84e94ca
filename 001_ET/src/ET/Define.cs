/*
 * Holds project-wide run flags and two editor asset paths. IsDebug and IsDownloadBundle can only
 * be changed inside Define, while the other flags are public static fields that any code can set.
 */
namespace ET
{
    public static class Define
    {
        public const string ScriptAssembliesDir = "Library/ScriptAssemblies";
        public const string CodeDir = "Assets/Res/Code/";
        public static bool UseTutorialGuide = false;
        public static bool IsAsync = true;
        public static bool IsDebug { get; private set; } = true;
        public static bool IsEditorMode = false;
        public static bool IsDevelopmentBuild = false;
        public static bool IsDownloadBundle { get; private set; } = false;

        public static bool IsILRuntime = false;
    }
}
