/*
 * Wraps a Unity Rect built from position and size; Rect is a struct, so the property returns a
 * copy and the stored value cannot change.
 */
using UnityEngine;

namespace ET
{
    /// <summary>
    /// 矩形
    /// </summary>
    public class Rectangle
    {
        private Rect _rect;

        /// <summary>
        /// 矩形
        /// </summary>
        public Rect Rect => _rect;

        public Rectangle(float x, float y, float width, float height)
        {
            _rect = new Rect(x, y, width, height);
        }
    }
}
