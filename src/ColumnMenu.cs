/*
 * Builds a menu anchored at the pointer with one toggle row per column setting, each showing
 * whether its config entry is on. Open lays out a title and nine rows from the top down, then
 * places the menu near the pointer. Every row stores a repaint closure in a shared list, and any
 * click flips that row's entry and reruns the whole list. Close destroys the menu and empties that
 * list. Tick, called each frame, closes the menu on a mouse press outside it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static TomeOfArms.UiKit;

namespace TomeOfArms
{
// A small menu on top of the panel, opened at the pointer: one row per toggleable column with its
// current state, and every change repaints in place.
internal static class ColumnMenu
{
    private const float Width = 200f;
    private const float RowH = 24f;

    private static GameObject _menu;
    private static int _openedFrame = -10;   // click that opened the menu must not also close it
    /// <summary>
    /// Filled by Row during Open and emptied by Close, so it holds closures only for the rows on
    /// screen.
    /// </summary>
    private static readonly List<Action> _repaint = new List<Action>();

    internal static bool IsOpen => _menu != null && _menu.activeSelf;

    internal static void Close()
    {
        if (_menu != null)
            UnityEngine.Object.Destroy(_menu);
        _menu = null;
        _repaint.Clear();
    }

    internal static void Tick()
    {
        // Ignores the opening frame and the one after it, then closes on a left or right press
        // outside the menu.
        if (!IsOpen || Time.frameCount - _openedFrame <= 1) return;
        if (!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1)) return;
        if (!UiKit.Inside(_menu, Input.mousePosition)) Close();
    }

    internal static void Open(RectTransform parent)
    {
        Close();
        // A null parent leaves the menu closed.
        if (parent == null) return;

        _menu = new GameObject("TomeOfArms_Columns", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        _menu.transform.SetParent(parent, false);
        var img = _menu.GetComponent<Image>();
        img.color = new Color(0.06f, 0.05f, 0.04f, 0.98f);
        img.raycastTarget = true;  // swallow clicks under the list
        var outline = _menu.AddComponent<Outline>();
        outline.effectColor = new Color(0.75f, 0.62f, 0.40f, 0.9f);
        outline.effectDistance = new Vector2(1f, -1f);

        const float m = 6f;   // outer padding, so the highlight box does not run into the edge
        float y = m;
        var title = UiKit.Text(_menu.transform, "Title", "Columns", 14f, TextAlignmentOptions.Left, Header);
        title.fontStyle = FontStyles.Bold;
        Place(title.rectTransform, 2f * m, y, Width - 4f * m, 20f);
        // The title takes 22 from y = 6, so the first row starts at 28; nine rows of 26 then end
        // at 262.
        y += 22f;

        y = Row(y, "Base×Skill", TomeOfArmsMod.ShowSkilled);
        y = Row(y, "Combo", TomeOfArmsMod.ShowCombo);
        y = Row(y, "Secondary", TomeOfArmsMod.ShowSecondary);
        y = Row(y, "Backstab", TomeOfArmsMod.ShowBackstab);
        y = Row(y, "Block", TomeOfArmsMod.ShowBlock);
        y = Row(y, "Parry", TomeOfArmsMod.ShowParry);
        y = Row(y, "Stamina", TomeOfArmsMod.ShowStamina);
        y = Row(y, "Dmg/Stam", TomeOfArmsMod.ShowPerStamina);
        y = Row(y, "Kill", TomeOfArmsMod.ShowKill);

        Vector2 local;
        // The pointer is converted into the parent's local space, with no camera passed.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, Input.mousePosition, null, out local);
        var pr = parent.rect;
        // Horizontal offset from the parent's left edge, 4 past the pointer and clamped so the
        // 200-wide menu stays inside the parent; a parent narrower than 200 pins it at 0.
        float x = Mathf.Clamp(local.x - pr.xMin + 4f, 0f, Mathf.Max(0f, pr.width - Width));
        float gap = 4f;
        // Distance from the parent's top down to the pointer plus 4, never negative; the height is
        // the final y plus 4, which is 266 for nine rows.
        float top = Mathf.Max(0f, pr.yMax - local.y + gap);
        Place((RectTransform)_menu.transform, x, top, Width, y + gap);
        _menu.transform.SetAsLastSibling();
        // Stamped last, after layout, for the opening-click guard in Tick.
        _openedFrame = Time.frameCount;
    }

    // Returns the next row's y. The value label repaints from the config, and the closure is remembered
    // so a click updates every other row's display too, not just the one clicked.
    private static float Row(float y, string label, ConfigEntry<bool> entry)
    {
        // The label starts at 6, and the value sits at 126 and ends at 182, inside the 188-wide
        // row (200 − 12).
        const float labelW = 122f, valW = 56f;
        var row = new GameObject(label, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Hover));
        row.transform.SetParent(_menu.transform, false);
        Place((RectTransform)row.transform, 6f, y, Width - 12f, RowH);
        // Transparent fill; the hover does the marking.
        var hit = row.GetComponent<Image>();
        hit.color = new Color(1f, 1f, 1f, 0f);
        hit.raycastTarget = true;

        var name = UiKit.Text(row.transform, "Label", label, 15f, TextAlignmentOptions.Left, default);
        Place(name.rectTransform, 6f, 0f, labelW, RowH);
        var value = UiKit.Text(row.transform, "Value", "", 15f, TextAlignmentOptions.Right, Gold);
        Place(value.rectTransform, labelW + 4f, 0f, valW, RowH);

        Action repaint = () =>
        {
            // A null entry reads as hidden, and clicking it changes nothing.
            bool on = entry != null && entry.Value;
            value.text = on ? "shown" : "hidden";
            value.color = on ? Gold : Dim;
        };
        // Painted once now so the row shows its state before any click.
        repaint();
        _repaint.Add(repaint);

        var hov = row.GetComponent<Hover>();
        hov.OnHoverChanged = on =>
        {
            if (hit != null)
                hit.color = on ? new Color(1f, 1f, 1f, 0.10f) : new Color(1f, 1f, 1f, 0f);
        };
        hov.OnLeftClick = () =>
        {
            if (entry != null)
                entry.Value = !entry.Value;
            // Repaints every row from the config, not just the clicked one.
            foreach (var r in _repaint) r();
        };
        // Rows step by 26: 24 of height plus a gap of 2.
        return y + RowH + 2f;
    }
}
}
