/*
 * Builds the drop-down from scratch each time it opens, and destroys it when it closes. Picking a
 * source or a weapon kind writes that choice to the mod's configuration, closes the menu and calls
 * the caller's callback. The salvaged check box only flips its setting and repaints, leaving the
 * menu open. A chosen kind takes precedence over the source, both for the highlighted row and for
 * the button label. Tick must be called every frame with the opening button, so that a click
 * anywhere else closes the menu.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TomeOfArms
{
    // The drop-down that picks which weapons the tome lists: a source, whether salvaged weapons are
    // included, or every weapon of one kind.
    internal static class SourceMenu
    {
        /// <summary>
        /// The full width of the menu. Rows start 6 in from the left edge and are 288 wide, which
        /// leaves a 6 margin on each side.
        /// </summary>
        private const float Width = 300f;
        /// <summary>
        /// The height of every row. Rows are laid out 26 apart, which leaves a 2 gap between them.
        /// </summary>
        private const float RowH = 24f;

        /// <summary>
        /// Holds the one open menu, or null. Only one menu ever exists, because Toggle closes the
        /// old one instead of building a second.
        /// </summary>
        private static GameObject _menu;

        internal static bool IsOpen => _menu != null && _menu.activeSelf;

        /// <summary>
        /// A configured kind name is shown only if it matches a known kind. Otherwise the label
        /// comes from the selected source, and falls back to the enum's own name when that source
        /// is not in Choices.
        /// </summary>
        internal static string Label()
        {
            string kindName = TomeOfArmsMod.WeaponKind.Value;
            if (!string.IsNullOrEmpty(kindName))
            {
                foreach (TomeOfArmsMod.WeaponType kind in TomeOfArmsMod.WeaponTypes)
                    if (kind.Name == kindName)
                        return kind.Name;
            }
            foreach (Choice choice in Choices)
                if (choice.Source == TomeOfArmsMod.WeaponList.Value)
                    return choice.Name;
            return TomeOfArmsMod.WeaponList.Value.ToString();
        }

        internal static void Close()
        {
            // The tooltip is hidden first, because the row that showed it is about to be destroyed
            // and would never send a hover-out.
            if (_menu != null)
            {
                UiKit.Tip.Hide();
                UnityEngine.Object.Destroy(_menu);
            }
            _menu = null;
        }

        // Closes the menu when a click lands outside both it and the button that opened it.
        internal static void Tick(GameObject button)
        {
            if (!IsOpen)
                return;
            // Only a left or right press can close the menu, so moving the mouse or releasing a
            // button never does.
            if (!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1))
                return;
            Vector2 mouse = Input.mousePosition;
            if (UiKit.Inside(_menu, mouse) || UiKit.Inside(button, mouse))
                return;
            Close();
        }

        /// <summary>
        /// Calling this while the menu is open closes it, so the opening button works as a toggle.
        /// The x and y values position the menu inside the parent.
        /// </summary>
        internal static void Toggle(Transform parent, float x, float y, Action onPicked)
        {
            if (IsOpen)
            {
                Close();
                return;
            }

            _menu = new GameObject("TomeOfArms_Sources", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            _menu.transform.SetParent(parent, false);
            Image background = _menu.GetComponent<Image>();
            background.color = new Color(0.06f, 0.05f, 0.04f, 0.98f);
            background.raycastTarget = true;
            Outline border = _menu.AddComponent<Outline>();
            border.effectColor = new Color(0.75f, 0.62f, 0.4f, 0.9f);
            border.effectDistance = new Vector2(1f, -1f);

            // A null kind setting is treated the same as an empty one, which means no kind is
            // chosen.
            string chosenKind = TomeOfArmsMod.WeaponKind.Value ?? "";
            bool byKind = chosenKind.Length > 0;
            WeaponSource source = TomeOfArmsMod.WeaponList.Value;
            float top = 6f;

            foreach (Choice choice in Choices)
            {
                // Once a kind is chosen, no source row is highlighted, even though the source
                // setting keeps its value.
                bool selected = !byKind && choice.Source == source;
                GameObject row = Row(6f, top, 288f, selected, choice.Means, () =>
                {
                    // Picking a source clears the kind, so the source applies again and Label
                    // reports it.
                    TomeOfArmsMod.WeaponKind.Value = "";
                    TomeOfArmsMod.WeaponList.Value = choice.Source;
                    Close();
                    onPicked?.Invoke();
                });
                UiKit.Place(UiKit.Text(row.transform, "Name", choice.Name, 15f, TextAlignmentOptions.Left,
                                       selected ? UiKit.Gold : UiKit.Body).rectTransform, 8f, 0f, 272f, RowH);
                top += 26f;
            }

            // Rule draws a divider and returns where the next row should start.
            top = Rule(top);

            // This row gets no click action here, because its click is attached further down,
            // after paintBox exists.
            GameObject salvaged = Row(6f, top, 288f, false,
                "Created and Used also list weapons that no longer exist: ones you crafted or fought with that are not in your inventory or a chest nearby.",
                null);
            Image box = UiKit.Panel(salvaged.transform, "Box", new Color(0.08f, 0.06f, 0.04f, 0.9f));
            box.raycastTarget = false;
            UiKit.Place(box.rectTransform, 8f, 4f, 16f, 16f);
            Outline boxBorder = box.gameObject.AddComponent<Outline>();
            boxBorder.effectColor = new Color(0.75f, 0.62f, 0.4f, 0.9f);
            boxBorder.effectDistance = new Vector2(1f, -1f);
            Image tick = UiKit.Panel(box.transform, "Tick", UiKit.Gold);
            tick.raycastTarget = false;
            UiKit.Stretch(tick.rectTransform, 3f);
            UiKit.Place(UiKit.Text(salvaged.transform, "Name", "Include salvaged", 15f, TextAlignmentOptions.Left, null).rectTransform,
                        32f, 0f, 248f, RowH);
            // The tick is hidden instead of destroyed, so the same check box shows either state.
            // The null check covers a click that arrives after the menu has been destroyed.
            Action paintBox = () =>
            {
                if (tick != null)
                    tick.gameObject.SetActive(TomeOfArmsMod.IncludeSalvaged.Value);
            };
            paintBox();
            // Toggling the check box leaves the menu open, but still calls onPicked so the listing
            // updates straight away.
            salvaged.GetComponent<UiKit.Hover>().OnLeftClick = () =>
            {
                TomeOfArmsMod.IncludeSalvaged.Value = !TomeOfArmsMod.IncludeSalvaged.Value;
                paintBox();
                onPicked?.Invoke();
            };
            top += 26f;

            top = Rule(top);

            // The kinds of weapon, two to a row.
            List<TomeOfArmsMod.WeaponType> kinds = TomeOfArmsMod.WeaponTypes;
            // Two cells of 142 with a 4 gap add up to 288, the same width as a full row.
            float cell = 142f;
            for (int index = 0; index < kinds.Count; index++)
            {
                TomeOfArmsMod.WeaponType kind = kinds[index];
                bool selected = byKind && kind.Name == chosenKind;
                // Even indices go in the left column and odd ones in the right. For example, index
                // 3 gets left 6 + 146 = 152 and sits one row, or 26, below the top.
                float left = 6f + index % 2 * (cell + 4f);
                float rowTop = top + index / 2 * 26f;
                GameObject row = Row(left, rowTop, cell, selected,
                    "Every weapon of this kind that can be made, whether or not you have it.", () =>
                    {
                        TomeOfArmsMod.WeaponKind.Value = kind.Name;
                        Close();
                        onPicked?.Invoke();
                    });
                UiKit.Place(UiKit.Text(row.transform, "Name", kind.Name, 15f, TextAlignmentOptions.Left,
                                       selected ? UiKit.Gold : UiKit.Body).rectTransform, 8f, 0f, cell - 12f, RowH);
            }
            // The row count rounds up, so 5 kinds take 3 rows and add 78.
            top += (kinds.Count + 1) / 2 * 26f;

            // The height is only known once every row has been placed, so the menu is sized last,
            // with 4 extra below the final row.
            UiKit.Place((RectTransform)_menu.transform, x, y, Width, top + 4f);
            // Moving the menu to the end of its parent's children draws it above its siblings.
            _menu.transform.SetAsLastSibling();
        }

        private static float Rule(float y)
        {
            Image rule = UiKit.Panel(_menu.transform, "Rule", new Color(0.75f, 0.62f, 0.4f, 0.35f));
            rule.raycastTarget = false;
            UiKit.Place(rule.rectTransform, 12f, y + 2f, 276f, 1f);
            return y + 7f;
        }

        private static GameObject Row(float x, float y, float w, bool selected, string tip, Action onClick)
        {
            // Each row is an Image plus a Hover, so it can take clicks and hover events itself.
            GameObject row = new GameObject("Row", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(UiKit.Hover));
            row.transform.SetParent(_menu.transform, false);
            UiKit.Place((RectTransform)row.transform, x, y, w, RowH);
            Image hit = row.GetComponent<Image>();
            // An unselected row is fully transparent. Because raycastTarget is still on, it can be
            // clicked anywhere across its width.
            Color normal = selected ? UiKit.RowSelected : new Color(1f, 1f, 1f, 0f);
            hit.color = normal;
            hit.raycastTarget = true;
            UiKit.Hover hover = row.GetComponent<UiKit.Hover>();
            hover.OnHoverChanged = over =>
            {
                // hit is checked because the row may already be destroyed when the hover callback
                // runs.
                if (hit != null)
                    hit.color = over ? new Color(1f, 1f, 1f, 0.12f) : normal;
                // Rows with an empty tip, or no tip at all, hide any tooltip that is showing
                // instead of showing one.
                if (over && !string.IsNullOrEmpty(tip))
                {
                    UiKit.Tip.Show(TomePanel.TipHost(), tip);
                    return;
                }
                UiKit.Tip.Hide();
            };
            hover.OnLeftClick = onClick;
            return row;
        }

        /// <summary>
        /// The order here is the order in which the source rows are shown.
        /// </summary>
        private static readonly Choice[] Choices =
        {
            new Choice { Source = WeaponSource.Carried, Name = "Carried", Means = "The weapons in your inventory." },
            new Choice { Source = WeaponSource.Created, Name = "Created", Means = "Your inventory, and the weapons you crafted that are in chests nearby." },
            new Choice { Source = WeaponSource.Used, Name = "Used", Means = "Your inventory, and the weapons you have fought with that are in chests nearby, whoever made them." },
            new Choice { Source = WeaponSource.All, Name = "All", Means = "Every weapon that can be made." },
        };

        private sealed class Choice
        {
            internal WeaponSource Source;
            internal string Name;
            internal string Means;
        }
    }
}
