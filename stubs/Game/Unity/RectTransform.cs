// Stand-in for UnityEngine.RectTransform and RectOffset: a UI transform placed by anchors
// (fractions of the parent's rect), an anchored position and a size delta. Its rect is worked
// out from the parent's rect; a rect with no RectTransform above it is as big as its size delta.
using System;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public RectTransform() { }
        public RectTransform(IntPtr pointer) : base(pointer) { }

        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);

        /// <summary>The lower-left corner's offset from the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var shift = value - offsetMin;
                sizeDelta -= shift;
                anchoredPosition += Vector2.Scale(shift, Vector2.one - pivot);
            }
        }

        /// <summary>The upper-right corner's offset from the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var shift = value - offsetMax;
                sizeDelta += shift;
                anchoredPosition += Vector2.Scale(shift, pivot);
            }
        }

        /// <summary>The rect in its own space: the pivot at (0, 0).</summary>
        public Rect rect
        {
            get
            {
                var outer = parent is RectTransform p ? p.rect.size : Vector2.zero;
                var size = Vector2.Scale(outer, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }
}
