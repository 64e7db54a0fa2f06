/*
 * Builds and runs a throwaway popup for picking a number, placed at the pointer inside a parent
 * panel. Open lays rows out top-down, with lineY as a running height that finally sizes the popup.
 * A choice button, or a number typed and submitted, goes through Apply, which closes the popup and
 * then calls the pick callback; the back row calls its own callback instead. The static fields
 * hold the single open popup, so opening another first destroys the old, and Tick must run each
 * frame for outside clicks to close it.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TomeOfArms;

/// <summary>
///     A small popup menu opened at the pointer: a title, an optional typed number, a row of numbered choices, and a
///     way back when something is being tried. It is destroyed the moment it is closed, so the rest of the panel only
///     ever sees Open and Close.
/// </summary>
internal static class TryPopup
{
    private const float Width = 232f;
    private const float Pad = 8f;

    private static GameObject _popup;
    private static TMP_InputField _field;
    private static Action<int> _onPick;
    /// <summary>
    /// Starts well in the past so Tick's grace frames never apply before the first Open.
    /// </summary>
    private static int _openedFrame = -10;

    internal static bool IsOpen => _popup != null && _popup.activeSelf;

    /// <summary>There is a caret in the number field, so hotkeys belong to it.</summary>
    internal static bool Typing => IsOpen && _field != null && _field.isFocused;

    internal static void Close()
    {
        if (_popup != null)
        {
            // Destroy happens at the end of the frame, so the fields are cleared here to make
            // IsOpen false at once.
            Object.Destroy(_popup);
        }

        _popup = null;
        _field = null;
        _onPick = null;
    }

    /// <summary>
    ///     Title, an optional typed number, one button per choice, and when something is tried a final line that says
    ///     what it will take back to.
    /// </summary>
    internal static void Open(RectTransform parent, string title, bool typed, int[] choices, string backLabel, bool backLit, Action<int> onPick, Action onBack)
    {
        // Any earlier popup is closed first; with no parent or no choices nothing new is shown.
        Close();
        if (parent == null || choices == null || choices.Length == 0)
        {
            return;
        }

        _onPick = onPick;
        _popup = new GameObject("TomeOfArms_TryPopup", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        _popup.transform.SetParent(parent, false);
        var background = _popup.GetComponent<Image>();
        background.color = new Color(0.06f, 0.05f, 0.04f, 0.98f);
        background.raycastTarget = true;
        // A thin outline, so the menu reads as raised above the page.
        Outline outline = _popup.AddComponent<Outline>();
        outline.effectColor = new Color(0.75f, 0.62f, 0.4f, 0.9f);
        outline.effectDistance = new Vector2(1f, -1f);

        // The content width, e.g. 232 - 2 × 8 = 216.
        float inner = Width - 2f * Pad;
        float lineY = Pad;
        float inputWidth = typed ? 60f : 0f;
        var heading = UiKit.Text(_popup.transform, "Title", title, 15f, TextAlignmentOptions.Left, UiKit.Gold);
        // With a typed field the title gives up 60 for the field and a 4 gap, so 216 - 64 = 152.
        UiKit.Place(heading.rectTransform, Pad, lineY, inner - inputWidth - (typed ? 4f : 0f), 26f);
        if (typed)
        {
            _field = UiKit.InputField(_popup.transform, "Number", "0-100", 3, null, Submit);
            _field.contentType = TMP_InputField.ContentType.IntegerNumber;
            UiKit.Place((RectTransform)_field.transform, Width - Pad - inputWidth, lineY, inputWidth, 26f);
        }

        lineY += 32f;
        // Buttons share the width with 4 between each, e.g. four choices give (216 - 12) / 4 = 51
        // each.
        float buttonWidth = (inner - 4f * (choices.Length - 1)) / choices.Length;
        for (int i = 0; i < choices.Length; i++)
        {
            // Copied to a local so each button's lambda keeps its own value.
            int choice = choices[i];
            Button(choice.ToString(CultureInfo.InvariantCulture), Pad + (i * (buttonWidth + 4f)), lineY, buttonWidth, 22f, () => Apply(choice));
        }

        lineY += 28f;
        // Without a back label the bottom padding grows by 2; with one, a full-width row is added
        // and its height counted.
        if (string.IsNullOrEmpty(backLabel))
        {
            lineY += 2f;
        }
        else
        {
            // Calls onBack, not the pick callback, then closes.
            Button(backLabel, Pad, lineY, inner, 22f, () =>
            {
                onBack?.Invoke();
                Close();
            }, backLit ? UiKit.Body : UiKit.Dim);
            lineY += 30f;
        }

        // lineY is now the total height, e.g. typed with a back label: 8 + 32 + 28 + 30 = 98.
        PlaceAtPointer(parent, Width, lineY);
        // As the last sibling it draws above the parent's other children.
        _popup.transform.SetAsLastSibling();
        // The click that raised the menu must not count as a click outside it.
        _openedFrame = Time.frameCount;
        if (_field != null)
        {
            // The field takes focus straight away, so the player can type without clicking it
            // first.
            _field.ActivateInputField();
        }
    }

    private static void Submit(string text)
    {
        // Surrounding spaces are ignored, and text that is not an integer closes the popup with no
        // pick. The number is not clamped here, so a typed 250 reaches the callback as 250.
        if (int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
        {
            Apply(number);
        }
        else
        {
            Close();
        }
    }

    /// <summary>Takes the callback before closing, so the close can never swallow it.</summary>
    private static void Apply(int number)
    {
        // Held before Close clears the field, so the callback still runs after the popup is gone.
        Action<int> pick = _onPick;
        Close();
        pick?.Invoke(number);
    }

    /// <summary>A click anywhere but the menu closes it, the click still reaching whatever it hit.</summary>
    internal static void Tick()
    {
        // The frame of Open and the one after are skipped, e.g. opened on frame 100, clicks are
        // first checked on frame 102.
        if (!IsOpen || Time.frameCount - _openedFrame <= 1)
        {
            return;
        }

        if (!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1))
        {
            return;
        }

        // It only closes and does not consume the click, so whatever lies under the pointer still
        // receives it.
        if (!UiKit.Inside(_popup, Input.mousePosition))
        {
            Close();
        }
    }

    private static void PlaceAtPointer(RectTransform parent, float width, float height)
    {
        // The menu drops from the pointer, offset a little, and is kept from running off the panel's sides or top.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, Input.mousePosition, null, out Vector2 local);
        Rect r = parent.rect;
        // x is measured from the parent's left edge and y down from its top, 8 right of and Pad
        // below the pointer.
        float x = local.x - r.xMin + 8f;
        float y = r.yMax - local.y + Pad;
        // x is clamped so the right edge stays inside the parent, and a parent narrower than the
        // popup pins it at 0; y is only floored at 0.
        x = Mathf.Clamp(x, 0, Mathf.Max(0, r.width - width));
        UiKit.Place((RectTransform)_popup.transform, x, Mathf.Max(0, y), width, height);
    }

    /// <summary>A flat label on a flat swatch over the popup's own background, lit while hovered.</summary>
    private static void Button(string label, float x, float y, float w, float h, Action onClick, Color? textColor = null)
    {
        var button = new GameObject("Button_" + label, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(UiKit.Hover));
        button.transform.SetParent(_popup.transform, false);
        UiKit.Place((RectTransform)button.transform, x, y, w, h);
        Image img = button.GetComponent<Image>();
        // Starts on the idle swatch; the hover handler swaps between Off and Hot and does nothing
        // once the image is destroyed.
        img.color = Off;
        img.raycastTarget = true;
        UiKit.Stretch(UiKit.Text(button.transform, "Label", label, 14f, TextAlignmentOptions.Center, textColor ?? UiKit.Body).rectTransform, 0f);
        UiKit.Hover hover = button.GetComponent<UiKit.Hover>();
        hover.OnHoverChanged = on => { if (img != null) img.color = on ? Hot : Off; };
        hover.OnLeftClick = onClick;
    }

    private static readonly Color Off = new(0f, 0f, 0f, 0.30f);
    private static readonly Color Hot = new(1f, 1f, 1f, 0.14f);
}
