/*
 * Draws a generic sortable table into a Unity UI parent: a row of clickable header cells above a
 * scroll list of pooled row objects, each row holding one text cell per column and an optional
 * icon. Build must run first, because Place, SyncHeader, Show and Render all return early until it
 * has created the header row and list. Callers fill Rows and call Render, which sorts by the
 * column key and direction kept in the two config entries, grows the row pool and writes text,
 * tint and icon into each row. Fit then measures the drawn text, turns the widths into column
 * weights and re-anchors every header and cell so the columns line up.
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
    internal sealed class Grid<T> where T : class
    {
        /// <summary>
        /// One column. Start and End are fractions of the row width that LayoutCols derives from
        /// Weight. Text fills the cell. Sort, when set, gives a numeric key that replaces text
        /// comparison. Tint colors the cell, and HighFirst picks the direction a first click on
        /// this header starts in.
        /// </summary>
        internal sealed class Col
        {
            internal string Key, Header, Tip;
            internal bool Left;
            internal float Start, End;
            /// <summary>
            /// Equal default weights give equal columns until Fit replaces them with measured pixel
            /// widths.
            /// </summary>
            internal float Weight = 10f;
            internal Func<T, string> Text;
            internal Func<T, float> Sort;
            internal Func<T, Color> Tint;
            internal bool HighFirst;
        }

        /// <summary>
        /// A pooled row. Data is the entry last rendered into it; the hover handler reads it to
        /// build the tooltip, and it is cleared when the row is hidden.
        /// </summary>
        private sealed class RowUi
        {
            internal GameObject Go;
            internal Image Bg, Icon;
            internal TextMeshProUGUI[] Cells;
            internal Hover Hover;
            internal T Data;
        }

        private const float IconRoom = 30f;

        private readonly Col[] _cols;
        internal readonly List<T> Rows = new List<T>();
        private readonly List<TextMeshProUGUI> _headerLabels = new List<TextMeshProUGUI>();
        private readonly List<RectTransform> _headerCells = new List<RectTransform>();
        private readonly List<RowUi> _rowUis = new List<RowUi>();
        /// <summary>
        /// Measured widths keyed by a style character plus the text, so header and cell fonts never
        /// share an entry. The whole cache is cleared once it passes 6000 entries.
        /// </summary>
        private readonly Dictionary<string, float> _widths = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly string _name;
        private readonly ConfigEntry<string> _sortKey;
        private readonly ConfigEntry<bool> _sortDesc;
        /// <summary>
        /// Index into _cols used when the stored sort key matches no column, so it must be a valid
        /// index.
        /// </summary>
        private readonly int _defaultSort;

        internal Func<T, string> Name, RowTip;
        internal Func<T, Sprite> Icon;
        /// <summary>
        /// When set and returning true, row tooltips are hidden instead of shown.
        /// </summary>
        internal Func<bool> Quiet;

        private RectTransform _headerRow;
        private RectTransform _list;
        private ScrollRect _scroll;
        private TextMeshProUGUI _empty;

        internal Grid(string name, Col[] cols, ConfigEntry<string> sortKey, ConfigEntry<bool> sortDesc, int defaultSort)
        {
            _name = name;
            _cols = cols;
            _sortKey = sortKey;
            _sortDesc = sortDesc;
            _defaultSort = defaultSort;
        }

        /// <summary>
        /// True only after Build and while the header row is active.
        /// </summary>
        internal bool Shown { get { return _headerRow != null && _headerRow.gameObject.activeSelf; } }

        // ---- build ------------------------------------------------------------

        internal void Build(Transform parent, string emptyText)
        {
            // Runs before the header cells are created so that SpanHeader reads valid Start and
            // End fractions.
            LayoutCols();

            GameObject headers = new GameObject(_name + "Headers", typeof(RectTransform));
            headers.transform.SetParent(parent, false);
            _headerRow = headers.GetComponent<RectTransform>();

            foreach (Col col in _cols)
            {
                GameObject cell = new GameObject("H_" + col.Key, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button), typeof(Hover));
                cell.transform.SetParent(headers.transform, false);
                Image cimg = cell.GetComponent<Image>();
                Color normal = new Color(1f, 1f, 1f, 0.04f);
                Color hot = new Color(1f, 1f, 1f, 0.14f);
                cimg.color = normal;
                cimg.raycastTarget = true;
                Button cbtn = cell.GetComponent<Button>();
                cbtn.transition = Selectable.Transition.None;
                cbtn.targetGraphic = cimg;
                cbtn.onClick.AddListener(delegate { OnHeaderClicked(col); });
                RectTransform rt = cell.GetComponent<RectTransform>();
                SpanHeader(rt, col);
                _headerCells.Add(rt);
                // Hover raises the header's background alpha from 0.04 to 0.14 and shows the
                // column's Tip.
                cell.GetComponent<Hover>().OnHoverChanged = delegate(bool on)
                {
                    if (cimg != null)
                        cimg.color = on ? hot : normal;
                    if (on)
                        Tip.Show(TomePanel.TipHost(), col.Tip);
                    else
                        Tip.Hide();
                };

                TextMeshProUGUI label = UiKit.Text(cell.transform, "Label", col.Header, 15f, col.Left ? TextAlignmentOptions.Left : TextAlignmentOptions.Right, Header);
                RectTransform lr = label.rectTransform;
                lr.anchorMin = Vector2.zero;
                lr.anchorMax = Vector2.one;
                lr.offsetMin = new Vector2(5f, 0f);
                lr.offsetMax = new Vector2(-5f, 0f);
                _headerLabels.Add(label);
            }

            _list = UiKit.ScrollList(parent, _name + "List", out _scroll);

            // The empty message sits on the scroll view rather than in _list, so it is never one
            // of the pooled rows.
            _empty = UiKit.Text(_scroll.transform, "Empty", emptyText, 17f, TextAlignmentOptions.Center, Dim);
            UiKit.Stretch(_empty.rectTransform, 8f);
            _empty.gameObject.SetActive(false);
        }

        internal void SetEmptyText(string text)
        {
            // Does nothing before Build, and skips the assignment when the text is unchanged.
            if (_empty != null && _empty.text != text)
                _empty.text = text;
        }

        internal void Show(bool on)
        {
            if (_headerRow == null)
                return;
            _headerRow.gameObject.SetActive(on);
            _scroll.gameObject.SetActive(on);
        }

        internal void ScrollToTop()
        {
            if (_scroll != null)
                _scroll.verticalNormalizedPosition = 1f;
        }

        // ---- layout -----------------------------------------------------------

        internal void Place(float w, float h)
        {
            // The list starts IconRoom from the left and 118 down, and is kept at least 60 high.
            // For example, w=800 and h=600 give a width of 740 and a height of max(60, 466)=466.
            if (_scroll == null)
                return;
            // 30px left room for the row icons; the rest is a small safety gap.
            UiKit.Place(_scroll.GetComponent<RectTransform>(), IconRoom, TomePanel.ListTop, w - IconRoom - 30f, Mathf.Max(60f, h - TomePanel.ListTop - TomePanel.BottomPad));
            SyncHeader();
        }

        internal void SyncHeader()
        {
            if (_headerRow == null || _list == null || !_headerRow.gameObject.activeSelf)
                return;
            // Span the visible rows -> aligns under the header, and follows the
            // scrollbar appearing.
            const float insetR = 6f;
            // The header width follows the list's content width minus the right inset. A 700-wide
            // list gives a 694-wide header at x=36. While the list has no width yet, the old
            // placement is kept.
            float wr = _list.rect.width - insetR;
            if (wr <= 0f)
                return;
            UiKit.Place(_headerRow, IconRoom + insetR, TomePanel.HeaderY, wr, TomePanel.HeaderH);
        }

        private void LayoutCols()
        {
            // Normalizes the weights into fractions. Weights 120, 60 and 60 give a total of 240,
            // so the columns span 0 to 0.5, 0.5 to 0.75 and 0.75 to 1. A zero total is forced to 1
            // to avoid dividing by zero.
            float total = 0f;
            foreach (Col c in _cols)
                total += c.Weight;
            if (total <= 0f)
                total = 1f;
            float x = 0f;
            foreach (Col c in _cols)
            {
                c.Start = x / total;
                x += c.Weight;
                c.End = x / total;
            }
        }

        private static void SpanHeader(RectTransform rt, Col col)
        {
            rt.anchorMin = new Vector2(col.Start, 0f);
            rt.anchorMax = new Vector2(col.End, 1f);
            // Leaves a 1px gap on each side, so neighboring header backgrounds stay apart.
            rt.offsetMin = new Vector2(1f, 0f);
            rt.offsetMax = new Vector2(-1f, 0f);
        }

        // Cells SPAN the whole column and anchor their text per column alignment
        // (names left after an icon slot, the rest right),
        // so text length never moves the column edges.
        private static void SpanCell(RectTransform rt, Col col, float leftInset)
        {
            rt.anchorMin = new Vector2(col.Start, 0f);
            rt.anchorMax = new Vector2(col.End, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(leftInset, 0f);
            rt.offsetMax = new Vector2(-6f, 0f);
        }

        // Left-aligned columns of an icon grid keep clear of the icon slot.
        private float Inset(int column) { return column == 0 && Icon != null ? 36f : 6f; }

        // ---- rows -------------------------------------------------------------

        private RowUi MakeRow()
        {
            // Row height is fixed at 28 through the LayoutElement.
            GameObject go = new GameObject(_name + "Row", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(LayoutElement), typeof(Hover));
            go.transform.SetParent(_list, false);
            Image bg = go.GetComponent<Image>();
            bg.color = RowColor;
            bg.raycastTarget = true;
            LayoutElement le = go.GetComponent<LayoutElement>();
            le.preferredHeight = 28f;
            le.minHeight = 28f;

            RowUi ui = new RowUi();
            ui.Go = go;
            ui.Bg = bg;
            ui.Hover = go.GetComponent<Hover>();
            ui.Cells = new TextMeshProUGUI[_cols.Length];
            for (int i = 0; i < _cols.Length; i++)
            {
                TextMeshProUGUI t = UiKit.Text(go.transform, _cols[i].Key, "", TomePanel.CellFont, _cols[i].Left ? TextAlignmentOptions.Left : TextAlignmentOptions.Right);
                SpanCell(t.rectTransform, _cols[i], Inset(i));
                ui.Cells[i] = t;
            }
            // The icon image is added only to rows built while Icon is set, so Icon must be
            // assigned before the first Render.
            if (Icon != null)
            {
                GameObject iconGo = new GameObject("Icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                iconGo.transform.SetParent(go.transform, false);
                RectTransform ir = (RectTransform)iconGo.transform;
                ir.anchorMin = ir.anchorMax = new Vector2(0f, 0.5f);
                ir.pivot = new Vector2(0f, 0.5f);
                ir.anchoredPosition = new Vector2(6f, 0f);
                ir.sizeDelta = new Vector2(24f, 24f);
                ui.Icon = iconGo.GetComponent<Image>();
                ui.Icon.raycastTarget = false;
                ui.Icon.preserveAspect = true;
                // Stays off until Render gives it a non-null sprite.
                ui.Icon.enabled = false;
            }

            // Reads ui.Data when the hover happens, so a reused row shows the tooltip of whatever
            // entry it currently holds.
            ui.Hover.OnHoverChanged = delegate(bool on)
            {
                if (ui.Bg != null)
                    ui.Bg.color = on ? RowHover : RowColor;
                if (on)
                    ShowTip(ui.Data);
                else
                    Tip.Hide();
            };
            return ui;
        }

        private void ShowTip(T row)
        {
            // Text is produced only for a non-null row with RowTip set and Quiet not true. Null or
            // empty text hides the tip.
            string text = row != null && RowTip != null && (Quiet == null || !Quiet()) ? RowTip(row) : null;
            if (!string.IsNullOrEmpty(text))
                Tip.Show(TomePanel.TipHost(), text);
            else
                Tip.Hide();
        }

        // ---- sorting ----------------------------------------------------------

        private Col SortCol()
        {
            // Matches the stored key without regard to case. An unknown or stale key falls back to
            // _defaultSort.
            string key = _sortKey.Value;
            foreach (Col c in _cols)
                if (string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase))
                    return c;
            return _cols[_defaultSort];
        }

        private void Sort()
        {
            Col col = SortCol();
            bool desc = _sortDesc.Value;
            // When the column has a numeric key it is used. Otherwise the text is compared
            // ordinally without regard to case. Equal entries are then ordered by Name, ascending.
            Rows.Sort(delegate(T a, T b)
            {
                int cmp;
                if (col.Sort != null)
                {
                    cmp = col.Sort(a).CompareTo(col.Sort(b));
                }
                else
                {
                    string sa = col.Text(a), sb = col.Text(b);
                    bool ea = string.IsNullOrEmpty(sa), eb = string.IsNullOrEmpty(sb);
                    // Returns before the direction flip, so blank cells stay last in both
                    // directions.
                    if (ea != eb)
                        return ea ? 1 : -1;
                    cmp = string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
                }
                if (desc)
                    cmp = -cmp;
                // The Name tie-break is not negated. Sorting descending on keys 5, 5 and 3 with
                // names B and A on the fives gives A(5), B(5), 3.
                return cmp != 0 || Name == null ? cmp : string.Compare(Name(a), Name(b), StringComparison.OrdinalIgnoreCase);
            });
        }

        private void OnHeaderClicked(Col col)
        {
            // Clicking the active column toggles the direction. A new column starts in its
            // HighFirst direction. Both values are written to the config entries.
            if (string.Equals(_sortKey.Value, col.Key, StringComparison.OrdinalIgnoreCase))
                _sortDesc.Value = !_sortDesc.Value;
            else
            {
                _sortKey.Value = col.Key;
                _sortDesc.Value = col.HighFirst;
            }
            ScrollToTop();
            TomePanel.RefreshSoon();
        }

        // ---- render -----------------------------------------------------------

        internal void Render()
        {
            if (_list == null)
                return;
            Sort();

            // The pool only grows. Surplus rows are deactivated and their Data cleared, so
            // hovering them shows no tip.
            while (_rowUis.Count < Rows.Count)
                _rowUis.Add(MakeRow());
            for (int i = 0; i < _rowUis.Count; i++)
            {
                RowUi ui = _rowUis[i];
                bool on = i < Rows.Count;
                if (ui.Go.activeSelf != on)
                    ui.Go.SetActive(on);
                if (!on)
                {
                    ui.Data = null;
                    continue;
                }
                T row = Rows[i];
                ui.Data = row;
                for (int c = 0; c < _cols.Length; c++)
                {
                    ui.Cells[c].text = _cols[c].Text(row);
                    ui.Cells[c].color = _cols[c].Tint != null ? _cols[c].Tint(row) : Body;
                }
                if (ui.Icon != null)
                {
                    Sprite s = Icon(row);
                    if (ui.Icon.sprite != s)
                        ui.Icon.sprite = s;
                    ui.Icon.enabled = s != null;
                }
                // When the pointer already rests on this row, the tooltip is refreshed to match
                // the entry just written into it.
                if (ui.Hover.Over)
                    ShowTip(row);
            }

            if (_empty != null)
                _empty.gameObject.SetActive(Rows.Count == 0);

            Col active = SortCol();
            bool desc = _sortDesc.Value;
            // Marks the active sort column with a direction arrow and gold text, and resets the
            // others to plain headers.
            for (int i = 0; i < _headerLabels.Count && i < _cols.Length; i++)
            {
                bool on = _cols[i] == active;
                _headerLabels[i].text = _cols[i].Header + (on ? (desc ? " ▼" : " ▲") : "");
                _headerLabels[i].color = on ? Gold : Header;
            }
        }

        // ---- column fit -------------------------------------------------------

        private float Measure(TextMeshProUGUI probe, char style, string text)
        {
            // Null or empty text and a missing probe measure as 0. A header "Dmg ▼" is cached
            // under 'h' followed by "Dmg ▼".
            if (string.IsNullOrEmpty(text) || probe == null)
                return 0f;
            string key = style + text;
            float w;
            if (_widths.TryGetValue(key, out w))
                return w;
            if (_widths.Count > 6000)
                _widths.Clear();
            w = probe.GetPreferredValues(text, 0f, 0f).x;
            _widths[key] = w;
            return w;
        }

        // Sizes each column to its widest value: header text or cell content at
        // the font it is actually drawn at, plus insets. Returns true once sized.
        internal bool Fit(out float total)
        {
            total = 0f;
            // Needs a built row, a label for every column and an active first row. It returns
            // false otherwise, so the caller can try again later.
            if (_rowUis.Count == 0 || _headerLabels.Count < _cols.Length || !_rowUis[0].Go.activeInHierarchy)
                return false;

            // Every cell is created at size 16, so the first cell can measure any column's
            // content.
            TextMeshProUGUI probe = _rowUis[0].Cells[0];
            bool changed = false;
            for (int i = 0; i < _cols.Length; i++)
            {
                Col col = _cols[i];
                // Widest content, measured at the font it is actually drawn at
                // (cell 16, header caption 15).
                // "▼" is the widest sort mark; measuring both "▲" and "▼" left a
                // needless gap on whichever column carried the arrow.
                float max = Measure(_headerLabels[i], 'h', col.Header + " ▼") + 12f;
                // The right offset of 6 plus the column's left inset, which is 6, or 36 beside an
                // icon.
                float inset = 6f + Inset(i);
                foreach (T row in Rows)
                {
                    float w = Measure(probe, 'c', col.Text(row)) + inset;
                    if (w > max)
                        max = w;
                }
                // Widths are at least IconRoom and rounded up. A header of 58.3+12=70.3 and a
                // widest cell of 80.2+12=92.2 give 93. Changes under half a pixel are ignored, so
                // repeated calls stop re-anchoring.
                max = Mathf.Ceil(Mathf.Max(IconRoom, max));
                // The sum of the column widths is handed back through total.
                total += max;
                if (Mathf.Abs(max - col.Weight) > 0.5f)
                {
                    col.Weight = max;
                    changed = true;
                }
            }

            if (changed)
            {
                LayoutCols();
                for (int i = 0; i < _headerCells.Count && i < _cols.Length; i++)
                    if (_headerCells[i] != null)
                        SpanHeader(_headerCells[i], _cols[i]);
                // Re-anchors every pooled row, inactive ones too, so rows shown later already
                // match.
                foreach (RowUi ui in _rowUis)
                    for (int i = 0; i < _cols.Length; i++)
                        SpanCell(ui.Cells[i].rectTransform, _cols[i], Inset(i));
            }
            return true;
        }
    }
}
