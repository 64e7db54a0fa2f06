/*
 * Builds and runs one dropdown pick list that every box shares. MakeBox creates a clickable box
 * with a caret, and the pick list is built on demand. Open must come first, since Row and Rule do
 * nothing without its list. Size comes after them because it reads the height they add up. All
 * state is static, so only one list exists at a time and Open always tears down the previous one.
 * Tick, run every frame, closes the list on a mouse press outside both the list and its owning
 * box.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static TomeOfArms.UiKit;

namespace TomeOfArms
{
// The floating pick list for a dropdown box.
internal static class BoxMenu
{
    // The dropdown trigger's fill; hover lifts it just enough to answer the pointer.
    private static readonly Color ButtonOff = new Color(0f, 0f, 0f, 0.30f);
    private static readonly Color ButtonHot = new Color(1f, 1f, 1f, 0.12f);

    /// <summary>
    /// Row pitch and divider height; each added entry also counts 1 for the layout spacing that
    /// Open sets on the list.
    /// </summary>
    private const float RowH = 21f;
    private const float Font = 14f;
    private const float RuleH = 5f;

    /// <summary>
    /// The current list and the box that opened it; both are null while closed, and Close resets
    /// them together.
    /// </summary>
    private static GameObject _menu, _owner;
    private static ScrollRect _scroll;
    private static RectTransform _list;
    private static int _openedFrame = -10;   // click that opened the menu must not also close it
    /// <summary>
    /// Sum of entry heights since the last Open, which resets it; Size reads it.
    /// </summary>
    private static float _rowsH;

    internal static bool IsOpen => _menu != null && _menu.activeSelf;

    /// <summary>
    /// True only while the list is open for this exact box, so a box can tell its own open list
    /// from one opened by another box.
    /// </summary>
    internal static bool OpenFrom(GameObject owner) => IsOpen && _owner == owner;

    // A box showing its current value with a caret. `onClick` runs when the box is clicked.
    internal static GameObject MakeBox(Transform parent, string name, Action onClick, out TextMeshProUGUI label)
    {
        // Hover supplies the pointer callbacks set below, and the Image is the raycast target that
        // lets the box receive them.
        var box = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Hover));
        box.transform.SetParent(parent, false);
        var img = box.GetComponent<Image>();
        img.color = ButtonOff;
        img.raycastTarget = true;
        var outline = box.AddComponent<Outline>();
        outline.effectColor = new Color(0.75f, 0.62f, 0.40f, 0.55f);
        outline.effectDistance = new Vector2(1f, -1f);
        var hov = box.GetComponent<Hover>();
        hov.OnHoverChanged = on =>
        {
            // Guards against the Image having been destroyed when the callback runs.
            if (img != null)
                img.color = on ? ButtonHot : ButtonOff;
        };
        hov.OnLeftClick = onClick;

        label = UiKit.Text(box.transform, "Label", "", 16f, TextAlignmentOptions.Left, Gold);
        var lr = label.rectTransform;
        lr.anchorMin = Vector2.zero; lr.anchorMax = Vector2.one;
        // The 26 right inset keeps the text clear of the caret, which sits 6 from the right edge
        // and is 18 wide, 24 in all.
        lr.offsetMin = new Vector2(10f, 0f); lr.offsetMax = new Vector2(-26f, 0f);

        var arrow = UiKit.Text(box.transform, "Arrow", "▼", 12f, TextAlignmentOptions.Center, Dim);
        var ar = arrow.rectTransform;
        ar.anchorMin = new Vector2(1f, 0f); ar.anchorMax = new Vector2(1f, 1f);
        ar.pivot = new Vector2(1f, 0.5f);
        ar.anchoredPosition = new Vector2(-6f, 0f);
        ar.sizeDelta = new Vector2(18f, 0f);
        return box;
    }

    // Open for `owner`, inside the owner's parent.
    internal static bool Open(GameObject owner)
    {
        // Any earlier list is closed first, so even a failed open with a null or parentless owner
        // leaves no list shown and returns false.
        Close();
        if (owner == null || owner.transform.parent == null) return false;
        GearMenu.Close();
        Tip.Hide();

        _menu = new GameObject("TomeOfArms_BoxMenu", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        // Parented beside the owner, so Size can reuse the owner's anchored x within the same
        // parent.
        _menu.transform.SetParent(owner.transform.parent, false);
        var img = _menu.GetComponent<Image>();
        img.color = new Color(0.06f, 0.045f, 0.030f, 0.98f);
        img.raycastTarget = true;
        var outline = _menu.AddComponent<Outline>();
        outline.effectColor = new Color(0.75f, 0.62f, 0.40f, 0.9f);
        outline.effectDistance = new Vector2(1f, -1f);

        _list = ScrollList(_menu.transform, "List", out _scroll);
        _list.GetComponent<VerticalLayoutGroup>().spacing = 1f;

        _owner = owner;
        // The frame stamp lets Tick ignore the press that opened the list.
        _openedFrame = Time.frameCount;
        _rowsH = 0f;
        return true;
    }

    internal static void Row(string label, bool selected, Action onClick, string tip = null)
    {
        // Does nothing before Open or after Close, when no list exists.
        if (_list == null) return;
        var row = new GameObject("Pick", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image),
            typeof(LayoutElement), typeof(Hover));
        row.transform.SetParent(_list, false);
        var img = row.GetComponent<Image>();
        // Kept so that hover-out restores the selected or plain colour rather than always the
        // plain one.
        var normal = selected ? RowSelected : RowColor;
        img.color = normal;
        img.raycastTarget = true;
        var le = row.GetComponent<LayoutElement>();
        le.preferredHeight = RowH;
        le.minHeight = RowH;
        var hov = row.GetComponent<Hover>();
        hov.OnHoverChanged = on =>
        {
            if (img != null)
                img.color = on ? RowHover : normal;
            // Rows without a tip change only their colour on hover.
            if (string.IsNullOrEmpty(tip)) return;
            if (on) Tip.Show(TomePanel.TipHost(), tip);
            else Tip.Hide();
        };
        hov.OnLeftClick = onClick;

        var txt = UiKit.Text(row.transform, "Name", label, Font, TextAlignmentOptions.Left, selected ? Gold : Body);
        var tr = txt.rectTransform;
        tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one;
        tr.offsetMin = new Vector2(10f, 0f); tr.offsetMax = new Vector2(-10f, 0f);
        // Adds the row plus 1 of spacing, so five rows add 5 × 22 = 110.
        _rowsH += RowH + 1f;
    }

    // A one-pixel warm line under a group header, so groups are told apart without boxes inside boxes.
    internal static void Rule()
    {
        if (_list == null) return;
        var row = new GameObject("Rule", typeof(RectTransform), typeof(LayoutElement));
        row.transform.SetParent(_list, false);
        var le = row.GetComponent<LayoutElement>();
        le.preferredHeight = RuleH;
        le.minHeight = RuleH;
        var line = UiKit.Panel(row.transform, "Line", new Color(0.75f, 0.62f, 0.40f, 0.35f));
        line.raycastTarget = false;
        var lr = line.rectTransform;
        lr.anchorMin = new Vector2(0f, 0.5f); lr.anchorMax = new Vector2(1f, 0.5f);
        lr.pivot = new Vector2(0.5f, 0.5f);
        lr.offsetMin = new Vector2(8f, -0.5f); lr.offsetMax = new Vector2(-8f, 0.5f);
        // Adds 6: the 5-pixel rule plus spacing.
        _rowsH += RuleH + 1f;
    }

    internal static void Size(float width)
    {
        // No effect unless a list is open with both its owner and its scroll view.
        if (_menu == null || _owner == null || _scroll == null) return;
        var boxRt = (RectTransform)_owner.transform;
        // Height follows the measured rows, capped at 420.
        float listH = Mathf.Min(420f, _rowsH + 12f + 6f);
        // The left edge follows the owner box's anchored x, but the vertical position 84 is fixed
        // rather than taken from the box.
        UiKit.Place((RectTransform)_menu.transform, boxRt.anchoredPosition.x, 84f, width, listH);
        // The scroll view is inset 3 on every side, hence 6 less in width and height.
        UiKit.Place(_scroll.GetComponent<RectTransform>(), 3f, 3f, width - 6f, listH - 6f);
        _menu.transform.SetAsLastSibling();   // drawn above its siblings
    }

    internal static void Close()
    {
        if (_menu != null)
        {
            // The tip is hidden only when a list existed, since a row's hover tip may still be up.
            Tip.Hide();
            UnityEngine.Object.Destroy(_menu);
        }
        // Fields are cleared even if no list existed, which turns Row, Rule and Size into no-ops
        // until the next Open.
        _menu = null;
        _owner = null;
        _scroll = null;
        _list = null;
    }

    internal static void Tick()
    {
        // Skips the opening frame and the one after it, a difference of 0 or 1, so the opening
        // press is not read as an outside click.
        if (!IsOpen || Time.frameCount - _openedFrame <= 1) return;
        // A left or a right press both count.
        if (!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1)) return;
        var mouse = (Vector2)Input.mousePosition;
        // The list and its own box both count as "inside".
        if (UiKit.Inside(_menu, mouse)) return;
        if (_owner != null && UiKit.Inside(_owner, mouse)) return;
        Close();
    }
}
}
