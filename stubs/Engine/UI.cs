// Stand-in for the engine's (Unity) UI: Canvas, CanvasRenderer, Sprite, Texture2D, UnityEvent, and in UnityEngine.UI
// the graphics (Graphic, Image), Shadow and Outline, Selectable and Button, ScrollRect, RectMask2D, the layout
// components (LayoutElement, vertical layout groups, ContentSizeFitter) and the layout pass that sizes
// and places children the way the engine's layout groups do (children from the top left). Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>A canvas at the root fills the screen; its scale factor is 1.</summary>
    public sealed class Canvas : Behaviour
    {
        public float scaleFactor { get; set; } = 1;
        public Canvas rootCanvas => GetComponentsInParent<Canvas>(true).Last();
    }

    public sealed class CanvasRenderer : Component
    {
    }

    public class Texture2D : Object
    {
        /// <summary>
        /// Keeps no size or pixels, and SetPixels and Apply do nothing in this stub. Unity's
        /// texture holds its width, height and pixel data, and Apply uploads the pixels that were
        /// set.
        /// </summary>
        public Texture2D(int width, int height) { }
        public void SetPixels(Color[] colors) { }
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// Ignores the texture, rect and pivot and returns an empty sprite in this stub. In Unity
        /// the sprite keeps them and reports them through its texture, rect and pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }

    /// <summary>The layout pass: run when a rect is read after something changed, and each frame.</summary>
    internal static class Layout
    {
        private static bool s_dirty = true, s_running;

        internal static void Dirty() { if (!s_running) s_dirty = true; }
        internal static void Ensure() { if (s_dirty && !s_running) Run(); }

        internal static void Run()
        {
            s_running = true;
            s_dirty = false;
            // Lays out every root object on each pass. Unity rebuilds only the layout roots that
            // were marked dirty.
            try { foreach (var go in GameObject.s_all.ToArray()) if (go.transform.parent == null) Arrange(go.transform); }
            finally { s_running = false; }
        }

        /// <summary>Top down: an object's own size fitter, then its layout group placing its children.</summary>
        private static void Arrange(Transform t)
        {
            if (!Live(t.gameObject)) return;
            // Each object is fitted and arranged on both axes in one top-down walk, with sizes
            // worked out on demand. Unity runs all horizontal layout first, with inputs bottom up
            // and then sizes top down, and only then runs vertical layout. Heights here can
            // therefore be read before every width below them is final.
            foreach (var f in t.GetComponents<ContentSizeFitter>()) if (Live(f)) f.Fit();
            foreach (var g in t.GetComponents<HorizontalOrVerticalLayoutGroup>()) if (Live(g)) g.Arrange();
            foreach (var c in t.m_children) Arrange(c);
        }

        /// <summary>Active, and not due to be destroyed at the end of the frame (the engine lays out after that).</summary>
        internal static bool Live(Object o) => o is GameObject go ? go.activeInHierarchy && !go.doomed : o is Behaviour b && b.isActiveAndEnabled && !b.doomed && !b.gameObject.doomed;

        /// <summary>A layout property (kind 0 min, 1 preferred, 2 flexible) as the engine's LayoutUtility works it out:
        /// the highest priority component that sets one (not negative) decides, the largest among equals.</summary>
        internal static float Get(RectTransform rt, int axis, int kind)
        {
            float best = 0;
            int prio = int.MinValue;
            foreach (var c in rt.gameObject.m_components)
            {
                if (!Live(c)) continue;
                float v;
                int p = 0;
                if (c is LayoutElement le) { v = le.Value(axis, kind); p = 1; }
                else if (c is HorizontalOrVerticalLayoutGroup g) v = g.Value(axis, kind);
                else if (c is TMP_Text t) v = kind == 1 ? (axis == 0 ? t.preferredWidth : t.preferredHeight) : kind == 0 ? 0 : -1;
                else continue;
                if (v < 0) continue;
                if (p > prio) { prio = p; best = v; }
                else if (p == prio && v > best) best = v;
            }
            return kind == 1 ? Math.Max(best, Get(rt, axis, 0)) : best;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        /// <summary>A copy with the same listeners (what Instantiate gives a clone).</summary>
        internal UnityEventBase Copy()
        {
            // Copies every listener, including those added with AddListener. Unity's Instantiate
            // carries only the persistent listeners set in the inspector, so listeners added at
            // runtime stay with the original.
            var copy = (UnityEventBase)MemberwiseClone();
            copy.CopyListeners();
            return copy;
        }
        private protected abstract void CopyListeners();
    }

    public class UnityEvent : UnityEventBase
    {
        private List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (var c in _calls.ToArray()) c(); }
        private protected override void CopyListeners() => _calls = _calls.ToList();
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void Invoke(T0 arg) { foreach (var c in _calls.ToArray()) c(arg); }
        private protected override void CopyListeners() => _calls = _calls.ToList();
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    /// <summary>A drop shadow effect on the graphic (nothing is drawn; the settings are kept).</summary>
    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0, 0, 0, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
    }

    public class Outline : Shadow
    {
    }

    /// <summary>Clips raycasts to its rect (and what it would draw).</summary>
    public class RectMask2D : UIBehaviour
    {
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint }
        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && interactable) EventSystem.Select(gameObject);
        }
        /// <summary>
        /// Enter, exit, up, select and deselect do nothing here, so ColorTint never changes
        /// targetGraphic. In Unity a Selectable tints its target graphic as it is highlighted,
        /// pressed, selected or disabled.
        /// </summary>
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && interactable && isActiveAndEnabled) onClick.Invoke();
        }
    }

    /// <summary>Scrolls its content by the wheel and by drags, kept within the viewport (clamped).</summary>
    public class ScrollRect : UIBehaviour, IScrollHandler, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1;

        private Rect View => (viewport != null ? viewport : (RectTransform)transform).WorldRect();

        /// <summary>The content's rect, grown to at least the view's size away from its pivot (as the engine does):
        /// content smaller than the view does not scroll.</summary>
        private Rect Bounds(Rect v)
        {
            Rect c = content.WorldRect();
            Vector2 excess = Vector2.Scale(new Vector2(Math.Max(0, v.width - c.width), Math.Max(0, v.height - c.height)), content.pivot);
            return new Rect(c.min - excess, new Vector2(Math.Max(c.width, v.width), Math.Max(c.height, v.height)));
        }

        /// <summary>1 at the top of the content, 0 at the bottom.</summary>
        public float verticalNormalizedPosition
        {
            get
            {
                if (content == null) return 0;
                Rect v = View, c = Bounds(v);
                if (c.height <= v.height) return v.yMin > c.yMin ? 1 : 0;
                return (v.yMin - c.yMin) / (c.height - v.height);
            }
            set
            {
                if (content == null) return;
                Rect v = View, c = Bounds(v);
                float hidden = c.height - v.height;
                float newMin = v.yMin - value * hidden;
                content.anchoredPosition += new Vector2(0, newMin - c.yMin);
            }
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!isActiveAndEnabled || content == null) return;
            Vector2 d = data.scrollDelta;
            d.y *= -1;
            if (vertical && !horizontal) { if (Math.Abs(d.x) > Math.Abs(d.y)) d.y = d.x; d.x = 0; }
            if (horizontal && !vertical) { if (Math.Abs(d.y) > Math.Abs(d.x)) d.x = d.y; d.y = 0; }
            Move(d * scrollSensitivity);
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) { }
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnEndDrag(PointerEventData eventData) { }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && isActiveAndEnabled && content != null)
                Move(new Vector2(horizontal ? eventData.delta.x : 0, vertical ? eventData.delta.y : 0));
        }

        private void Move(Vector2 delta)
        {
            content.anchoredPosition += delta;
            // Elastic is clamped at once here, exactly like Clamped, and inertia is ignored. In
            // Unity, Elastic lets the content overshoot and spring back over time, and inertia
            // keeps the content moving after a drag ends.
            if (movementType == MovementType.Unrestricted) return;
            Rect v = View, c = Bounds(v);
            Vector2 offset = Vector2.zero;
            if (horizontal)
            {
                if (v.xMin - c.xMin < -0.001f) offset.x = v.xMin - c.xMin;
                else if (v.xMax - c.xMax > 0.001f) offset.x = v.xMax - c.xMax;
            }
            if (vertical)
            {
                if (v.yMax - c.yMax > 0.001f) offset.y = v.yMax - c.yMax;
                else if (v.yMin - c.yMin < -0.001f) offset.y = v.yMin - c.yMin;
            }
            content.anchoredPosition += offset;
        }
    }

    [Serializable]
    public class RectOffset
    {
        private int _left, _right, _top, _bottom;
        public RectOffset() { }
        public int left { get => _left; set { _left = value; Layout.Dirty(); } }
        public int right { get => _right; set { _right = value; Layout.Dirty(); } }
        public int top { get => _top; set { _top = value; Layout.Dirty(); } }
        public int bottom { get => _bottom; set { _bottom = value; Layout.Dirty(); } }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class LayoutElement : UIBehaviour
    {
        private float _minWidth = -1, _minHeight = -1, _preferredWidth = -1, _preferredHeight = -1, _flexibleWidth = -1, _flexibleHeight = -1;
        private bool _ignoreLayout;
        public float minWidth { get => _minWidth; set => Set(ref _minWidth, value); }
        public float minHeight { get => _minHeight; set => Set(ref _minHeight, value); }
        public float preferredWidth { get => _preferredWidth; set => Set(ref _preferredWidth, value); }
        public float preferredHeight { get => _preferredHeight; set => Set(ref _preferredHeight, value); }
        public float flexibleWidth { get => _flexibleWidth; set => Set(ref _flexibleWidth, value); }
        public float flexibleHeight { get => _flexibleHeight; set => Set(ref _flexibleHeight, value); }
        public bool ignoreLayout { get => _ignoreLayout; set => Set(ref _ignoreLayout, value); }

        internal float Value(int axis, int kind) => kind switch
        {
            0 => axis == 0 ? minWidth : minHeight,
            1 => axis == 0 ? preferredWidth : preferredHeight,
            _ => axis == 0 ? flexibleWidth : flexibleHeight,
        };
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        private RectOffset _padding = new RectOffset();
        public RectOffset padding { get => _padding; set => Set(ref _padding, value); }
    }

    /// <summary>The engine's horizontal/vertical layout algorithm: children along one axis, sized between their
    /// min and preferred sizes, surplus shared by flexible sizes.</summary>
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        private float _spacing;
        private bool _forceW = true, _forceH = true, _controlW = true, _controlH = true;
        public float spacing { get => _spacing; set => Set(ref _spacing, value); }
        public bool childForceExpandWidth { get => _forceW; set => Set(ref _forceW, value); }
        public bool childForceExpandHeight { get => _forceH; set => Set(ref _forceH, value); }
        public bool childControlWidth { get => _controlW; set => Set(ref _controlW, value); }
        public bool childControlHeight { get => _controlH; set => Set(ref _controlH, value); }

        private protected abstract bool Vertical { get; }
        private RectTransform Rt => (RectTransform)transform;
        private float Pad(int axis) => axis == 0 ? padding.horizontal : padding.vertical;

        private List<RectTransform> Kids() => transform.m_children.OfType<RectTransform>()
            .Where(c => Layout.Live(c.gameObject) && !c.GetComponents<LayoutElement>().Any(e => Layout.Live(e) && e.ignoreLayout)).ToList();

        private (float min, float pref, float flex) ChildSizes(RectTransform c, int axis)
        {
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            float min, pref, flex;
            if (control) { min = Layout.Get(c, axis, 0); pref = Layout.Get(c, axis, 1); flex = Layout.Get(c, axis, 2); }
            else { min = pref = c.sizeDelta[axis]; flex = 0; }
            if (axis == 0 ? childForceExpandWidth : childForceExpandHeight) flex = Math.Max(flex, 1);
            return (min, pref, flex);
        }

        /// <summary>Its own min (0), preferred (1) or flexible (2) size on an axis, from its children.</summary>
        internal float Value(int axis, int kind)
        {
            bool along = Vertical == (axis == 1);
            var kids = Kids();
            float total = 0;
            foreach (var c in kids)
            {
                var s = ChildSizes(c, axis);
                float v = kind == 0 ? s.min : kind == 1 ? Math.Max(s.min, s.pref) : s.flex;
                total = along ? total + v : Math.Max(total, v);
            }
            if (kind == 2) return total;
            if (along && kids.Count > 0) total += spacing * (kids.Count - 1);
            return total + Pad(axis);
        }

        internal void Arrange()
        {
            for (int axis = 0; axis < 2; axis++)
            {
                bool control = axis == 0 ? childControlWidth : childControlHeight;
                float size = Rt.rect.size[axis], start = axis == 0 ? padding.left : padding.top;
                var kids = Kids();
                if (Vertical != (axis == 1))
                {
                    foreach (var c in kids)
                    {
                        var s = ChildSizes(c, axis);
                        float required = Mathf.Clamp(size - Pad(axis), s.min, s.flex > 0 ? size : s.pref);
                        Place(c, axis, start, control ? required : null);
                    }
                    continue;
                }
                float totalMin = Value(axis, 0), totalPref = Value(axis, 1), totalFlex = Value(axis, 2);
                float pos = start, perFlex = size > totalPref && totalFlex > 0 ? (size - totalPref) / totalFlex : 0;
                float lerp = totalMin != totalPref ? Mathf.Clamp01((size - totalMin) / (totalPref - totalMin)) : 0;
                foreach (var c in kids)
                {
                    var s = ChildSizes(c, axis);
                    float childSize = s.min + (s.pref - s.min) * lerp + s.flex * perFlex;
                    Place(c, axis, pos, control ? childSize : null);
                    pos += childSize + spacing;
                }
            }
        }

        /// <summary>Anchors the child to the top left and sets its position (and size) on the axis.</summary>
        private static void Place(RectTransform c, int axis, float pos, float? size)
        {
            c.anchorMin = c.anchorMax = Vector2.up;
            Vector2 sd = c.sizeDelta, ap = c.anchoredPosition;
            if (size.HasValue) sd[axis] = size.Value;
            ap[axis] = axis == 0 ? pos + sd[axis] * c.pivot[axis] : -pos - sd[axis] * (1 - c.pivot[axis]);
            c.sizeDelta = sd;
            c.anchoredPosition = ap;
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        private protected override bool Vertical => true;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        private FitMode _h, _v;
        public FitMode horizontalFit { get => _h; set => Set(ref _h, value); }
        public FitMode verticalFit { get => _v; set => Set(ref _v, value); }

        internal void Fit()
        {
            var rt = (RectTransform)transform;
            for (int axis = 0; axis < 2; axis++)
            {
                var mode = axis == 0 ? horizontalFit : verticalFit;
                if (mode != FitMode.Unconstrained)
                    rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, Layout.Get(rt, axis, mode == FitMode.MinSize ? 0 : 1));
            }
        }
    }
}
