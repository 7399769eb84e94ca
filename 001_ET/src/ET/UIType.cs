/*
 * String names of the message box, short loading and draw UI panels.
 */
namespace ET
{
    public static class UIType
    {
        public const string UIMessageBox = "UIMessageBox";
        public const string UILoadingShort = "UILoadingShort";
        public const string UIDraw = "UIDraw";
    }
}
