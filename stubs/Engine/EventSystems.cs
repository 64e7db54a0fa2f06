// Stand-in for the engine's (Unity) event system: UIBehaviour, EventSystem (selection), PointerEventData, the
// pointer handler interfaces, and the pointer module that turns the host's input into events: raycasts find the
// topmost raycast-target graphic under the pointer (later siblings and children on top, clipped by masks), events
// go to the nearest handler up from it; enter/exit, down/up/click, drags and scrolls as the engine sends them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Pointer.Process reads Input, raycasts the pointer position, updates hover with the left
    /// button's event data, then presses, releases or drags each of the three buttons and finally
    /// sends scroll. Each button keeps its press, click and drag targets on its own
    /// PointerEventData from press until release clears them. Selection is one static object, and
    /// Reset clears it together with the pointer state.
    /// </summary>
    public class UIBehaviour : MonoBehaviour
    {
        /// <summary>Sets a layout-affecting field and marks the layout for a new pass.</summary>
        private protected void Set<T>(ref T field, T value) { field = value; Layout.Dirty(); }
    }

    public class EventSystem : UIBehaviour
    {
        internal static GameObject s_selected;

        /// <summary>Selection moves: the old object is sent OnDeselect, the new one OnSelect.</summary>
        internal static void Select(GameObject go)
        {
            if (s_selected == go) return;
            var old = s_selected;
            s_selected = go;
            var data = new BaseEventData(null);
            if (old != null) Pointer.Execute<IDeselectHandler>(old, h => h.OnDeselect(data));
            if (go != null) Pointer.Execute<ISelectHandler>(go, h => h.OnSelect(data));
        }
    }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is ignored here, whereas Unity's BaseEventData keeps it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public bool dragging { get; set; }
        public bool eligibleForClick { get; set; }
        internal GameObject pointerClick;
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    /// <summary>The pointer input module: one pointer, three buttons.</summary>
    internal static class Pointer
    {
        private static readonly List<GameObject> s_hovered = new List<GameObject>();
        private static GameObject s_enter;
        private static PointerEventData[] s_data = NewData();
        private static Vector2 s_last;

        private static PointerEventData[] NewData() =>
            Enumerable.Range(0, 3).Select(b => new PointerEventData(null) { button = (PointerEventData.InputButton)b }).ToArray();

        internal static void Reset()
        {
            s_hovered.Clear();
            s_enter = null;
            s_data = NewData();
            s_last = Vector2.zero;
            EventSystem.s_selected = null;
        }

        /// <summary>Sends the handler call to every live, enabled component of that type on the object.</summary>
        internal static bool Execute<T>(GameObject go, Action<T> call)
        {
            if (go == null) return false;
            bool any = false;
            foreach (var c in go.m_components.ToArray())
            {
                if (!(c is T h) || c.destroyed || c is Behaviour b && !b.isActiveAndEnabled) continue;
                any = true;
                try { call(h); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return any;
        }

        /// <summary>The object itself or the nearest ancestor with a handler of that type (ExecuteEvents.GetEventHandler).</summary>
        private static GameObject Handler<T>(GameObject go)
        {
            for (var t = go != null ? go.transform : null; t != null; t = t.parent)
                if (t.gameObject.m_components.Any(c => c is T && !c.destroyed && !(c is Behaviour b && !b.isActiveAndEnabled))) return t.gameObject;
            return null;
        }

        private static GameObject ExecuteHierarchy<T>(GameObject go, Action<T> call)
        {
            var h = Handler<T>(go);
            Execute(h, call);
            return h;
        }

        /// <summary>The topmost active raycast-target graphic on a canvas whose rect holds the point.</summary>
        internal static GameObject Raycast(Vector2 p)
        {
            GameObject best = null;
            foreach (var r in GameObject.s_all.Where(g => g.transform.parent == null).ToList()) Walk(r.transform, new Rect(Vector2.zero, EngineHost.ScreenSize), p, false, ref best);
            return best;
        }

        private static void Walk(Transform t, Rect parentWorld, Vector2 p, bool onCanvas, ref GameObject best)
        {
            var go = t.gameObject;
            if (!go.activeInHierarchy) return;
            onCanvas |= go.GetComponents<Canvas>().Any(c => c.enabled);
            if (t is RectTransform rt)
            {
                parentWorld = rt.World(parentWorld);
                bool inside = parentWorld.Contains(p);
                if (!inside && go.GetComponents<UI.RectMask2D>().Any(m => m.isActiveAndEnabled)) return;
                if (inside && onCanvas && go.GetComponents<UI.Graphic>().Any(g => g.isActiveAndEnabled && g.raycastTarget)) best = go;
            }
            else parentWorld = new Rect(Vector2.zero, EngineHost.ScreenSize);
            foreach (var c in t.Children()) Walk(c, parentWorld, p, onCanvas, ref best);
        }

        internal static void Process()
        {
            Vector2 pos = Input.mousePosition;
            GameObject hit = Raycast(pos);
            Hover(hit, s_data[0]);
            foreach (var d in s_data)
            {
                int b = (int)d.button;
                d.delta = pos - s_last;
                if (Input.GetMouseButtonDown(b)) Press(d, hit);
                if (Input.GetMouseButtonUp(b)) Release(d, hit);
                else if (Input.GetMouseButton(b)) Move(d);
            }
            if (Input.mouseScrollDelta != Vector2.zero)
            {
                var d = s_data[0];
                d.scrollDelta = Input.mouseScrollDelta;
                ExecuteHierarchy<IScrollHandler>(hit, h => h.OnScroll(d));
                d.scrollDelta = Vector2.zero;
            }
            s_last = pos;
        }

        /// <summary>Exit for the objects no longer under the pointer, enter for the new ones, up to their common ancestor.</summary>
        private static void Hover(GameObject target, PointerEventData d)
        {
            if (target == s_enter && target != null) return;
            var chain = new List<GameObject>();
            for (var t = target != null ? target.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            foreach (var go in s_hovered.Where(g => !chain.Contains(g)).ToList())
            {
                s_hovered.Remove(go);
                if (go != null) Execute<IPointerExitHandler>(go, h => h.OnPointerExit(d));
            }
            s_enter = target;
            foreach (var go in chain.Where(g => !s_hovered.Contains(g)).ToList())
            {
                s_hovered.Add(go);
                Execute<IPointerEnterHandler>(go, h => h.OnPointerEnter(d));
            }
        }

        private static void Press(PointerEventData d, GameObject hit)
        {
            d.eligibleForClick = true;
            d.delta = Vector2.zero;
            d.dragging = false;
            if (Handler<ISelectHandler>(hit) != EventSystem.s_selected) EventSystem.Select(null);
            var press = ExecuteHierarchy<IPointerDownHandler>(hit, h => h.OnPointerDown(d));
            d.pointerClick = Handler<IPointerClickHandler>(hit);
            d.pointerPress = press ?? d.pointerClick;
            d.pointerDrag = Handler<IDragHandler>(hit);
            Execute<IInitializePotentialDragHandler>(d.pointerDrag, h => h.OnInitializePotentialDrag(d));
        }

        private static void Move(PointerEventData d)
        {
            if (d.pointerDrag == null || d.delta == Vector2.zero) return;
            // Any nonzero movement while a button is held starts a drag here, while Unity waits
            // until the pointer has moved past the event system's pixel drag threshold.
            if (!d.dragging)
            {
                Execute<IBeginDragHandler>(d.pointerDrag, h => h.OnBeginDrag(d));
                d.dragging = true;
            }
            if (d.pointerPress != d.pointerDrag)
            {
                Execute<IPointerUpHandler>(d.pointerPress, h => h.OnPointerUp(d));
                d.eligibleForClick = false;
                d.pointerPress = null;
            }
            Execute<IDragHandler>(d.pointerDrag, h => h.OnDrag(d));
        }

        private static void Release(PointerEventData d, GameObject hit)
        {
            // No drop event is sent here, while Unity sends IDropHandler to the object under the
            // pointer when a drag is released.
            Execute<IPointerUpHandler>(d.pointerPress, h => h.OnPointerUp(d));
            if (d.eligibleForClick && d.pointerClick != null && d.pointerClick == Handler<IPointerClickHandler>(hit))
                Execute<IPointerClickHandler>(d.pointerClick, h => h.OnPointerClick(d));
            if (d.dragging) Execute<IEndDragHandler>(d.pointerDrag, h => h.OnEndDrag(d));
            d.pointerPress = d.pointerDrag = d.pointerClick = null;
            d.dragging = false;
        }
    }
}
