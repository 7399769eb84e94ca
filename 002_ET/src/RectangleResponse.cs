/*
 * RectangleResponse is a pooled response that holds a width, a height and the rectangles to draw.
 * Init fills it and returns itself, so the call can be chained; Clear empties the list and drops
 * it.
 */
using System.Collections.Generic;

namespace ET
{
    /// <summary>
    /// rectangle 回應
    /// </summary>
    public class RectangleResponse : IReference
    {
        private float _width;
        private float _height;
        private List<Rectangle> _rectangles;

        public float Width => _width;
        public float Height => _height;
        public List<Rectangle> Rectangles => _rectangles;

        public RectangleResponse Init(float width, float height, List<Rectangle> rectangles)
        {
            _width = width;
            _height = height;
            // A null list becomes an empty one, so Rectangles is never null after Init.
            _rectangles = rectangles ?? new List<Rectangle>();

            return this;
        }

        public void Clear()
        {
            // The list is the caller's own instance, so any caller still holding it also sees it
            // emptied.
            _rectangles?.Clear();
            _rectangles = null;
        }
    }
}
