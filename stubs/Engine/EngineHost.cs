// Stand-in for the engine (Unity): its player loop, driven by the host. EngineHost runs frames (input applied,
// pointer events, Start, FixedUpdate, Update, LateUpdate, end-of-frame destroys) and sets the input: keys, clicks,
// hovering, drags, scrolling, typing into input fields.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public static class EngineHost
    {
        public static Vector2 ScreenSize => new Vector2(1920, 1080);

        private static readonly List<KeyCode> s_tapped = new List<KeyCode>();
        // Host events delivered inside the next frame, after the pointer's.
        private static readonly List<Action> s_actions = new List<Action>();

        /// <summary>Every object destroyed, time at its normal scale, input cleared.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.s_all.Where(g => g.transform.parent == null).ToList()) go.DestroyNow();
            GameObject.s_all.Clear();
            Object.s_pendingDestroy.Clear();
            Time.Reset();
            Input.Reset();
            Pointer.Reset();
            s_tapped.Clear();
            s_actions.Clear();
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            Layout.Dirty();
        }

        public static void Frame()
        {
            Time.Advance();
            Input.BeginFrame();
            foreach (var k in s_tapped) Input.Release(k);
            s_tapped.Clear();
            Layout.Ensure();
            Pointer.Process();
            var actions = s_actions.ToList();
            s_actions.Clear();
            foreach (var a in actions) a();
            if (Time.timeScale > 0) Send("FixedUpdate");
            Send("Update");
            Send("LateUpdate");
            while (Object.s_pendingDestroy.Count > 0)
            {
                var list = Object.s_pendingDestroy.ToList();
                Object.s_pendingDestroy.Clear();
                foreach (var o in list) Object.DestroyImmediate(o);
            }
            Layout.Ensure();
            Input.s_down.Clear();
            Input.s_up.Clear();
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        private static void Send(string message)
        {
            foreach (var go in GameObject.s_all.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (var c in go.m_components.ToArray())
                {
                    if (!(c is MonoBehaviour b) || !b.m_awoken || !b.isActiveAndEnabled) continue;
                    if (!b.m_started) { b.m_started = true; b.SendMessage("Start"); }
                    if (b.isActiveAndEnabled) b.SendMessage(message);
                }
            }
        }

        /// <summary>Down (GetKeyDown, GetKey) during the next frame only.</summary>
        public static void PressKey(KeyCode key)
        {
            Input.Press(key);
            s_tapped.Add(key);
        }

        /// <summary>The centre of the object's rect on the screen.</summary>
        internal static Vector2 Centre(GameObject target) => ((RectTransform)target.transform).WorldRect().center;

        public static void Click(GameObject target, int button = 0) => ClickAt(Centre(target), button);

        /// <summary>The pointer moves there; the button goes down for one frame and up the next.</summary>
        public static void ClickAt(Vector2 screenPoint, int button = 0)
        {
            Input.mousePosition = screenPoint;
            Input.Press(KeyCode.Mouse0 + button);
            Frame();
            Input.Release(KeyCode.Mouse0 + button);
            Frame();
        }

        /// <summary>The pointer moves to the object's centre; one frame runs.</summary>
        public static void Hover(GameObject target)
        {
            Input.mousePosition = Centre(target);
            Frame();
        }

        /// <summary>Press at the object's centre, move by delta (begin-drag, drag), release (end-drag): three frames.</summary>
        public static void Drag(GameObject target, Vector2 delta)
        {
            Vector2 start = Centre(target);
            Input.mousePosition = start;
            Input.Press(KeyCode.Mouse0);
            Frame();
            Input.mousePosition = start + delta;
            Frame();
            Input.Release(KeyCode.Mouse0);
            Frame();
        }

        /// <summary>The wheel turns (y: positive is up, in notches) over the object's centre; one frame runs.</summary>
        public static void Scroll(GameObject target, Vector2 delta)
        {
            Input.mousePosition = Centre(target);
            Input.s_nextScroll = delta;
            Frame();
        }

        /// <summary>Focuses the TMP_InputField on the object and types the text, a character at a time; one frame runs.</summary>
        public static void Type(GameObject inputField, string text)
        {
            var field = inputField.GetComponentInParent<TMP_InputField>();
            s_actions.Add(() => field.HostType(text));
            Frame();
        }

        /// <summary>Enter in the field: onSubmit, then onEndEdit; one frame runs.</summary>
        public static void Submit(GameObject inputField)
        {
            var field = inputField.GetComponentInParent<TMP_InputField>();
            PressKey(KeyCode.Return);
            s_actions.Add(field.HostSubmit);
            Frame();
        }
    }
}
