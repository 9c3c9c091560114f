// Stand-in for the Unity engine's transforms (not the real UnityEngine): the transform tree with
// Find and sibling order, and RectTransform's layout rules in screen pixels under a screen-space
// overlay canvas (rect size = parent size x (anchorMax - anchorMin) + sizeDelta, the pivot placed at
// anchoredPosition from the anchor point; a root canvas covers the screen, as Unity drives it).
// Rotation is kept but not applied to UI points.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        private Vector3 m_localScale = Vector3.one;

        private Quaternion localRotation { get; set; } = Quaternion.identity;
        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            // In this stub the setter stores the value as the local rotation even under a rotated
            // parent, while Unity takes it as a world rotation and removes the parent's rotation.
            set => localRotation = value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        private Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
        internal virtual Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        internal Vector3 TransformPoint(Vector3 p) => position + Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var d = p - position;
            var s = lossyScale;
            float Div(float a, float b) => b == 0f ? 0f : a / b;
            return new Vector3(Div(d.x, s.x), Div(d.y, s.y), Div(d.z, s.z));
        }

        public Transform parent => m_parent;
        public Transform root => m_parent == null ? this : m_parent.root;

        /// <summary>Every caller here passes worldPositionStays false: the local position is kept.</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == this) return;
            var go = gameObject;
            bool wasActive = go.activeInHierarchy;
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
            if (wasActive != go.activeInHierarchy) Engine.ActiveChanged(go, !wasActive);
        }

        /// <summary>Finds a child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.m_children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public void SetAsLastSibling()
        {
            // A root transform is left where it is here, while Unity moves it after the scene's
            // other root objects.
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Add(this);
        }

        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        internal virtual void CopyFrom(Transform other)
        {
            m_localPosition = other.m_localPosition;
            m_localScale = other.m_localScale;
            localRotation = other.localRotation;
        }
    }

    public sealed class RectTransform : Transform
    {
        private Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_pivot = new Vector2(0.5f, 0.5f), m_sizeDelta = new Vector2(100, 100), m_anchoredPosition;
        private static Vector2 ScreenSize => new Vector2(Screen.width, Screen.height);

        /// <summary>A root canvas's RectTransform is driven as Unity drives it: the screen's size,
        /// anchored at its bottom-left corner, whatever was set.</summary>
        private bool IsRootCanvas => m_parent == null && GetComponent<Canvas>() != null;

        public Vector2 anchorMin { get => IsRootCanvas ? Vector2.zero : m_anchorMin; set => m_anchorMin = value; }
        public Vector2 anchorMax { get => IsRootCanvas ? Vector2.zero : m_anchorMax; set => m_anchorMax = value; }
        public Vector2 pivot { get => IsRootCanvas ? new Vector2(0.5f, 0.5f) : m_pivot; set => m_pivot = value; }
        public Vector2 sizeDelta { get => IsRootCanvas ? ScreenSize : m_sizeDelta; set => m_sizeDelta = value; }
        public Vector2 anchoredPosition { get => IsRootCanvas ? ScreenSize / 2f : m_anchoredPosition; set => m_anchoredPosition = value; }

        /// <summary>The parent's rect in the parent's local space; the screen for a root canvas.</summary>
        private Rect ParentRect => m_parent is RectTransform p ? p.rect : new Rect(0, 0, Screen.width, Screen.height);

        private void Anchors(out Vector2 min, out Vector2 max)
        {
            var pr = ParentRect;
            min = pr.min + Vector2.Scale(pr.size, anchorMin);
            max = pr.min + Vector2.Scale(pr.size, anchorMax);
        }

        public Rect rect
        {
            get
            {
                Anchors(out var min, out var max);
                var size = max - min + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        internal override Vector3 localPosition
        {
            get
            {
                Anchors(out var min, out var max);
                var p = min + Vector2.Scale(max - min, pivot) + anchoredPosition;
                return new Vector3(p.x, p.y, m_localPosition.z);
            }
            set
            {
                var current = localPosition;
                anchoredPosition += new Vector2(value.x - current.x, value.y - current.y);
                m_localPosition.z = value.z;
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in screen pixels.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }

        internal bool ContainsScreenPoint(Vector2 screenPoint) => rect.Contains((Vector2)InverseTransformPoint(screenPoint));

        internal override void CopyFrom(Transform other)
        {
            base.CopyFrom(other);
            if (other is RectTransform r)
            {
                anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot;
                sizeDelta = r.sizeDelta; anchoredPosition = r.anchoredPosition;
            }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Screen-space overlay: the camera is null and screen pixels are world units.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The cam argument is ignored here and true is always returned, while Unity casts a
            // ray through a given camera and returns false when the ray misses the rectangle's
            // plane.
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }
}
