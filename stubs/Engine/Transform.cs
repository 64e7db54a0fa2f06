// Stand-in for the engine (Unity): Transform (the hierarchy, sibling order, positions without rotation or scale),
// RectTransform (rects worked out from anchors, offsets and pivot; a root canvas is the 1920x1080 screen, whose
// units are screen pixels) and RectTransformUtility.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// A Transform's position is its parent's position plus localPosition. A RectTransform's rect
    /// is worked out by World, which recursively resolves the parent's rect on every call, and
    /// WorldRect, rect and position first run Layout.Ensure. Setters that affect layout call
    /// Layout.Dirty. SetParent keeps the world position by default and calls gameObject.Activate
    /// when the move changes activeInHierarchy.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform m_parent;
        [NonSerialized] internal List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public virtual Vector3 position
        {
            get => m_parent != null ? m_parent.position + localPosition : localPosition;
            set => localPosition = m_parent != null ? value - m_parent.position : value;
        }

        public Transform parent { get => m_parent; set => SetParent(value); }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        internal List<Transform> Children() => m_children.ToList();
        public IEnumerator GetEnumerator() => Children().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent) return;
            bool was = gameObject.activeInHierarchy;
            Vector3 world = position;
            SetParentQuiet(p);
            if (worldPositionStays) position = world;
            if (was != gameObject.activeInHierarchy) gameObject.Activate(!was);
            Layout.Dirty();
        }

        internal void SetParentQuiet(Transform p)
        {
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
        }

        /// <summary>Takes the place of another Transform in the hierarchy (a RectTransform replacing a Transform).</summary>
        internal void TakeOver(Transform old)
        {
            m_parent = old.m_parent;
            if (m_parent != null) m_parent.m_children[m_parent.m_children.IndexOf(old)] = this;
            m_children = old.m_children;
            foreach (var c in m_children) c.m_parent = this;
            localPosition = old.localPosition;
        }

        public void SetSiblingIndex(int index)
        {
            // A root object is not reordered here, whereas Unity changes its order among the
            // scene's root objects.
            if (m_parent == null) return;
            var list = m_parent.m_children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
            Layout.Dirty();
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _anchoredPosition, _sizeDelta = new Vector2(100, 100), _pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => _anchorMin; set { _anchorMin = value; Layout.Dirty(); } }
        public Vector2 anchorMax { get => _anchorMax; set { _anchorMax = value; Layout.Dirty(); } }
        public Vector2 anchoredPosition { get => _anchoredPosition; set { _anchoredPosition = value; Layout.Dirty(); } }
        public Vector2 sizeDelta { get => _sizeDelta; set { _sizeDelta = value; Layout.Dirty(); } }
        public Vector2 pivot { get => _pivot; set { _pivot = value; Layout.Dirty(); } }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        /// <summary>A root canvas fills the screen.</summary>
        private bool IsScreen
        {
            get
            {
                if (GetComponent<Canvas>() == null) return false;
                for (var t = parent; t != null; t = t.parent) if (t.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }

        private static Rect Screen => new Rect(Vector2.zero, EngineHost.ScreenSize);
        private Rect ParentWorld => parent is RectTransform p ? p.WorldRaw() : Screen;

        /// <summary>Its rect in screen coordinates, given its parent's: anchors on the parent's rect, offset by
        /// anchoredPosition at the pivot, sized by sizeDelta beyond the anchors.</summary>
        internal Rect World(Rect parentWorld)
        {
            if (IsScreen) return Screen;
            Vector2 size = Vector2.Scale(parentWorld.size, anchorMax - anchorMin) + sizeDelta;
            Vector2 at = parentWorld.min + Vector2.Scale(parentWorld.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot)) + anchoredPosition;
            return new Rect(at - Vector2.Scale(pivot, size), size);
        }

        private Rect WorldRaw() => World(ParentWorld);

        /// <summary>The rect in screen coordinates.</summary>
        internal Rect WorldRect() { Layout.Ensure(); return WorldRaw(); }

        /// <summary>The rect in its own space, relative to the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = WorldRect().size;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public override Vector3 position
        {
            get { Rect w = WorldRect(); return w.min + Vector2.Scale(pivot, w.size); }
            set { anchoredPosition += (Vector2)(value - position); }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 sd = sizeDelta;
            sd[i] = size - ParentWorld.size[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = sd;
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera is ignored here and the result is always true, while Unity uses the
            // camera for canvases that are not overlays and returns false when the point cannot be
            // projected onto the rectangle's plane.
            localPoint = screenPoint - (Vector2)rect.position;
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => rect.WorldRect().Contains(screenPoint);
    }

    /// <summary>Only named by calls that take a camera; overlay canvases pass null.</summary>
    public sealed class Camera : Behaviour
    {
    }
}
