// Stand-in of Unity's Transform and RectTransform: parent/child hierarchy, local and world
// position/rotation/scale, and the anchor layout of UI rectangles.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        [SerializeField] private Vector3 m_LocalPosition;
        [SerializeField] private Quaternion m_LocalRotation = Quaternion.identity;
        [SerializeField] private Vector3 m_LocalScale = Vector3.one;

        public Transform parent { get; private set; }
        public int childCount => this.children.Count;
        public Transform root => this.parent == null ? this : this.parent.root;
        public Transform GetChild(int index) => this.children[index];
        public IEnumerator GetEnumerator() => this.children.ToArray().GetEnumerator();

        public virtual Vector3 localPosition { get => this.m_LocalPosition; set => this.m_LocalPosition = value; }
        public Quaternion localRotation { get => this.m_LocalRotation; set => this.m_LocalRotation = value; }
        public Vector3 localScale { get => this.m_LocalScale; set => this.m_LocalScale = value; }

        /// <summary>
        /// Scales multiply per axis without regard to rotation, so under a rotated parent with
        /// uneven scale this differs from Unity's lossyScale.
        /// </summary>
        public Vector3 lossyScale => this.parent == null ? this.localScale : Vector3.Scale(this.parent.lossyScale, this.localScale);
        public Quaternion rotation
        {
            get => this.parent == null ? this.localRotation : this.parent.rotation * this.localRotation;
            set => this.localRotation = this.parent == null ? value : Quaternion.Inverse(this.parent.rotation) * value;
        }
        public Vector3 position
        {
            get => this.parent == null ? this.localPosition : this.parent.TransformPoint(this.localPosition);
            set => this.localPosition = this.parent == null ? value : this.parent.InverseTransformPoint(value);
        }

        public Vector3 TransformPoint(Vector3 local) => this.position + this.rotation * Vector3.Scale(this.lossyScale, local);

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 s = this.lossyScale;
            Vector3 p = Quaternion.Inverse(this.rotation) * (world - this.position);
            return new Vector3(p.x / s.x, p.y / s.y, p.z / s.z);
        }

        public void SetParent(Transform newParent) => this.SetParent(newParent, true);

        /// <summary>
        /// Apart from PlayerLoop.ActivationChanged, no messages such as OnTransformParentChanged
        /// are sent, unlike Unity.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (this.parent == newParent) return;
            Vector3 pos = this.position;
            Quaternion rot = this.rotation;
            Vector3 scale = this.lossyScale;
            bool was = this.gameObject.activeInHierarchy;
            this.Link(newParent);
            if (worldPositionStays)
            {
                this.rotation = rot;
                Vector3 ps = newParent == null ? Vector3.one : newParent.lossyScale;
                this.localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
                this.position = pos;
            }
            PlayerLoop.ActivationChanged(this.gameObject, was);
        }

        /// <summary>Re-parents without keeping the world pose and without sending messages.</summary>
        internal void Link(Transform newParent)
        {
            this.parent?.children.Remove(this);
            this.parent = newParent;
            newParent?.children.Add(this);
        }

        internal virtual void CopyFrom(Transform other)
        {
            this.m_LocalPosition = other.m_LocalPosition;
            this.m_LocalRotation = other.m_LocalRotation;
            this.m_LocalScale = other.m_LocalScale;
            this.parent = other.parent;
            this.children.AddRange(other.children);
            if (this.parent != null) this.parent.children[this.parent.children.IndexOf(other)] = this;
            foreach (Transform child in this.children) child.parent = this;
        }
    }

    /// <summary>
    /// A UI rectangle laid out in its parent's rectangle by anchors, pivot, anchoredPosition and
    /// sizeDelta. A rectangle with no rectangle above it fills the screen (a canvas at the origin).
    /// </summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100, 100);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);

        private RectTransform ParentRect => this.parent as RectTransform;

        public Rect rect
        {
            get
            {
                Vector2 size = this.ParentRect == null
                    ? new Vector2(Screen.width, Screen.height)
                    : Vector2.Scale(this.ParentRect.rect.size, this.anchorMax - this.anchorMin) + this.sizeDelta;
                return new Rect(-this.pivot.x * size.x, -this.pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>The point in the parent's rectangle that anchoredPosition counts from.</summary>
        private Vector2 AnchorReference
        {
            get
            {
                Rect p = this.ParentRect.rect;
                float ax = this.anchorMin.x * p.width + this.pivot.x * (this.anchorMax.x - this.anchorMin.x) * p.width;
                float ay = this.anchorMin.y * p.height + this.pivot.y * (this.anchorMax.y - this.anchorMin.y) * p.height;
                return new Vector2(p.x + ax, p.y + ay);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (this.ParentRect == null) return base.localPosition;
                Vector2 a = this.AnchorReference + this.anchoredPosition;
                return new Vector3(a.x, a.y, base.localPosition.z);
            }
            set
            {
                if (this.ParentRect != null) this.anchoredPosition = (Vector2)value - this.AnchorReference;
                base.localPosition = value;
            }
        }

        internal override void CopyFrom(Transform other)
        {
            base.CopyFrom(other);
            if (!(other is RectTransform r)) return;
            this.anchorMin = r.anchorMin; this.anchorMax = r.anchorMax; this.anchoredPosition = r.anchoredPosition;
            this.sizeDelta = r.sizeDelta; this.pivot = r.pivot;
        }
    }
}
