/*
 * Builds the gear button's settings menu as a column of clickable rows, each flipping a boolean
 * config entry and showing "on" or "off". The menu is created from scratch on each open and
 * destroyed on close, and the repaint list lives exactly as long as it does. Tick has to be called
 * each frame with the gear button so a click elsewhere closes the menu.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TomeOfArms
{
    // The gear button's menu: a column of on/off rows for the settings.
    internal static class GearMenu
    {
        private const float Width = 300f;
        private const float RowH = 24f;

        private static GameObject _menu;
        /// <summary>
        /// One repaint action per toggle row; emptied on Close so no action outlives the widgets it
        /// writes to.
        /// </summary>
        private static readonly List<Action> _repaint = new List<Action>();

        internal static bool IsOpen { get { return _menu != null && _menu.activeSelf; } }

        // Closes the menu on a click outside both it and the gear button.
        internal static void Tick(GameObject gear)
        {
            if (!IsOpen) return;
            // Either a left or a right press counts as a click outside.
            if (!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1)) return;
            Vector2 point = Input.mousePosition;
            if (UiKit.Inside(_menu, point) || UiKit.Inside(gear, point)) return;
            Close();
        }

        internal static void Close()
        {
            // Destroys the menu and all its rows; safe to call when nothing is open.
            if (_menu != null) UnityEngine.Object.Destroy(_menu);
            _menu = null;
            _repaint.Clear();
        }

        internal static void Toggle(Transform parent, float x, float y)
        {
            if (IsOpen) { Close(); return; }
            Open(parent, x, y);
        }

        /// <summary>
        /// Anchored and pivoted at the top right, so x and y offset the menu's top-right corner
        /// from the parent's.
        /// </summary>
        private static void Open(Transform parent, float x, float y)
        {
            Close();
            _menu = new GameObject("TomeOfArms_Gear", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            _menu.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)_menu.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = new Vector2(x, y);
            Image bg = _menu.GetComponent<Image>();
            bg.color = new Color(0.06f, 0.05f, 0.04f, 0.97f);
            bg.raycastTarget = true;

            Outline edge = _menu.AddComponent<Outline>();
            edge.effectColor = new Color(0.75f, 0.62f, 0.4f, 0.9f);
            edge.effectDistance = new Vector2(1f, -1f);

            // Each builder returns the next free y, so the height follows the rows: 26 per toggle,
            // 8 per rule, then 6 of bottom padding.
            float top = 8f;
            foreach (TomeOfArmsMod.WeaponType type in TomeOfArmsMod.WeaponTypes)
                top = ToggleRow(rt, top, "Include " + type.Name.ToLowerInvariant(), type.Include);
            top = ToggleRow(rt, top, "Include other weapons", TomeOfArmsMod.IncludeOther);
            top = Rule(rt, top);
            top = ToggleRow(rt, top, "Include fists", TomeOfArmsMod.IncludeFists);
            top = ToggleRow(rt, top, "Include grappling hook", TomeOfArmsMod.IncludeGrapplingHook);
            top = ToggleRow(rt, top, "Include butcher knife", TomeOfArmsMod.IncludeButcherKnife);
            top = Rule(rt, top);
            top = ToggleRow(rt, top, "Advanced tooltips", TomeOfArmsMod.AdvancedTooltips);
            top = ToggleRow(rt, top, "Auto width", TomeOfArmsMod.AutoWidth);
            top = ToggleRow(rt, top, "Auto height", TomeOfArmsMod.AutoHeight);

            rt.sizeDelta = new Vector2(Width, top + 6f);
            // Last among its siblings so it draws over the rest of the panel.
            _menu.transform.SetAsLastSibling();
        }

        /// <summary>
        /// The value text sits at 224 and is 56 wide, ending at 280 inside the 284 wide row, to the
        /// right of the 214 wide label.
        /// </summary>
        private static float ToggleRow(RectTransform parent, float y, string label, ConfigEntry<bool> entry)
        {
            GameObject row = Row(parent, y, label);
            TextMeshProUGUI value = UiKit.Text(row.transform, "Value", "", 15f, TextAlignmentOptions.Right, UiKit.Gold);
            UiKit.Place(value.rectTransform, 224f, 0f, 56f, RowH);

            Action paint = delegate
            {
                // A null entry always reads "off", and clicking it changes nothing.
                bool on = entry != null && entry.Value;
                value.text = on ? "on" : "off";
                value.color = on ? UiKit.Gold : UiKit.Dim;
            };
            paint();
            _repaint.Add(paint);

            // Every toggle repaints all rows of the menu.
            row.GetComponent<UiKit.Hover>().OnLeftClick = delegate
            {
                // After the value flips, every row is repainted, not just this one.
                if (entry != null) entry.Value = !entry.Value;
                foreach (Action repaint in _repaint) repaint();
            };
            return y + RowH + 2f;
        }

        /// <summary>
        /// Draws a faint one-pixel divider 3 below y, inset 12 on each side, and takes no clicks.
        /// </summary>
        private static float Rule(RectTransform parent, float y)
        {
            Image bar = UiKit.Panel(parent, "Rule", new Color(0.75f, 0.62f, 0.4f, 0.35f));
            bar.raycastTarget = false;
            UiKit.Place(bar.rectTransform, 12f, y + 3f, Width - 24f, 1f);
            return y + 8f;
        }

        /// <summary>
        /// The row's fully transparent image still takes raycasts, so the whole row is the click
        /// and hover target; hovering lifts it to 10% white.
        /// </summary>
        private static GameObject Row(RectTransform parent, float y, string label)
        {
            GameObject row = new GameObject(label, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(UiKit.Hover));
            row.transform.SetParent(parent, false);
            UiKit.Place((RectTransform)row.transform, 8f, y, Width - 16f, RowH);
            Image hit = row.GetComponent<Image>();
            hit.color = new Color(1f, 1f, 1f, 0f);
            hit.raycastTarget = true;
            UiKit.Place(UiKit.Text(row.transform, "Label", label, 15f, TextAlignmentOptions.Left).rectTransform, 6f, 0f, Width - 86f, RowH);
            row.GetComponent<UiKit.Hover>().OnHoverChanged = delegate (bool on)
            {
                if (hit != null) hit.color = on ? new Color(1f, 1f, 1f, 0.1f) : new Color(1f, 1f, 1f, 0f);
            };
            return row;
        }
    }
}
