/*
 * Reads and sets a RectTransform's width and height through sizeDelta, which equals the real size
 * only when the anchors coincide. The setters clamp negative values to zero and keep the other
 * axis.
 */
using UnityEngine;

namespace ET
{
    public static class RectTransformExtension
    {
        public static float GetWidth(this RectTransform rectTransform)
        {
            return rectTransform.sizeDelta.x;
        }

        public static void SetWidth(this RectTransform rectTransform, float width)
        {
            rectTransform.sizeDelta = new Vector2(Mathf.Max(width, 0), rectTransform.sizeDelta.y);
        }

        public static float GetHeight(this RectTransform rectTransform)
        {
            return rectTransform.sizeDelta.y;
        }

        public static void SetHeight(this RectTransform rectTransform, float height)
        {
            rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, Mathf.Max(height, 0));
        }
    }
}
