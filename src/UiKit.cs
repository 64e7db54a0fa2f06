/*
 * The tome's small UI toolkit: its colours, and builders for the pieces every window part is made
 * of (texts, flat panels, scroll lists, bars, input fields, drawn sprites), plus the placement
 * helpers they share. Place works in the way the window is thought of, from the parent's top-left
 * corner with y running down. Hover and DragHandle hand pointer events to plain callbacks, and Tip
 * is the one tooltip, kept on the top canvas and moved with the pointer. The text fields made here
 * are remembered, so that ObserveFocus, run first each frame, can record whether one of them holds
 * the keyboard and AnyFieldFocused can answer from that record for the rest of the frame. Pair and
 * TryPair write and read the two-number settings (the window's size and position).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TomeOfArms
{
    internal static class UiKit
    {
        /// <summary>Highlights (the weapon in hand, a chosen entry), plain text, and text that matters less.</summary>
        internal static readonly Color Gold = new Color(1f, 0.80f, 0.40f);
        internal static readonly Color Body = new Color(0.90f, 0.87f, 0.80f);
        internal static readonly Color Dim = new Color(0.62f, 0.58f, 0.52f);
        /// <summary>Column headings and group titles.</summary>
        internal static readonly Color Header = new Color(0.85f, 0.74f, 0.56f);
        /// <summary>A list row's fill: idle, under the pointer, and the chosen one.</summary>
        internal static readonly Color RowColor = new Color(0f, 0f, 0f, 0.22f);
        internal static readonly Color RowHover = new Color(1f, 1f, 1f, 0.08f);
        internal static readonly Color RowSelected = new Color(0.75f, 0.62f, 0.40f, 0.28f);

        /// <summary>The game's own font, taken from its text prompt by EnsureFont; null leaves the default.</summary>
        private static TMP_FontAsset _font;
        private static Sprite _grip, _gear;

        // ---------------------------------------------------------------- building

        /// <summary>Finds the game's font once, from its text prompt, so the tome's texts match the game's.</summary>
        internal static void EnsureFont()
        {
            if (_font != null) return;
            var prompt = TextInput.instance;
            if (prompt == null || prompt.m_panel == null) return;
            var sample = prompt.m_panel.GetComponentInChildren<TMP_Text>(true);
            if (sample != null) _font = sample.font;
        }

        /// <summary>A text under the parent. It takes no pointer events, so the control under it gets them.
        /// No colour means Body.</summary>
        internal static TextMeshProUGUI Text(Transform parent, string name, string text, float size,
            TextAlignmentOptions align, Color? color = null)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<TextMeshProUGUI>();
            if (_font != null) t.font = _font;
            t.fontSize = size;
            t.alignment = align;
            t.color = color ?? Body;
            t.text = text ?? "";
            t.raycastTarget = false;
            return t;
        }

        /// <summary>A flat coloured image under the parent.</summary>
        internal static Image Panel(Transform parent, string name, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.color = color;
            return img;
        }

        /// <summary>A bar of the given size, centred on the parent plus offset and turned by angle degrees;
        /// the close cross and the pause glyph are drawn with these. It takes no clicks.</summary>
        internal static Image Bar(Transform parent, Vector2 size, Vector2 offset, float angle)
        {
            var bar = Panel(parent, "Bar", Color.white);
            bar.raycastTarget = false;
            var rt = bar.rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = offset;
            rt.localRotation = Quaternion.Euler(0f, 0f, angle);
            return bar;
        }

        /// <summary>A vertical scroll list under the parent. Returns the content that rows go into, laid out
        /// top down by its VerticalLayoutGroup and as tall as they are; the ScrollRect comes back through
        /// scroll, and is what callers place.</summary>
        internal static RectTransform ScrollList(Transform parent, string name, out ScrollRect scroll)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(ScrollRect));
            go.transform.SetParent(parent, false);
            // Clear, but a raycast target, so the wheel scrolls wherever the pointer is over the list.
            go.GetComponent<Image>().color = Color.clear;

            var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D)).GetComponent<RectTransform>();
            viewport.SetParent(go.transform, false);
            Stretch(viewport);

            var content = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter))
                .GetComponent<RectTransform>();
            content.SetParent(viewport, false);
            // Pinned to the top and spanning the width; the fitter gives it the rows' height.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = Vector2.zero;
            var layout = content.GetComponent<VerticalLayoutGroup>();
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scroll = go.GetComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            scroll.scrollSensitivity = 30f;
            return content;
        }

        /// <summary>A one-line text field with a placeholder. onChanged runs on every edit and onSubmit on
        /// Enter; either may be null. The field is remembered for ObserveFocus.</summary>
        internal static TMP_InputField InputField(Transform parent, string name, string placeholder, int limit,
            Action<string> onChanged, Action<string> onSubmit)
        {
            var bg = Panel(parent, name, new Color(0f, 0f, 0f, 0.45f));
            var edge = bg.gameObject.AddComponent<Outline>();
            edge.effectColor = new Color(0.75f, 0.62f, 0.40f, 0.55f);
            edge.effectDistance = new Vector2(1f, -1f);

            var area = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D)).GetComponent<RectTransform>();
            area.SetParent(bg.transform, false);
            Stretch(area);
            area.offsetMin = new Vector2(8f, 2f);
            area.offsetMax = new Vector2(-8f, -2f);
            var hint = Text(area, "Placeholder", placeholder, 14f, TextAlignmentOptions.Left, Dim);
            hint.fontStyle = FontStyles.Italic;
            Stretch(hint.rectTransform);
            var typed = Text(area, "Text", "", 15f, TextAlignmentOptions.Left, Body);
            Stretch(typed.rectTransform);

            var field = bg.gameObject.AddComponent<TMP_InputField>();
            field.targetGraphic = bg;
            field.textViewport = area;
            field.textComponent = typed;
            field.placeholder = hint;
            field.characterLimit = limit;
            if (onChanged != null) field.onValueChanged.AddListener(s => onChanged(s));
            if (onSubmit != null) field.onSubmit.AddListener(s => onSubmit(s));
            _fields.Add(field);
            return field;
        }

        /// <summary>The resize grip: three short diagonal strokes in the bottom-right corner, white, for the
        /// Image to tint.</summary>
        internal static Sprite Grip()
        {
            if (_grip == null)
                _grip = Draw(16, (x, y) =>
                {
                    int k = 15 - x + y;   // steps away from the bottom-right corner
                    return k < 14 && k % 5 >= 3;
                });
            return _grip;
        }

        /// <summary>The settings button: a toothed wheel with a hole, white, for the Image to tint.</summary>
        internal static Sprite Gear()
        {
            if (_gear == null)
                _gear = Draw(32, (x, y) =>
                {
                    double dx = x - 15.5, dy = y - 15.5;
                    double r = Math.Sqrt(dx * dx + dy * dy);
                    // Eight teeth: the rim reaches further out where the cosine of eight times the angle is high.
                    double outer = Math.Cos(8 * Math.Atan2(dy, dx)) > 0.3 ? 15.5 : 12;
                    return r <= outer && r >= 5;
                });
            return _gear;
        }

        private static Sprite Draw(int size, Func<int, int, bool> solid)
        {
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    pixels[y * size + x] = solid(x, y) ? Color.white : Color.clear;
            var tex = new Texture2D(size, size);
            tex.SetPixels(pixels);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
        }

        // ---------------------------------------------------------------- placing

        /// <summary>Places rt at x, y from its parent's top-left corner (y down), w wide and h high.</summary>
        internal static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            if (rt == null) return;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>Makes rt fill its parent, inset by the margin on every side.</summary>
        internal static void Stretch(RectTransform rt, float inset = 0f)
        {
            if (rt == null) return;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }

        /// <summary>Whether a screen point falls on an object shown on screen; a missing or hidden one holds
        /// nothing.</summary>
        internal static bool Inside(GameObject go, Vector2 screenPoint)
        {
            if (go == null || !go.activeInHierarchy) return false;
            var rt = go.transform as RectTransform;
            return rt != null && RectTransformUtility.RectangleContainsScreenPoint(rt, screenPoint);
        }

        /// <summary>Takes every child off at once (hidden now, destroyed at the end of the frame), so a list
        /// can be filled again in the same frame.</summary>
        internal static void ClearChildren(Transform parent)
        {
            if (parent == null) return;
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                var child = parent.GetChild(i).gameObject;
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }
        }

        // ---------------------------------------------------------------- text field focus

        /// <summary>Every field InputField made; destroyed ones are dropped as they are met.</summary>
        private static readonly List<TMP_InputField> _fields = new List<TMP_InputField>();
        private static bool _focused;
        private static int _focusFrame = -1;

        /// <summary>Records, once at the start of the frame, whether a tome field holds the keyboard.</summary>
        internal static void ObserveFocus()
        {
            _focused = FieldFocused();
            _focusFrame = Time.frameCount;
        }

        /// <summary>Whether a tome text field holds the keyboard, as recorded this frame by ObserveFocus, so a
        /// key pressed this frame is measured against the focus the frame began with. Without a record from
        /// this frame the fields are asked directly.</summary>
        internal static bool AnyFieldFocused() => _focusFrame == Time.frameCount ? _focused : FieldFocused();

        private static bool FieldFocused()
        {
            _fields.RemoveAll(f => f == null);
            foreach (var f in _fields)
                if (f.isFocused && f.gameObject.activeInHierarchy) return true;
            return false;
        }

        // ---------------------------------------------------------------- settings pairs

        /// <summary>Two numbers as one setting, e.g. "1160, 460", the way TryPair reads them back.</summary>
        internal static string Pair(float a, float b)
            => a.ToString("0.##", CultureInfo.InvariantCulture) + ", " + b.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>Reads what Pair writes. Empty, malformed or non-finite text gives false and zeros.</summary>
        internal static bool TryPair(string text, out float a, out float b)
        {
            a = b = 0f;
            var parts = (text ?? "").Split(',');
            if (parts.Length != 2) return false;
            if (!float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                || !float.IsFinite(x) || !float.IsFinite(y))
                return false;
            a = x;
            b = y;
            return true;
        }

        // ---------------------------------------------------------------- pointer components

        /// <summary>Hands the pointer's comings and goings and its clicks to callbacks. Over is true while the
        /// pointer is on the object (or one of its children).</summary>
        internal sealed class Hover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
        {
            internal Action<bool> OnHoverChanged;
            internal Action OnLeftClick;
            internal Action OnRightClick;

            internal bool Over { get; private set; }

            public void OnPointerEnter(PointerEventData eventData) => SetOver(true);

            public void OnPointerExit(PointerEventData eventData) => SetOver(false);

            public void OnPointerClick(PointerEventData eventData)
            {
                if (eventData.button == PointerEventData.InputButton.Left) OnLeftClick?.Invoke();
                else if (eventData.button == PointerEventData.InputButton.Right) OnRightClick?.Invoke();
            }

            /// <summary>A hidden object has no pointer on it, so a row shown again later is not still "over".</summary>
            private void OnDisable() => Over = false;

            private void SetOver(bool on)
            {
                if (Over == on) return;
                Over = on;
                OnHoverChanged?.Invoke(on);
            }
        }

        /// <summary>Hands a left-button drag to callbacks: OnDrag with each move in screen pixels, OnEnd when
        /// the button is let go.</summary>
        internal sealed class DragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            internal Action<Vector2> OnDrag;
            internal Action OnEnd;
            private bool _dragging;

            public void OnBeginDrag(PointerEventData eventData)
                => _dragging = eventData.button == PointerEventData.InputButton.Left;

            // Explicit, because the callback field already carries the name OnDrag.
            void IDragHandler.OnDrag(PointerEventData eventData)
            {
                if (_dragging) OnDrag?.Invoke(eventData.delta);
            }

            public void OnEndDrag(PointerEventData eventData)
            {
                if (!_dragging) return;
                _dragging = false;
                OnEnd?.Invoke();
            }
        }

        // ---------------------------------------------------------------- tooltip

        /// <summary>The one tooltip: a text in a framed plate on the top canvas, beside the pointer. It takes
        /// no pointer events, so it never steals the hover that raised it.</summary>
        internal static class Tip
        {
            private const float MaxWidth = 420f, Pad = 8f;

            private static RectTransform _frame;
            private static TextMeshProUGUI _label;

            /// <summary>Shows the text by the pointer, on the canvas the host is on. No host or no text hides it.</summary>
            internal static void Show(Transform host, string text)
            {
                if (host == null || string.IsNullOrEmpty(text)) { Hide(); return; }
                var canvas = host.GetComponentInParent<Canvas>();
                var top = canvas != null ? canvas.rootCanvas.transform : host;
                if (_frame == null || _label == null) Build(top);
                else if (_frame.parent != top) _frame.SetParent(top, false);

                _label.text = text;
                // One line if it fits; otherwise wrapped at MaxWidth.
                Vector2 size = _label.GetPreferredValues(text, 0f, 0f);
                if (size.x > MaxWidth) size = new Vector2(MaxWidth, _label.GetPreferredValues(text, MaxWidth, 0f).y);
                _frame.sizeDelta = size + new Vector2(2f * Pad, 2f * Pad);
                _frame.gameObject.SetActive(true);
                _frame.SetAsLastSibling();
                Follow();
            }

            internal static void Hide()
            {
                if (_frame != null) _frame.gameObject.SetActive(false);
            }

            /// <summary>Keeps a shown tip below and right of the pointer, turned back inside the canvas at its
            /// edges. Run every frame.</summary>
            internal static void Follow()
            {
                if (_frame == null || !_frame.gameObject.activeSelf) return;
                if (!(_frame.parent is RectTransform top)) return;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(top, Input.mousePosition, null, out Vector2 p);
                Rect r = top.rect;
                Vector2 size = _frame.sizeDelta;
                float x = p.x + 16f, y = p.y - 20f;
                if (x + size.x > r.xMax) x = p.x - 8f - size.x;    // to the pointer's left
                if (y - size.y < r.yMin) y = p.y + 8f + size.y;    // above the pointer
                x = Mathf.Clamp(x, r.xMin, Mathf.Max(r.xMin, r.xMax - size.x));
                y = Mathf.Clamp(y, Mathf.Min(r.yMax, r.yMin + size.y), r.yMax);
                _frame.anchoredPosition = new Vector2(x, y);
            }

            /// <summary>Lets go of the tip after the window it was shown over was torn down, so the next Show
            /// builds a fresh one; one still standing is taken down.</summary>
            internal static void Forget()
            {
                if (_frame != null) UnityEngine.Object.Destroy(_frame.gameObject);
                _frame = null;
                _label = null;
            }

            private static void Build(Transform top)
            {
                var plate = Panel(top, "TomeOfArms_Tip", new Color(0.06f, 0.05f, 0.04f, 0.96f));
                plate.raycastTarget = false;
                var edge = plate.gameObject.AddComponent<Outline>();
                edge.effectColor = new Color(0.75f, 0.62f, 0.40f, 0.9f);
                edge.effectDistance = new Vector2(1f, -1f);
                _frame = plate.rectTransform;
                // Anchored on the canvas's pivot, so anchoredPosition is the canvas-local point Follow works
                // out; the tip hangs from its top-left corner.
                _frame.anchorMin = _frame.anchorMax = top is RectTransform rt ? rt.pivot : new Vector2(0.5f, 0.5f);
                _frame.pivot = new Vector2(0f, 1f);
                _label = Text(_frame, "Text", "", 14f, TextAlignmentOptions.TopLeft, Body);
                Stretch(_label.rectTransform, Pad);
            }
        }
    }
}
