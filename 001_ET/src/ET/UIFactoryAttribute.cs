/*
 * Class attribute holding one string Type, set only through its constructor.
 */
using System;

namespace ET
{
    [AttributeUsage(AttributeTargets.Class)]
    public class UIFactoryAttribute : BaseAttribute
    {
        public string Type { get; }

        public UIFactoryAttribute(string type)
        {
            this.Type = type;
        }
    }
}
