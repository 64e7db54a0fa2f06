/*
 * Builds and runs the tome's window and fills its Weapons tab with a sortable table of weapon
 * figures measured against the picked enemy. The window is a clone of the game's text prompt,
 * stripped down to its decoration. Open builds it once through Build, restores the saved size,
 * position and tab, and calls Refresh. Refresh asks Arsenal for rows and sorts them; Render then
 * fills a pool of row objects, and FitColumns measures the text before FitWindow resizes the
 * window. Update runs every frame: it handles keys, clicks outside the enemy list and the timed
 * re-read. Each Column's Start and End fractions, set by LayoutColumns, anchor header cells, row
 * cells and hover strips alike, so any change to weights or switches must be followed by
 * LayoutColumns and a re-anchoring of all three.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UI = UnityEngine.UI;

namespace TomeOfArms
{
    /// <summary>The tome's window. It is built from a clone of the game's own text prompt, so it carries
    /// the game's panel, border, corner brackets and font. There are three tabs. Weapons is a sortable
    /// table of what each weapon does against the enemy you picked. Armor and Enemies are built into the
    /// same window and shown in its place.</summary>
    internal static class TomePanel
    {
        /// <summary>
        /// Default width and height in canvas units. They are used when no saved size can be read,
        /// and as the size the cloned panel is given when it is built.
        /// </summary>
        private const float W = 1160f, H = 460f;
        /// <summary>
        /// Width limits, shared by a saved size, a grip drag and FitWindow, which never sizes the
        /// window outside them.
        /// </summary>
        private const float MinW = 560f, MaxW = 2400f;
        /// <summary>
        /// Height limits, applied the same way as the width limits above.
        /// </summary>
        private const float MinH = 170f, MaxH = 1400f;

        /// <summary>
        /// Tab strip geometry. TabPad also serves as a general padding: it pads each side of a tab
        /// label, is added to every measured cell in FitColumns, and sets the font size of the ▼
        /// arrows on the boxes.
        /// </summary>
        private const float TabY = 16f, TabH = 28f, TabPad = 12f, TabGap = 3f;
        /// <summary>
        /// The bar of Weapons, Skill and Enemy boxes sits BarY below the top of the window and is
        /// BarH high.
        /// </summary>
        internal const float BarY = 54f, BarH = 28f;
        internal const float HeaderY = 90f, HeaderH = 26f;
        /// <summary>
        /// This works out to 54 + 28 + 36 = 118. The scrolling list starts there, and FitWindow's
        /// height sums count from it.
        /// </summary>
        internal const float ListTop = BarY + BarH + 36f;          // the info bar, plus room for its wrapped second line
        /// <summary>
        /// SidePad is kept on both sides of the table and of the bar. BottomPad is kept below the
        /// list.
        /// </summary>
        internal const float SidePad = 30f, BottomPad = 16f;

        /// <summary>The square buttons along the top-right corner, the close cross outermost.</summary>
        private const float CornerSize = 24f, CornerPitch = CornerSize + 2f;
        /// <summary>
        /// CornerPitch is 26, so the close cross sits 12 in from the right edge, the gear one pitch
        /// further in at 38, and the pause toggle two pitches in at 64. All three are anchored to
        /// the top-right corner.
        /// </summary>
        private const float CornerEdge = -12f;
        private const float CornerTop = -11f;

        /// <summary>How often the table is re-read while it is open: the weapon you hold, your skills and
        /// the like change under you.</summary>
        private const float RefreshSeconds = 0.5f;

        /// <summary>
        /// Handed to Bestiary.Nearby when the enemy list opens with no search and no biome band
        /// chosen.
        /// </summary>
        private const float NearbyRange = 64f;                    // enemies within this range list as Nearby

        /// <summary>
        /// The font size of every row cell. FitColumns measures cells with a row cell as its probe,
        /// so the measured widths hold at this size.
        /// </summary>
        internal const float CellFont = 16f;
        private const float EnemyInfoFont = 13f;
        /// <summary>
        /// Fixed box widths for the bar. EnemyBoxMax caps the enemy box, which otherwise takes
        /// about a quarter of the inner width. FitColumns uses the same figures to work out how
        /// wide the bar needs the window to be.
        /// </summary>
        private const float SourceBoxW = 170f, EnemyBoxMax = 300f, CaptionGap = 6f, BoxGap = 14f;
        private const float SkillBoxW = 124f, SkillMenuW = 170f;
        private const float PickRowH = 21f, PickFont = 14f;
        /// <summary>
        /// Indexes into Columns. They hold only while MakeColumns keeps its order, where Lvl is
        /// second, Skill third, vs Enemy sixth and Combo eleventh.
        /// </summary>
        private const int LevelColumn = 1, SkillColumn = 2, HitColumn = 5, ComboColumn = 10;
        private const float SkillLevelWidth = 30f, SkillGap = 6f;

        /// <summary>
        /// The cloned panel. Null means the window has never been built, or a build was abandoned;
        /// nearly every method returns early in that case.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// The container every piece of the window is built under. Popups and menus are opened
        /// against it.
        /// </summary>
        private static RectTransform _content;
        private static TextMeshProUGUI _enemyLabel;
        private static TextMeshProUGUI _enemyInfo;
        private static TextMeshProUGUI _empty;
        private static GameObject _enemyButton;
        private static GameObject _sourceButton;
        private static GameObject _skillButton;
        private static TextMeshProUGUI _sourceLabel;
        private static TextMeshProUGUI _sourceCaption;
        private static TextMeshProUGUI _enemyCaption;
        private static TextMeshProUGUI _skillLabel;
        private static TextMeshProUGUI _skillCaption;
        /// <summary>
        /// The hover component of the enemy box. Its handler only swaps the box's colour.
        /// </summary>
        private static UiKit.Hover _enemyHover;
        private static RectTransform _headerRow;
        private static RectTransform _listContent;
        private static ScrollRect _scroll;
        private static GameObject _closeX;
        private static GameObject _pauseToggle;
        private static GameObject _gearButton;
        private static UI.Image _pauseLeft;
        private static UI.Image _pauseRight;
        private static UI.Image _pauseSlash;
        /// <summary>
        /// The resize grip at the bottom right, placed by Layout.
        /// </summary>
        private static RectTransform _grip;
        /// <summary>
        /// The invisible strip along the top that moves the window when dragged.
        /// </summary>
        private static RectTransform _mover;
        private static GameObject _picker;
        private static RectTransform _pickerList;
        private static ScrollRect _pickerScroll;
        private static TMP_InputField _search;
        /// <summary>
        /// The enemy the table is worked out for. Refresh looks it up again each time from the
        /// saved prefab name, and null means no enemy is picked.
        /// </summary>
        private static Foe _foe;

        /// <summary>
        /// _headerLabels and _headerCells run parallel to Columns: one entry per column, in the
        /// same order, hidden columns included. An index therefore means the same column in all
        /// three.
        /// </summary>
        private static readonly List<TextMeshProUGUI> _headerLabels = new();
        private static readonly List<RectTransform> _headerCells = new();
        /// <summary>
        /// _rowUis is a pool of row objects that only grows, while _rows holds the current data.
        /// Pool entry i shows _rows[i]; entries past the end of _rows are hidden.
        /// </summary>
        private static readonly List<RowUi> _rowUis = new();
        private static readonly List<WeaponRow> _rows = new();
        /// <summary>
        /// The window's current size in canvas units, kept here rather than read back. Layout
        /// writes it to the panel, and FitWindow and the grip change it.
        /// </summary>
        private static float _w = W;
        private static float _h = H;

        /// <summary>How wide a caption is, so the box after it can start right behind it. A hidden one is
        /// not laid out yet, so it gets a fixed guess.</summary>
        private static float CaptionWidth(TextMeshProUGUI caption)
        {
            // A null caption takes no width. A caption that is not active has not been laid out,
            // so 70 stands in for its width.
            if (caption == null) return 0;
            if (!caption.gameObject.activeInHierarchy) return 70;
            // The measured width is rounded up and given 2 units spare. For example, a preferred
            // width of 61.3 becomes 62 + 2 = 64.
            return Mathf.Ceil(caption.GetPreferredValues(caption.text, 0, 0).x) + 2;
        }

        // Weapon rows

        /// <summary>A column of the weapon table. The word cells run left and the figures right, against
        /// their headers. Everything here reads the <see cref="WeaponRow"/> the row was built from and never
        /// the live game, so no column can forget the level or the skill the rest of the row was worked out
        /// for.</summary>
        private sealed class Column
        {
            /// <summary>
            /// Key names the column in the saved sort setting. Header is the heading text, and Tip
            /// is the tooltip shown over the heading.
            /// </summary>
            internal string Key, Header, Tip;
            /// <summary>
            /// Starts as a relative share. Once rows exist, FitColumns replaces it with a measured
            /// pixel width, and the shares then follow the contents.
            /// </summary>
            internal float Weight;
            /// <summary>
            /// Left aligns the header and the cells to the left; the other columns align right.
            /// </summary>
            internal bool Left;
            /// <summary>
            /// Fractions of the row's width, written by LayoutColumns. A hidden column gets Start
            /// equal to End.
            /// </summary>
            internal float Start, End;
            /// <summary>
            /// The sort key; MakeColumns fills it from Figure when it is left empty. Text gives a
            /// word column its cell. Figure gives a numeric column its value, which CellText
            /// formats and then passes through Dress to be wrapped or given a suffix.
            /// </summary>
            internal Func<WeaponRow, float> Sort;
            internal Func<WeaponRow, string> Text;
            internal Func<WeaponRow, float> Figure;
            internal Func<WeaponRow, string, string> Dress;
            internal Func<WeaponRow, Color> Tint;
            /// <summary>
            /// Worked out again on each Render, unless Places fixes it.
            /// </summary>
            internal int Decimals;
            internal Func<ConfigEntry<bool>> Switch;
            /// <summary>
            /// A column with no switch, or whose switch getter returns null, always shows.
            /// Otherwise the setting's value decides.
            /// </summary>
            internal bool Shown => Switch == null || Switch() is not { } s || s.Value;
            /// <summary>
            /// -1 leaves the decimal places to Render; APS sets 2.
            /// </summary>
            internal int Places = -1;
        }

        /// <summary>
        /// The UI objects for one table row, reused across refreshes. Data is the row being shown,
        /// or null while this entry is spare and hidden; the hover handlers check it before showing
        /// a tip.
        /// </summary>
        private sealed class RowUi
        {
            /// <summary>
            /// Cells holds one text per column, in Columns order. SkillLevel and ComboHits are
            /// extra texts that share the Skill and Combo columns.
            /// </summary>
            internal GameObject Go;
            internal UI.Image Bg;
            internal UI.Image Icon;
            internal TextMeshProUGUI[] Cells;
            internal TextMeshProUGUI SkillLevel;
            internal TextMeshProUGUI ComboHits;
            internal UiKit.Hover Hover;
            internal UiKit.Hover HitHover;
            internal UiKit.Hover SkillHover;
            internal UiKit.Hover LevelHover;
            internal WeaponRow Data;
        }

        /// <summary>
        /// A biome filter button in the enemy list. Key is the band passed to Bestiary.InBiome,
        /// empty for All. Width is measured once the label has been laid out, then reused.
        /// </summary>
        private sealed class Chip
        {
            internal string Key;
            internal GameObject Go;
            internal UI.Image Bg;
            internal TextMeshProUGUI Label;
            internal float Width;
        }

        /// <summary>
        /// Built once, when the class is first used. The order of this array is what every column
        /// index elsewhere refers to.
        /// </summary>
        private static readonly Column[] Columns = MakeColumns();

        private static Column[] MakeColumns()
        {
            // Weapon has neither Figure nor Sort, so it sorts by name, and a first click sorts it
            // ascending. Lvl puts unarmed rows at 0. Kill negates its hit count so that the
            // default descending order puts the fewest hits on top: 2 hits becomes -2, which ranks
            // above 5 hits at -5.
            var cols = new[]
            {
                new Column
                {
                    // Gold marks the weapon in hand. A row whose origin is Carried but which is
                    // not in hand reads plain, and every other origin is dimmed. An ammunition
                    // name, when present, follows the weapon's name after a plus.
                    Key = "Weapon", Header = "Weapon", Weight = 27, Left = true,
                    Tip = "The weapon, with the arrow or bolt it would fire. Gold is what you have equipped; dimmed is a weapon you are not carrying.",
                    Text = r => r.AmmoName.Length > 0 ? r.Name + "  +  " + r.AmmoName : r.Name,
                    Tint = r => r.Equipped ? UiKit.Gold : r.Origin == WeaponOrigin.Carried ? UiKit.Body : UiKit.Dim,
                },
                new Column
                {
                    Key = "Level", Header = "Lvl", Weight = 5,
                    Tip = "The weapon's upgrade level. Every figure to the right is for the weapon at this level. Right-click a level to try another; a level being tried shows in red.",
                    Sort = r => r.Unarmed ? 0 : r.Quality,
                    Text = r => r.Unarmed ? "-" : r.Quality.ToString(),
                    Tint = r => r.LevelOverridden ? OverrideColor : UiKit.Body,
                },
                new Column
                {
                    Key = "Skill", Header = "Skill", Weight = 15, Left = true,
                    Tip = "The skill the weapon uses and your level in it. Skill decides how much of the weapon's damage a hit lands: 25-55% at level 0, 85-100% at level 100. Right-click a weapon's skill to see what it would do at another level; the level you are trying shows in red, with your own in brackets. The Skill box above the table puts every weapon at one level.",
                    Sort = r => r.SkillLevel,
                    Text = r => r.SkillName.Length == 0 ? "-" : !r.SkillOverridden ? r.SkillName : r.SkillName + " (" + Mathf.RoundToInt(r.OwnSkillLevel) + ")",
                    Tint = r => UiKit.Dim,
                },
                new Column
                {
                    Key = "Base", Header = "Base", Weight = 7,
                    Tip = "The weapon's own damage at its upgrade level: its damage types added up, ammunition included, before skill or the enemy come into it. Chop and pickaxe damage are left out.",
                    Figure = r => r.Base,
                    Tint = r => UiKit.Dim,
                },
                new Column
                {
                    Key = "Skilled", Header = "Base×Skill", Weight = 9,
                    Switch = () => TomeOfArmsMod.ShowSkilled,
                    Tip = "Base at your skill: what an average hit carries before the enemy's weaknesses and resistances. Against an enemy with neither, this is what lands.",
                    Figure = r => r.Skilled,
                    Tint = r => UiKit.Dim,
                },
                new Column
                {
                    Key = "Hit", Header = "vs Enemy", Weight = 10,
                    Tip = "What one primary hit does to the enemy you picked, on an average roll: Base×Skill after the enemy's weaknesses and resistances. Hover a number for the lowest and highest it can roll. Yellow means the enemy is weak to this weapon, gray that it resists it, as with the numbers the game shows.",
                    Figure = r => r.Avg,
                    Dress = (r, s) => "<b>" + s + "</b>" + (r.Projectiles > 1 ? " ×" + r.Projectiles : ""),
                    Tint = VerdictColor,
                },
                new Column
                {
                    Key = "Dph", Header = "DPH", Weight = 7,
                    Tip = "Damage per hit: what one primary attack does on average over a full combo. The last swing of a combo hits twice as hard and some swings strike twice, and both are shared out here. DPH times APS is DPS. For a weapon with no combo it is vs Enemy.",
                    Figure = r => r.PerAttack,
                },
                new Column
                {
                    Key = "Aps", Header = "APS", Weight = 7, Places = 2,
                    Tip = "Attacks per second with the primary attack when every blow lands, over a full combo. Blank until this kind of weapon has been timed.",
                    Figure = r => r.AttackRate,
                },
                new Column
                {
                    Key = "Dps", Header = "DPS", Weight = 8,
                    Tip = "Damage per second with primary attacks when every blow lands: a full combo, repeated, at the pace the tome has timed from your own swings. Blank until you have swung this kind of weapon. Each blow that lands freezes you for a moment, and that is counted.",
                    Figure = r => r.Dps,
                },
                new Column
                {
                    Key = "RealDps", Header = "Real DPS", Weight = 10,
                    Tip = "Damage per second you have really done with this weapon's primary attack to the enemy you picked, or to everything with none picked. Recorded as you fight: the damage that landed, over the time you spent swinging at it, misses and pauses between combos included. Blank until there are a few seconds of fighting to go on. It counts only creatures your own game is running, which is all of them when you play alone. Recorded hits are shown at your skill today, whatever it was when they landed.",
                    Figure = r => r.RealDps,
                    Tint = r => RealColor,
                },
                new Column
                {
                    Key = "Combo", Header = "Combo", Weight = 8,
                    Switch = () => TomeOfArmsMod.ShowCombo,
                    Tip = "The average hit over a full chain of primary attacks, with the number of hits in the chain on the left. The last swing of a chain hits twice as hard, so this runs above vs Enemy. Some swings strike twice, which the tome learns from watching you swing. Hover the row for the chain's total.",
                    Figure = r => r.ComboAvg,
                },
                new Column
                {
                    Key = "Secondary", Header = "Secondary", Weight = 11,
                    Switch = () => TomeOfArmsMod.ShowSecondary,
                    Tip = "One hit of the secondary attack, on an average roll. Hover the row for its DPS, once you have used it.",
                    Figure = r => r.Secondary,
                },
                new Column
                {
                    Key = "Backstab", Header = "Backstab", Weight = 10,
                    Switch = () => TomeOfArmsMod.ShowBackstab,
                    Tip = "One primary hit on an enemy that has not noticed you.",
                    Figure = r => r.Backstab,
                },
                new Column
                {
                    Key = "Block", Header = "Block", Weight = 8,
                    Switch = () => TomeOfArmsMod.ShowBlock,
                    Tip = "Block armor when you block with this weapon, at its level and your Blocking skill: how much of a hit it stops. With a shield on your arm the shield blocks instead.",
                    Figure = r => r.Block,
                },
                new Column
                {
                    Key = "Parry", Header = "Parry", Weight = 8,
                    Switch = () => TomeOfArmsMod.ShowParry,
                    Tip = "Block armor on a parry: a block raised just before the hit lands, which also staggers the attacker. Block times the weapon's parry bonus; hover the row with Advanced tooltips on for the bonus.",
                    Figure = r => r.Parry,
                },
                new Column
                {
                    Key = "Stamina", Header = "Stamina", Weight = 9,
                    Switch = () => TomeOfArmsMod.ShowStamina,
                    Tip = "Stamina for one primary attack at your skill, a full bow draw included. Staves show their eitr instead.",
                    Figure = r => r.Stamina > 0 ? r.Stamina : r.Eitr > 0 ? r.Eitr : -1,
                    Dress = (r, s) => r.Stamina > 0 ? s : s + " eitr",
                    Tint = r => r.Stamina <= 0 && r.Eitr > 0 ? EitrColor : UiKit.Body,
                },
                new Column
                {
                    Key = "PerStamina", Header = "Dmg/Stam", Weight = 10,
                    Switch = () => TomeOfArmsMod.ShowPerStamina,
                    Tip = "Average damage for each point of stamina spent, or of eitr for a staff.",
                    Figure = r => r.PerCost,
                },
                new Column
                {
                    Key = "Kill", Header = "Kill", Weight = 6,
                    Switch = () => TomeOfArmsMod.ShowKill,
                    Tip = "Average primary hits to kill the enemy you picked, at no stars. A one-star has twice the health, a two-star three times.",
                    // Nothing picked sorts to the bottom rather than the top: those rows have no number and so no order.
                    Sort = r => r.HitsToKill > 0 ? -r.HitsToKill : float.MinValue,
                    Text = r => r.HitsToKill > 0 ? Mathf.RoundToInt(r.HitsToKill).ToString() : "-",
                },
            };
            // Sorting by a figure column means sorting by the number it shows.
            foreach (var c in cols) c.Sort ??= c.Figure;
            // Start and End must be set before any header or row is anchored to them.
            LayoutColumns(cols);
            return cols;
        }

        /// <summary>Where each column starts and ends, as fractions of the width, packed end to end across the
        /// columns that are showing. Living in one place is what keeps the header lined up over its cells
        /// whatever is hidden.</summary>
        private static void LayoutColumns(Column[] columns)
        {
            // Only shown columns count toward the total.
            float total = 0;
            foreach (var c in columns) if (c.Shown) total += c.Weight;
            // With nothing shown, dividing by 1 keeps every fraction at 0 instead of producing
            // NaN.
            if (total <= 0) total = 1;
            // For example, shown weights of 27, 5 and 15 total 47. The first column then spans 0
            // to 0.574, the second 0.574 to 0.681, and the third 0.681 to 1.
            float at = 0;
            foreach (var c in columns)
            {
                c.Start = at / total;
                // A hidden column does not advance the running position, so its Start equals its
                // End and anything anchored to it collapses to zero width.
                if (c.Shown) at += c.Weight;
                c.End = at / total;
            }
        }

        /// <summary>A column switch was flipped. Re-pack the columns, re-anchor and show or hide the headers,
        /// then build the rows again from the same tables so the cells stay in step with them.</summary>
        internal static void ColumnsChanged()
        {
            // The fractions are re-packed even when the window has never been built, so the first
            // build starts from the current switches.
            LayoutColumns(Columns);
            if (_root == null) return;
            // Header cells are kept. Only their visibility and anchors change here.
            for (int i = 0; i < _headerCells.Count && i < Columns.Length; i++)
            {
                var cell = _headerCells[i];
                if (cell == null) continue;
                bool show = Columns[i].Shown;
                if (cell.gameObject.activeSelf != show) cell.gameObject.SetActive(show);
                cell.anchorMin = new Vector2(Columns[i].Start, 0);
                cell.anchorMax = new Vector2(Columns[i].End, 1);
                cell.offsetMin = new Vector2(1, 0);
                cell.offsetMax = new Vector2(-1, 0);
            }
            // A tip may belong to a row about to be destroyed.
            UiKit.Tip.Hide();
            // Row cells were built with the old visibility. The pool is therefore emptied, and the
            // next Render makes fresh rows through MakeRow; while the window is closed, that
            // happens on the next open.
            if (_listContent != null) UiKit.ClearChildren(_listContent);
            _rowUis.Clear();
            if (IsOpen) Refresh();
        }

        /// <summary>Weakness and resistance are the only verdicts worth drawing the eye to; anything else
        /// reads as plain.</summary>
        private static Color VerdictColor(WeaponRow row) => row.Verdict switch
        {
            HitData.DamageModifier.Weak     => WeakColor,
            HitData.DamageModifier.Resistant => ResistColor,
            HitData.DamageModifier.Immune   => ImmuneColor,
            _                               => UiKit.Body,
        };

        /// <summary>
        /// Verdict colours for the vs Enemy cell, followed by the eitr, override, recorded-damage
        /// and box colours. OverrideColor matches the #ff7366 colour tag written into the level and
        /// skill tips.
        /// </summary>
        private static readonly Color WeakColor    = new(1.00f, 0.89f, 0.29f);
        private static readonly Color ResistColor  = new(0.66f, 0.66f, 0.66f);
        private static readonly Color ImmuneColor  = new(0.50f, 0.50f, 0.50f);
        private static readonly Color EitrColor    = new(0.62f, 0.72f, 1.00f);
        private static readonly Color OverrideColor = new(1.00f, 0.45f, 0.40f);
        private static readonly Color RealColor     = new(0.62f, 0.82f, 0.54f);
        private static readonly Color ButtonOff     = new(0f, 0f, 0f, 0.3f);
        private static readonly Color ButtonHot     = new(1f, 1f, 1f, 0.12f);

        /// <summary>The width a string needs at a given size and style, which is what lets a column be sized
        /// from its own contents rather than from a number somebody picked. Cached, because the window is
        /// refitted every row refresh and every entry the cache holds is a string the same table makes again
        /// on the next one.</summary>
        private static float Measure(TextMeshProUGUI probe, char style, string text)
        {
            if (string.IsNullOrEmpty(text) || probe == null) return 0;
            // The style character keeps one text measured at two sizes apart. 'h' is used for
            // headers, 'c' for cells and 'n' for combo hit counts.
            string key = style + text;
            if (_widths.TryGetValue(key, out float width)) return width;
            // Once more than 6000 widths are held, the whole cache is dropped and refilled as
            // strings are measured again, so it cannot grow without bound.
            if (_widths.Count > 6000) _widths.Clear();
            // Zero width and height ask for the unwrapped, single-line size at the probe's font
            // and size.
            width = probe.GetPreferredValues(text, 0, 0).x;
            _widths[key] = width;
            return width;
        }

        private static readonly Dictionary<string, float> _widths = new(StringComparer.Ordinal);

        private static string CellText(Column col, WeaponRow row)
        {
            // Word columns are shown exactly as their Text gives them; only figure columns are
            // formatted here.
            if (col.Figure == null) return col.Text(row);
            float v = col.Figure(row);
            // A negative figure means there is no value, and it shows as a dash. Stamina, for
            // example, returns -1 for a row with neither stamina nor eitr.
            if (v < 0) return "-";
            // Invariant culture keeps the decimal point a dot whatever the player's locale. With
            // Decimals at 1, 12.345 becomes "12.3"; with 0, it becomes "12".
            string s = v.ToString(col.Decimals >= 2 ? "0.00" : col.Decimals == 1 ? "0.0" : "0", System.Globalization.CultureInfo.InvariantCulture);
            return col.Dress == null ? s : col.Dress(row, s);
        }

        // The skill's level lives in its own cell, so the skill name can sit left while the level sits right.

        private static string SkillLevelText(WeaponRow row)
            => row.SkillName.Length > 0 ? Mathf.RoundToInt(row.SkillLevel).ToString() : "";

        // The number of hits in a chain, shown at the left of the Combo cell.
        private static string ComboHitsText(WeaponRow row)
            => row.Combo > 0 && row.ChainHits > 1 ? Mathf.Max(row.ChainHits, row.Strikes).ToString() : "";

        // Sizing the columns after the rows exist, from what they actually say.

        private static int _pickerOpenedFrame = -10;
        /// <summary>
        /// The trimmed search text. An empty string means no search.
        /// </summary>
        private static string _query = "";
        /// <summary>
        /// The frame on which a text field was last seen focused. Typing reads it.
        /// </summary>
        private static int _searchFocusFrame = -10;
        /// <summary>
        /// One chip per biome band, plus All and Bosses, in the order BuildPicker made them.
        /// </summary>
        private static readonly List<Chip> _chips = new();

        private static void FitColumns()
        {
            // Runs only once BuildHeaders has made a label for every column.
            if (_root == null || _headerLabels.Count < Columns.Length) return;
            // The first row's vs Enemy cell is the probe for every cell, since all cells share
            // CellFont. With no rows, only the headers are measured.
            var probe = _rowUis.Count > 0 ? _rowUis[0].Cells[HitColumn] : null;
            // The first row's combo-count text, which is smaller than the cells, measures the
            // counts at their own size.
            var comboSample = _rowUis.Count > 0 ? _rowUis[0].ComboHits : null;
            bool moved = false;
            float total = 0;
            for (int i = 0; i < Columns.Length; i++)
            {
                var col = Columns[i];
                // Hidden columns are skipped. They keep their old Weight, which LayoutColumns
                // ignores anyway.
                if (!col.Shown) continue;
                // The widest of the header, with room for its sort arrow, and every cell under it.
                float width = Measure(_headerLabels[i], 'h', col.Header + " ▼") + TabPad;
                if (probe != null) foreach (var row in _rows)
                {
                    // Each extra width added after measuring matches the insets SpanRow gives the
                    // text. The first column's text has 36 on the left and 6 on the right, 42 in
                    // all. The skill name has 6 on the left and 42 on the right, 48 in all. Other
                    // cells have 6 each side, which is TabPad's 12. The combo count gets its own
                    // width plus 10.
                    float cell = Measure(probe, 'c', CellText(col, row));
                    // Room for what shares the cell: the icon on the first column, the level on Skill,
                    // the hit count on Combo.
                    if (i == 0) cell += 42;
                    else if (i == SkillColumn) cell += 48;
                    else if (i == ComboColumn) cell += Measure(comboSample, 'n', ComboHitsText(row)) + 10 + TabPad;
                    else cell += TabPad;
                    // The header, with room for its sort arrow, is the starting width. The arrow
                    // is counted even when the column is not sorted, so a click never widens the
                    // column.
                    width = Mathf.Max(width, cell);
                }
                // No shown column is narrower than 30, and widths are rounded up to whole units,
                // so small measuring noise does not re-anchor every row.
                width = Mathf.Ceil(Mathf.Max(30, width));
                total += width;
                // From here on, Weight holds pixels. moved records whether any width changed by
                // more than half a unit.
                if (Mathf.Abs(width - col.Weight) > 0.5f) { col.Weight = width; moved = true; }
            }
            // Re-anchoring every header and row is skipped when nothing moved, which is the usual
            // case between refreshes.
            if (moved)
            {
                LayoutColumns(Columns);
                for (int i = 0; i < _headerCells.Count && i < Columns.Length; i++)
                    if (_headerCells[i] != null)
                    {
                        _headerCells[i].anchorMin = new Vector2(Columns[i].Start, 0);
                        _headerCells[i].anchorMax = new Vector2(Columns[i].End, 1);
                        _headerCells[i].offsetMin = new Vector2(1, 0);
                        _headerCells[i].offsetMax = new Vector2(-1, 0);
                    }
                // Every pooled row, hidden ones included, is re-anchored, so a row brought back
                // into use already fits the columns.
                foreach (var ui in _rowUis) SpanRow(ui);
            }

            // Wide enough for the bar of boxes and the enemy's description beside them.
            float wanted = SidePad * 2 + CaptionWidth(_sourceCaption) + CaptionGap + SourceBoxW + BoxGap
                         + CaptionWidth(_skillCaption) + CaptionGap + SkillBoxW + BoxGap
                         + CaptionWidth(_enemyCaption) + CaptionGap + EnemyBoxMax + BoxGap
                         + _enemyInfo.GetPreferredValues(_enemyInfo.text, 0, 0).x + 4;
            // The bar width wanted, in an example: 30-unit sides, captions of 70 with gaps of 6,
            // boxes of 170, 124 and 300, and gaps of 14 give 60 + 3×76 + 594 + 42 = 924, before
            // the enemy description's own width and 4 more. total is the sum of shown column
            // widths without padding; FitWindow adds that.
            FitWindow(total, wanted, _rows.Count);
        }

        /// <summary>Resize the window to the table and the bar, then put the table back inside it, within
        /// what the screen allows. Each axis has its own setting: height fits whatever rows there are, width
        /// fits the columns. Resizing by dragging a corner turns the matching setting off, so your own size
        /// is never undone by the next row refresh.</summary>
        internal static void FitWindow(float total, float bar, int rowCount)
        {
            if (_root == null) return;
            // Each axis has its own setting, and an axis that is off keeps its current size.
            bool fitWidth = TomeOfArmsMod.AutoWidth.Value, fitHeight = TomeOfArmsMod.AutoHeight.Value;
            // With both settings off, the window keeps whatever size it has.
            if (!fitWidth && !fitHeight) return;
            var rt = _root.GetComponent<RectTransform>();
            var parent = rt.parent as RectTransform;
            // Without a parent, the only limits are the fixed maxima.
            float availW = parent != null ? parent.rect.width - 20 : MaxW;
            float availH = parent != null ? parent.rect.height - 20 : MaxH;
            if (parent != null)
            {
                // Only the room to the right of the window's left edge and below its top is there to grow into.
                var p = rt.anchoredPosition;
                // The panel is centred on its anchor, so its left edge is x minus half the width
                // and its top is y plus half the height, both in the parent's centred coordinates.
                // For example, in a parent 1920 wide with a 1160-wide window at x = 0, left is
                // -580 and the room to the right is 960 - 10 + 580 = 1530.
                float left = p.x - _w / 2, top = p.y + _h / 2;
                availW = Mathf.Min(availW, parent.rect.width / 2 - 10 - left);
                availH = Mathf.Min(availH, top + parent.rect.height / 2 - 10);
            }
            // At least one row is counted, so an empty table still leaves room for its message.
            int rows = Mathf.Max(1, rowCount);
            // Rows are 28 high with 2 between them, plus TabPad. Ten rows give 280 + 18 + 12 =
            // 310, so the height wanted is 118 + 310 + 16 = 444 before clamping.
            float rowsH = rows * 28f + (rows - 1) * 2f + TabPad;
            // The upper bound never drops below MinH, so a cramped screen gives MinH rather than
            // an inverted range.
            float hTarget = fitHeight ? Mathf.Clamp(ListTop + rowsH + BottomPad, MinH, Mathf.Max(MinH, Mathf.Min(MaxH, availH))) : _h;
            // The list scrolls when the rows need more than the height left under ListTop. Rows
            // that overflow by half a unit or less count as fitting.
            bool scrolls = rowsH > hTarget - ListTop - BottomPad + .5f;
            // A scrolling list gets 14 more units of width beside the rows, and the bar's width
            // acts as a floor. For example, columns totalling 900 that scroll give 900 + 60 + 12 +
            // 14 = 986.
            float wFit = Mathf.Max(total + 2 * SidePad + TabPad + (scrolls ? 14f : 0), bar);
            float wTarget = fitWidth ? Mathf.Clamp(wFit, MinW, Mathf.Max(MinW, Mathf.Min(MaxW, availW))) : _w;
            // Changes under half a unit on both axes are ignored, so repeated refreshes do not lay
            // the window out again.
            if (Mathf.Abs(wTarget - _w) < .5f && Mathf.Abs(hTarget - _h) < .5f) return;
            // The top-left corner stays where it is.
            rt.anchoredPosition += new Vector2((wTarget - _w) / 2, -(hTarget - _h) / 2);
            // The new size is stored before Layout, which reads _w and _h.
            _w = wTarget; _h = hTarget;
            Layout();
            // After the move that kept the top-left corner fixed, the centre is brought back
            // inside the parent.
            ClampToScreen(rt);
        }

        /// <summary>
        /// Re-applies every anchor in a row from the current Start and End. It runs after each
        /// column re-layout and once when a row is built.
        /// </summary>
        private static void SpanRow(RowUi ui)
        {
            // The first column leaves room for the icon, and the skill name leaves room for its level.
            for (int i = 0; i < Columns.Length; i++)
                SpanColumn(ui.Cells[i].rectTransform, Columns[i], i == 0 ? 36 : 6);
            // The skill name stops 42 short of its column's right edge. That leaves room for the
            // right-aligned level, which spans the whole column.
            ui.Cells[SkillColumn].rectTransform.offsetMax = new Vector2(-42, 0);
            SpanColumn(ui.SkillLevel.rectTransform, Columns[SkillColumn], 6f);
            SpanColumn(ui.ComboHits.rectTransform, Columns[ComboColumn], 6f);
            // Hover strips get no left inset here, and no right inset after the next assignment,
            // so each one covers its whole column.
            SpanColumn((RectTransform)ui.HitHover.transform, Columns[HitColumn], 0f);
            SpanColumn((RectTransform)ui.SkillHover.transform, Columns[SkillColumn], 0f);
            SpanColumn((RectTransform)ui.LevelHover.transform, Columns[LevelColumn], 0f);
            ((RectTransform)ui.HitHover.transform).offsetMax = ((RectTransform)ui.SkillHover.transform).offsetMax = ((RectTransform)ui.LevelHover.transform).offsetMax = Vector2.zero;
        }

        // ---------------------------------------------------------------- open / close

        internal static bool IsOpen => _root != null && _root.activeSelf;

        /// <summary>True on the frame the window closed and the one after.</summary>
        internal static bool JustClosed => Time.frameCount - _closedFrame <= 1;
        /// <summary>
        /// Starts far in the past, so JustClosed is false before the first close.
        /// </summary>
        private static int _closedFrame = -10;
        /// <summary>
        /// Makes Update skip its key handling once, so the key press that opened the window is not
        /// read again as a close.
        /// </summary>
        private static bool _openedThisFrame;
        /// <summary>
        /// Set only when building threw an exception. From then on, Build refuses.
        /// </summary>
        private static bool _buildFailed;
        /// <summary>
        /// A deadline in unscaled time, which does not depend on the game's time scale.
        /// </summary>
        private static float _nextRefresh;
        /// <summary>
        /// Refreshes that have failed in a row. Three of them close the window.
        /// </summary>
        private static int _failures;

        /// <summary>
        /// Picker state is read from the list object itself being active.
        /// </summary>
        private static bool PickerOpen => _picker != null && _picker.activeSelf;

        /// <summary>Whether the enemy list is open over the window.</summary>
        internal static bool EnemyListOpen => PickerOpen;

        /// <summary>The width the enemy box takes along with its caption and the gap after it.</summary>
        internal static float EnemyBoxSpan
            => CaptionWidth(_enemyCaption) + CaptionGap + EnemyBoxMax + BoxGap;

        /// <summary>True while one of the window's text fields is taking keystrokes, and for a couple of
        /// frames after, so a letter typed there is not taken as a key that closes the window.</summary>
        internal static bool Typing => IsOpen && Time.frameCount - _searchFocusFrame <= 2;

        internal static void Toggle()
        {
            // The same entry point serves the open key's toggle and any caller that flips the
            // window.
            if (IsOpen) Close();
            else Open();
        }

        internal static void Open()
        {
            // There is nothing to show without a local player.
            if (Player.m_localPlayer == null) return;
            // The window is built on the first open only; later opens reuse _root. A failed build
            // shows a message and leaves it closed.
            if (_root == null && !Build())
            {
                TomeOfArmsMod.Message("The Tome of Arms could not be opened; see the log.");
                return;
            }
            // Every opening restores the saved size and position, so sizes FitWindow set in an
            // earlier session start again from the saved values.
            LoadPlacement();
            // Enum.TryParse also accepts numbers, so IsDefined rejects a saved value such as 7
            // that names no tab. Anything unreadable falls back to Weapons.
            if (!Enum.TryParse(TomeOfArmsMod.PanelTab.Value, true, out _tab) || !Enum.IsDefined(typeof(Tab), _tab))
                _tab = Tab.Weapons;
            _root.SetActive(true);
            // As the last sibling under its parent, the panel draws over the game's other panels
            // there.
            _root.transform.SetAsLastSibling();
            _openedThisFrame = true;
            // A fresh open restarts the failure count after an earlier give-up.
            _failures = 0;
            // ShowTab runs before Layout because CaptionWidth measures only active captions.
            // Refresh then fills the table and fits the window.
            ShowTab();
            Layout();
            Refresh();
            if (_scroll != null) _scroll.verticalNormalizedPosition = 1f;   // top of the list
            TomePause.Refresh();
            PaintPauseToggle();
            Report.Write(DamageLog.EnemiesRecorded(), _foe?.NameKey);
        }

        internal static void Close()
        {
            if (_root != null && _root.activeSelf)
            {
                // Position and size are saved before the panel is hidden.
                SavePlacement();
                // Every menu and popup that hangs over the window is put away with it.
                ClosePicker();
                GearMenu.Close();
                TryPopup.Close();
                ColumnMenu.Close();
                SourceMenu.Close();
                BoxMenu.Close();
                UiKit.Tip.Hide();
                _root.SetActive(false);
                // Remembered for JustClosed.
                _closedFrame = Time.frameCount;
            }
            // TomePause is refreshed even when the window was not open.
            TomePause.Refresh();
        }

        /// <summary>Something the table shows has changed: refresh at once rather than waiting out the poll.</summary>
        internal static void RefreshSoon() => _nextRefresh = 0;

        // ---------------------------------------------------------------- tabs

        private enum Tab { Weapons, Armor, Enemies }

        /// <summary>
        /// The tab shown. It is saved by name, so a changed enum order cannot move it.
        /// </summary>
        private static Tab _tab = Tab.Weapons;
        /// <summary>
        /// Tab plate colours: TabOn for the active tab, TabOff for idle tabs and TabHot for the
        /// hover glow.
        /// </summary>
        private static readonly Color TabOn  = new(1f, 1f, 1f, 0.11f);
        private static readonly Color TabOff = new(0f, 0f, 0f, 0.25f);
        private static readonly Color TabHot = new(1f, 1f, 1f, 0.06f);

        /// <summary>A tab: a plain plate with its label, and a gold underline while it is the active one.</summary>
        private sealed class TabHandle
        {
            internal GameObject Go;
            internal UI.Image Bg, Underline;
            internal TextMeshProUGUI Label;
        }

        private static TabHandle _tabWeapons, _tabArmor, _tabEnemies;

        private static TabHandle BuildTab(Transform parent, string label, Tab tab)
        {
            // Each tab is a clickable plate with a hover component; the left-click switches tabs.
            var go = new GameObject("Tab" + label,
                typeof(RectTransform), typeof(CanvasRenderer), typeof(UI.Image), typeof(UiKit.Hover));
            go.transform.SetParent(parent, false);
            var h = new TabHandle { Go = go, Bg = go.GetComponent<UI.Image>() };
            h.Bg.color   = TabOff;
            h.Bg.raycastTarget = true;
            // The label starts dim, and PaintTab turns the active tab's label gold.
            h.Label      = UiKit.Text(go.transform, "Label", label, 17, TextAlignmentOptions.Center, UiKit.Dim);
            UiKit.Stretch(h.Label.rectTransform);
            h.Underline = UiKit.Panel(go.transform, "Underline", UiKit.Gold);
            h.Underline.raycastTarget = false;
            var ur = h.Underline.GetComponent<RectTransform>();
            // The underline is pinned to the tab's bottom edge and is 3 units high across its full
            // width.
            ur.anchorMin = new Vector2(0, 0); ur.anchorMax = new Vector2(1, 0); ur.pivot = new Vector2(0.5f, 0);
            ur.offsetMin = Vector2.zero; ur.offsetMax = new Vector2(0, 3);
            var hover = go.GetComponent<UiKit.Hover>();
            hover.OnHoverChanged = on =>
            {
                // The hover glow is skipped on the active tab, so it keeps its own colour. The
                // check reads _tab at the moment of the hover, not when the tab was built.
                if (tab != _tab && h.Bg != null) h.Bg.color = on ? TabHot : TabOff;
            };
            hover.OnLeftClick    = () => Switch(tab);

            return h;
        }

        private static float PlaceTab(TabHandle h, float x)
        {
            // A hidden label has not been laid out, so ten units a character stand in for its
            // width.
            float w = h.Label.gameObject.activeInHierarchy
                ? h.Label.GetPreferredValues(h.Label.text, 0, 0).x : h.Label.text.Length * 10f;
            // Widths have a floor of 40 and TabPad on each side. For example, a label measuring
            // 70.2 gives 71 + 24 = 95, and the next tab starts 3 further on.
            w = Mathf.Max(40, Mathf.Ceil(w) + TabPad * 2);
            UiKit.Place(h.Go.transform as RectTransform, x, TabY, w, TabH);
            return x + w + TabGap;
        }

        private static void PaintTab(TabHandle h, bool active)
        {
            if (h == null || h.Bg == null) return;
            h.Bg.color = active ? TabOn : TabOff;
            h.Label.color = active ? UiKit.Gold : UiKit.Dim;
            // The underline object is switched only when its state differs.
            if (h.Underline.gameObject.activeSelf != active) h.Underline.gameObject.SetActive(active);
        }

        /// <summary>Puts away every menu and list open over the window.</summary>
        private static void CloseMenus()
        {
            // Used when switching tabs, so nothing opened against one tab stays over another.
            ClosePicker();
            GearMenu.Close(); TryPopup.Close(); ColumnMenu.Close(); SourceMenu.Close(); BoxMenu.Close();
            UiKit.Tip.Hide();
        }

        private static void Switch(Tab tab)
        {
            // Clicking the active tab does nothing.
            if (_tab == tab) return;
            _tab = tab;
            // Saved at once, so the next opening returns to this tab.
            TomeOfArmsMod.PanelTab.Value = tab.ToString();
            CloseMenus();
            ShowTab();
            Layout();
            // Every tab's list starts at its top after a switch.
            if (_scroll != null) _scroll.verticalNormalizedPosition = 1f;
            EnemyTab.ScrollToTop();
            ArmorTab.ScrollToTop();
            Refresh();
        }

        private static void ShowTab()
        {
            if (_root == null) return;
            var armor = _tab == Tab.Armor;
            var weapons = _tab == Tab.Weapons;
            // The Weapons and Skill boxes and the enemy description belong to the Weapons tab
            // alone. The enemy box is shared with Armor.
            _sourceCaption.gameObject.SetActive(weapons);
            _sourceButton.SetActive(weapons);
            _skillCaption.gameObject.SetActive(weapons);
            _skillButton.SetActive(weapons);
            _enemyCaption.gameObject.SetActive(weapons || armor);
            _enemyButton.SetActive(weapons || armor);
            _enemyInfo.gameObject.SetActive(weapons);
            _headerRow.gameObject.SetActive(weapons);
            _scroll.gameObject.SetActive(weapons);
            // The Armor and Enemies tabs show and hide their own pieces.
            ArmorTab.Show(armor);
            EnemyTab.Show(_tab == Tab.Enemies);
            PaintTab(_tabWeapons, weapons);
            PaintTab(_tabArmor, armor);
            PaintTab(_tabEnemies, _tab == Tab.Enemies);
        }

        internal static void Update()
        {
            if (!IsOpen)
            {
                // While the window is closed, only the open key is watched, and only when
                // Keys.CanTakeInput allows it.
                if (Keys.IsDown(TomeOfArmsMod.OpenKey.Value) && Keys.CanTakeInput()) Open();
                return;
            }
            // Losing the local player closes the window.
            if (Player.m_localPlayer == null)
            {
                Close();
                return;
            }
            // The header rows are lined up every frame, since the list widths they read exist only
            // once a layout has run.
            UiKit.Tip.Follow();
            SyncHeader();
            EnemyTab.SyncHeader();
            ArmorTab.SyncHeader();
            // The pause toggle is repainted each frame by the calls below only when something
            // changes; this keeps TomePause itself current.
            TomePause.Refresh();          // the pause can change while the window is open, and the toggle shows it

            // The key that opens the window is also the one that can close it, so a keystroke aimed at a
            // text field has to find the field first.
            if (_openedThisFrame) { _openedThisFrame = false; return; }
            // The && binds before the ||: focus in the search box counts only while the enemy list
            // is open, and TryPopup.Typing counts on its own. Either marks this frame as typing.
            if (_search != null && _search.isFocused && PickerOpen || TryPopup.Typing) _searchFocusFrame = Time.frameCount;
            // While the console or chat has focus, neither Escape nor the open key is handled
            // here.
            if (!Console.IsVisible() && !(Chat.instance != null && Chat.instance.HasFocus()))
            {
                // Escape closes the topmost layer first, one per press: gear menu, try popup,
                // column menu, source menu, box menu, enemy list. Only then, and only with no text
                // field focused, does it close the window.
                if (ZInput.GetKeyDown(KeyCode.Escape))
                {
                    if (GearMenu.IsOpen) GearMenu.Close();
                    else if (TryPopup.IsOpen) TryPopup.Close();
                    else if (ColumnMenu.IsOpen) ColumnMenu.Close();
                    else if (SourceMenu.IsOpen) SourceMenu.Close();
                    else if (BoxMenu.IsOpen) BoxMenu.Close();
                    else if (PickerOpen) ClosePicker();
                    else if (!UiKit.AnyFieldFocused()) { Close(); return; }
                }
                else if (!UiKit.AnyFieldFocused() && Keys.IsDown(TomeOfArmsMod.OpenKey.Value)) { Close(); return; }
            }

            // A click outside the enemy list and the button that opens it closes the list. The frame it
            // opened on is skipped, since that click is the one opening it.
            if (PickerOpen && Time.frameCount - _pickerOpenedFrame > 1
                           && (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)))
            {
                // Mouse position is in screen pixels, the space UiKit.Inside is handed.
                var mp = (Vector2)Input.mousePosition;
                if (!UiKit.Inside(_picker, mp) && !UiKit.Inside(_enemyButton, mp)) ClosePicker();
            }
            // Each menu gets its per-frame Tick. The gear and source menus are given the button
            // they hang from.
            GearMenu.Tick(_gearButton);
            TryPopup.Tick();
            ColumnMenu.Tick();
            SourceMenu.Tick(_sourceButton);
            BoxMenu.Tick();

            // The timed re-read; RefreshSoon brings it forward by zeroing the deadline.
            if (Time.unscaledTime >= _nextRefresh) Refresh();
        }

        private static void Refresh()
        {
            // A short table costs little to revisit; a long one is re-read less often.
            _nextRefresh = Time.unscaledTime + (_rows.Count > 40 ? 2.0f : RefreshSeconds);
            var player = Player.m_localPlayer;
            // Refresh does nothing before the window is built or without a local player.
            if (player == null || _root == null) return;
            try
            {
                // The Enemies tab replaces the deadline with its own interval and skips the weapon
                // table and the enemy lookup.
                if (_tab == Tab.Enemies)
                {
                    _nextRefresh = Time.unscaledTime + EnemyTab.RefreshEvery;
                    EnemyTab.Refresh(player);
                    PaintPauseToggle();
                    _failures = 0;
                    return;
                }
                // The enemy is looked up from the saved prefab name on each refresh, for Render,
                // the tips and the Armor tab.
                _foe = Bestiary.Find(TomeOfArmsMod.SelectedEnemy.Value);
                if (_tab == Tab.Armor)
                {
                    // The Armor tab shares the enemy box, so its label is set here, since Render
                    // does not run for this tab.
                    _enemyLabel.text = _foe?.Name ?? "none picked";
                    ArmorTab.Refresh(player, _foe);
                    _nextRefresh = Time.unscaledTime + ArmorTab.RefreshEvery;
                    PaintPauseToggle();
                    _failures = 0;
                    return;
                }
                // Collect fills _rows from the chosen weapon source and kind. EqualLevel is
                // negative when each weapon uses the player's own skill, and a level to put every
                // weapon at otherwise.
                Arsenal.Collect(player, _foe, _rows, TomeOfArmsMod.WeaponList.Value,
                    TomeOfArmsMod.WeaponKind.Value, TomeOfArmsMod.EqualLevel);
                // Sort runs before Render, since Render fills pool entry i from _rows[i].
                Sort();
                Render();
                _failures = 0;
            }
            catch (Exception e)
            {
                // One bad row will not get better on the next half second: say so, and bail after a few.
                _failures++;
                TomeOfArmsMod.Log.LogError($"Tome of Arms failed to work out the {_tab} tab ({_failures}): {e}");
                if (_failures >= 3)
                {
                    TomeOfArmsMod.Log.LogError("Tome of Arms: giving up until the tome is opened again.");
                    Close();
                }
            }
        }

        // Sorting

        /// <summary>The sort key is remembered as a name, so it can point at a column the switches have since
        /// put away: that column is skipped and everything falls back to vs Enemy.</summary>
        private static Column SortColumn()
        {
            // The saved key is compared without regard to case.
            string key = TomeOfArmsMod.SortColumn.Value;
            foreach (var c in Columns)
                if (c.Shown && string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase)) return c;
            // vs Enemy has no switch, so it always shows and is always a valid fallback.
            return Columns[HitColumn];                                          // vs Enemy
        }

        private static void Sort()
        {
            // The column and direction are read once, outside the comparison.
            var col = SortColumn();
            bool desc = TomeOfArmsMod.SortDescending.Value;
            _rows.Sort((a, b) =>
            {
                // A column without a Sort key, which is only Weapon, compares names without regard
                // to case.
                int cmp = col.Sort == null ? string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
                                           : col.Sort(a).CompareTo(col.Sort(b));
                // Descending flips only the column's order. The name tie-break below stays A to Z
                // either way.
                if (desc) cmp = -cmp;
                // The name always breaks a tie, so the order stays put between refreshes instead of jostling.
                return cmp != 0 ? cmp : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>First click takes the natural direction for that column (down for numbers, up for
        /// names), and a second click turns it round. The choice is remembered across openings.</summary>
        private static void OnHeaderClicked(Column col)
        {
            // Clicking the same key flips the direction. A new key starts descending for columns
            // with a Sort, which is all but Weapon, and ascending for Weapon.
            if (string.Equals(TomeOfArmsMod.SortColumn.Value, col.Key, StringComparison.OrdinalIgnoreCase))
                TomeOfArmsMod.SortDescending.Value = !TomeOfArmsMod.SortDescending.Value;
            else
            {
                TomeOfArmsMod.SortColumn.Value = col.Key;
                TomeOfArmsMod.SortDescending.Value = col.Sort != null;
            }
            // The scroll is reset before the refresh that re-sorts.
            if (_scroll != null) _scroll.verticalNormalizedPosition = 1f;   // the sorted top, not wherever the old order had scrolled to
            Refresh();
        }

        // ---------------------------------------------------------------- display

        private static void Render()
        {
            // A column with its own places keeps them; otherwise one decimal while every figure in it stays
            // under 100, and whole numbers past that.
            foreach (var col in Columns)
            {
                // Word columns have no decimals to choose.
                if (col.Figure == null) continue;
                if (col.Places >= 0) { col.Decimals = col.Places; continue; }
                float widest = 0;
                foreach (var row in _rows) widest = Mathf.Max(widest, col.Figure(row));
                // For example, a column whose largest figure is 87.4 shows one decimal. At 99.95
                // or more the figure would print as 100.0, so the column goes to whole numbers.
                // Negative "no value" figures never raise the widest.
                col.Decimals = widest < 99.95f ? 1 : 0;
            }

            while (_rowUis.Count < _rows.Count) _rowUis.Add(MakeRow());
            // The pool only grows. Entries past the data are hidden and their Data is cleared, so
            // hovering over one shows no old tip.
            for (int i = 0; i < _rowUis.Count; i++)
            {
                var ui = _rowUis[i];
                bool used = i < _rows.Count;
                if (ui.Go.activeSelf != used) ui.Go.SetActive(used);
                if (used) Fill(ui, _rows[i]);
                else ui.Data = null;
            }

            // The message over the list shows only when there are no rows.
            if (_empty != null) _empty.gameObject.SetActive(_rows.Count == 0);
            _enemyLabel.text = _foe?.Name ?? "none picked";
            _sourceLabel.text = SourceMenu.Label();
            _skillLabel.text = SkillLabel();
            // The empty message points to the player's own gear only when the list is Carried
            // with no weapon kind chosen. Otherwise it says plainly that nothing fits.
            if (_empty != null)
                _empty.text = TomeOfArmsMod.WeaponList.Value == WeaponSource.Carried
                           && string.IsNullOrEmpty(TomeOfArmsMod.WeaponKind.Value)
                    ? "You are not carrying any weapons."
                    : "No weapons to list.";
            // The description is set before FitColumns, which measures it for the bar width.
            _enemyInfo.text = _foe != null ? Bestiary.Describe(_foe, true) : "Pick an enemy to count its weaknesses and resistances.";

            var sortCol = SortColumn();
            bool desc = TomeOfArmsMod.SortDescending.Value;
            for (int i = 0; i < _headerLabels.Count && i < Columns.Length; i++)
            {
                // Compared by reference against the one column SortColumn picked, which may be the
                // vs Enemy fallback.
                bool sorted = Columns[i] == sortCol;
                // The arrow shows on the sort column only: ▼ for descending, ▲ for ascending.
                _headerLabels[i].text = Columns[i].Header + (sorted ? (desc ? " ▼" : " ▲") : "");
                _headerLabels[i].color = sorted ? UiKit.Gold : UiKit.Header;
            }
            PaintPauseToggle();
            // FitColumns runs last, once the cells, headers and enemy description all hold their
            // new text.
            FitColumns();
        }

        private static void Fill(RowUi ui, WeaponRow row)
        {
            // Data is set first, so the hover handlers read this row from now on.
            ui.Data = row;
            for (int i = 0; i < Columns.Length; i++)
            {
                var col = Columns[i];
                var cell = ui.Cells[i];
                // Cells of hidden columns are inactive and keep whatever they held.
                if (!col.Shown) continue;
                cell.text = CellText(col, row);
                // Columns without a Tint read in the body colour.
                cell.color = col.Tint != null ? col.Tint(row) : UiKit.Body;
            }
            // The skill level is dim, or red when a level is being tried.
            ui.SkillLevel.text = SkillLevelText(row);
            // The level reads red while a level is being tried for this weapon, and dim otherwise.
            ui.SkillLevel.color = row.SkillPretend ? OverrideColor : UiKit.Dim;
            ui.ComboHits.text = ComboHitsText(row);

            // The sprite is reassigned only when the row's icon differs. A row without an icon
            // hides the image.
            if (ui.Icon.sprite != row.Icon) ui.Icon.sprite = row.Icon;
            ui.Icon.enabled = row.Icon != null;

            // While the try popup is open, no tip is shown. Otherwise the tip under the pointer is
            // shown again with the new data, the column strips before the row's own tip, so a
            // tooltip follows the figures as they refresh.
            if (TryPopup.IsOpen) return;
            if (ui.HitHover.Over) UiKit.Tip.Show(TipParent(), RangeTip(row));
            else if (ui.SkillHover.Over) UiKit.Tip.Show(TipParent(), SkillTip(row));
            else if (ui.LevelHover.Over) UiKit.Tip.Show(TipParent(), LevelTip(row));
            else if (ui.Hover.Over) UiKit.Tip.Show(TipParent(), row.Tip);
        }

        /// <summary>The level the rest of the row is worked out for, and how that level was arrived at.</summary>
        private static string LevelTip(WeaponRow row)
        {
            // Unarmed and single-level weapons have nothing to choose from. The same test stops
            // the right-click menu.
            if (row.Unarmed || row.MaxQuality <= 1) return "This has no upgrade levels.";
            if (row.LevelOverridden)
                return "Overridden to <color=#ff7366>" + row.Quality + "</color>; its own is " + row.OwnQuality + ". Right-click to change it or go back.";
            // Says where the level came from: the highest used, level 1 for a weapon the player
            // does not have, or the player's own.
            if (row.Origin == WeaponOrigin.Used)
                return "The highest level you have fought with it at. Right-click to override the upgrade level.";
            if (row.Origin != WeaponOrigin.Carried && row.Origin != WeaponOrigin.Stored)
                return "Not one you have, so shown at level 1. Right-click to override the upgrade level.";
            return "Right-click to override the upgrade level.";
        }

        /// <summary>What the skill cell means, and what a right-click there does.</summary>
        private static string SkillTip(WeaponRow row)
        {
            if (row.SkillName.Length == 0) return "This weapon uses no skill.";
            if (row.SkillOverridden)
                return "Overridden to <color=#ff7366>" + Mathf.RoundToInt(row.SkillLevel) + "</color>; yours is " + Mathf.RoundToInt(row.OwnSkillLevel) + ". Right-click to change it or go back.";
            // With Equal on and no single override, the tip names the shared level and the
            // player's own. Otherwise it only offers the override.
            return (row.SkillEqual ? "Every weapon is at <color=#ff7366>" + Mathf.RoundToInt(row.SkillLevel) + "</color>; yours is " : "Right-click to override the skill level.")
                + (row.SkillEqual ? Mathf.RoundToInt(row.OwnSkillLevel) + ". Right-click to override the skill level." : "");
        }

        /// <summary>The spread of one hit, shown over the vs Enemy cell.</summary>
        private static string RangeTip(WeaponRow row)
            => "A hit rolls from <b>" + Arsenal.Number(row.Min) + "</b> to <b>" + Arsenal.Number(row.Max)
             + "</b>" + (row.Projectiles > 1 ? " each" : "") + "; " + Arsenal.Number(row.Avg) + " is the middle. The spread narrows and climbs as your skill rises.";

        /// <summary>
        /// Gives the panel's parent, or null before the window is built.
        /// </summary>
        private static Transform TipParent() => _root != null ? _root.transform.parent : null;

        internal static Transform TipHost() => TipParent();

        private static RowUi MakeRow()
        {
            // The row is an image with a layout element and a hover component, parented to the
            // list's content.
            var go = new GameObject("Row",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(UI.Image),
                typeof(LayoutElement), typeof(UiKit.Hover));
            go.transform.SetParent(_listContent, false);
            var bg = go.GetComponent<UI.Image>();
            // Rows start in the plain row colour; the row hover handler swaps it.
            bg.color = UiKit.RowColor;
            bg.raycastTarget = true;
            var layout = go.GetComponent<LayoutElement>();
            // A fixed height of 28, the same figure FitWindow counts per row.
            layout.preferredHeight = 28f;
            layout.minHeight = 28f;

            // Cells are sized to Columns.Length, so a row built before a column change no longer
            // matches. That is why ColumnsChanged throws the pool away.
            var ui = new RowUi { Go = go, Bg = bg, Hover = go.GetComponent<UiKit.Hover>(), Cells = new TextMeshProUGUI[Columns.Length] };
            for (int i = 0; i < Columns.Length; i++)
            {
                var col = Columns[i];
                var cell = UiKit.Text(go.transform, col.Key, "", CellFont,
                    col.Left ? TextAlignmentOptions.Left : TextAlignmentOptions.Right);
                // Pinned to its column at once. A hidden column's cell is made anyway and left
                // inactive, so indexes stay aligned with Columns.
                SpanColumn(cell.rectTransform, col, i == 0 ? 36 : 6);
                if (!col.Shown) cell.gameObject.SetActive(false);
                ui.Cells[i] = cell;
            }
            // The skill name leaves room for its level at the column's right.
            ui.Cells[SkillColumn].rectTransform.offsetMax = new Vector2(-36, 0);
            // The skill level is right-aligned across the whole Skill column, beside the
            // left-aligned name.
            ui.SkillLevel = UiKit.Text(go.transform, "SkillLevel", "", CellFont,
                TextAlignmentOptions.Right, UiKit.Dim);
            SpanColumn(ui.SkillLevel.rectTransform, Columns[SkillColumn], 6f);
            // The combo count is left-aligned in the Combo column, at 15, beside the right-aligned
            // figure.
            ui.ComboHits = UiKit.Text(go.transform, "ComboHits", "", 15f,
                TextAlignmentOptions.Left, UiKit.Dim);
            SpanColumn(ui.ComboHits.rectTransform, Columns[ComboColumn], 6f);
            // It hides with its column, like the cells.
            if (!Columns[ComboColumn].Shown) ui.ComboHits.gameObject.SetActive(false);

            // The weapon's icon at the start of the first column.
            var iconGo = new GameObject("Icon",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(UI.Image));
            iconGo.transform.SetParent(go.transform, false);
            var ir = iconGo.transform as RectTransform;
            ir.anchorMin = ir.anchorMax = new Vector2(0, 0.5f);
            ir.pivot = new Vector2(0, 0.5f);
            // Anchored to the row's left middle, 6 in and 24 square, which keeps it inside the 36
            // units the first column's text leaves on its left.
            ir.anchoredPosition = new Vector2(6, 0);
            ir.sizeDelta = new Vector2(24, 24);
            ui.Icon = iconGo.GetComponent<UI.Image>();
            // The icon takes no pointer events, so hovering over it counts as hovering over the
            // row.
            ui.Icon.raycastTarget = false;
            ui.Icon.preserveAspect = true;
            ui.Icon.enabled = false;

            // Transparent hover strips over single columns, each with a tooltip of its own.
            var hitGo = new GameObject("HitHover",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(UI.Image), typeof(UiKit.Hover));
            hitGo.transform.SetParent(go.transform, false);
            SpanColumn(hitGo.transform as RectTransform, Columns[HitColumn], 0f);
            var hitImg = hitGo.GetComponent<UI.Image>();
            // Alpha zero keeps the strip invisible, while raycastTarget lets it take the pointer
            // on top of the row.
            hitImg.color = new Color(1, 1, 1, 0);
            hitImg.raycastTarget = true;
            ui.HitHover = hitGo.GetComponent<UiKit.Hover>();
            // Leaving the strip while still on the row hands the tip back to the row's own.
            ui.HitHover.OnHoverChanged = on =>
            {
                if (ui.Data == null) { UiKit.Tip.Hide(); return; }
                if (on) UiKit.Tip.Show(TipParent(), RangeTip(ui.Data));
                else if (ui.Hover != null && ui.Hover.Over) UiKit.Tip.Show(TipParent(), ui.Data.Tip);
                else UiKit.Tip.Hide();
            };

            // Skill: a right-click tries the weapon at another skill level.
            var skillGo = new GameObject("SkillHover",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(UI.Image), typeof(UiKit.Hover));
            skillGo.transform.SetParent(go.transform, false);
            SpanColumn(skillGo.transform as RectTransform, Columns[SkillColumn], 0f);
            var skillImg = skillGo.GetComponent<UI.Image>();
            skillImg.color = new Color(1, 1, 1, 0);
            skillImg.raycastTarget = true;
            ui.SkillHover = skillGo.GetComponent<UiKit.Hover>();
            ui.SkillHover.OnHoverChanged = on =>
            {
                // No tip while the try popup is open, and none for a spare row.
                if (ui.Data == null || TryPopup.IsOpen) { UiKit.Tip.Hide(); return; }
                if (on) UiKit.Tip.Show(TipParent(), SkillTip(ui.Data));
                else if (ui.Hover != null && ui.Hover.Over) UiKit.Tip.Show(TipParent(), ui.Data.Tip);
                else UiKit.Tip.Hide();
            };
            // The popup offers 0, 25, 50, 75 and 100. The skill is captured now, so its callbacks
            // act on this weapon's skill even after the row object shows another weapon.
            ui.SkillHover.OnRightClick = () =>
            {
                var row = ui.Data;
                // A weapon with no skill has nothing to try.
                if (row == null || row.SkillName.Length == 0) return;
                ClosePicker(); GearMenu.Close(); UiKit.Tip.Hide(); SourceMenu.Close(); ColumnMenu.Close();
                var skill = row.Skill;
                float equalLevel = TomeOfArmsMod.EqualLevel;
                // The way-back entry names the level the row would return to: the equal level when
                // one is set, otherwise the player's own.
                string backLabel = equalLevel >= 0 ? "Back to equal (" + Mathf.RoundToInt(equalLevel) + ")" : "Back to yours (" + Mathf.RoundToInt(row.OwnSkillLevel) + ")";
                BoxMenu.Close();
                // The true argument marks this as a skill popup; the level popup passes false.
                TryPopup.Open(_content, "Try " + row.SkillName + " at level", true, new[] { 0, 25, 50, 75, 100 }, backLabel, row.SkillOverridden,
                    picked => SkillOverride.Set(skill, picked), () => SkillOverride.Clear(skill));
            };
            // Upgrade level: a right-click tries the weapon at any of its levels, like the skill.
            var levelGo = new GameObject("LevelHover",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(UI.Image), typeof(UiKit.Hover));
            levelGo.transform.SetParent(go.transform, false);
            SpanColumn(levelGo.transform as RectTransform, Columns[LevelColumn], 0f);
            var levelImg = levelGo.GetComponent<UI.Image>();
            levelImg.color = new Color(1, 1, 1, 0);
            levelImg.raycastTarget = true;
            ui.LevelHover = levelGo.GetComponent<UiKit.Hover>();
            ui.LevelHover.OnHoverChanged = on =>
            {
                // Same rule as the skill strip: nothing while the popup is open or the row is
                // spare.
                if (ui.Data == null || TryPopup.IsOpen) { UiKit.Tip.Hide(); return; }
                if (on) UiKit.Tip.Show(TipParent(), LevelTip(ui.Data));
                else if (ui.Hover != null && ui.Hover.Over) UiKit.Tip.Show(TipParent(), ui.Data.Tip);
                else UiKit.Tip.Hide();
            };
            ui.LevelHover.OnRightClick = () =>
            {
                var row = ui.Data;
                // Only weapons with more than one upgrade level offer the menu.
                if (row == null || row.Unarmed || row.MaxQuality <= 1) return;
                ClosePicker(); GearMenu.Close(); SourceMenu.Close(); ColumnMenu.Close();
                UiKit.Tip.Hide();
                // One entry per upgrade level. For example, MaxQuality 4 gives 1, 2, 3 and 4.
                var choices = new int[row.MaxQuality];
                for (int i = 0; i < choices.Length; i++) choices[i] = i + 1;
                string name = row.NameKey;           // value, not ref: the row's data changes when re-rendered
                TryPopup.Open(_content, "Try it at level", false, choices,
                    "Back to its own (" + row.OwnQuality + ")", row.LevelOverridden,
                    picked => LevelOverride.Set(name, picked), () => LevelOverride.Clear(name));
            };

            // The row's own hover lights the row and shows the row's tip; the strips above it take
            // over within their columns.
            ui.Hover.OnHoverChanged = on =>
            {
                if (ui.Bg != null) ui.Bg.color = on ? UiKit.RowHover : UiKit.RowColor;
                if (on && ui.Data != null) UiKit.Tip.Show(TipParent(), ui.Data.Tip);
                else UiKit.Tip.Hide();
            };
            // Final anchoring from the current column layout.
            SpanRow(ui);
            return ui;
        }

        /// <summary>Pin a child to its column: anchored at the column's share of the row, so it stays under
        /// its header at any width, with an inset at the left and a gap at the right so neighbours do not
        /// read as one figure.</summary>
        private static void SpanColumn(RectTransform rt, Column col, float leftInset = 6f)
        {
            // The anchors span the column's share of the row. For example, a column from 0.2 to
            // 0.3 of a 1000-wide row with the default insets gives a cell from 206 to 294.
            rt.anchorMin = new Vector2(col.Start, 0); rt.anchorMax = new Vector2(col.End, 1);
            rt.pivot = new Vector2(0.5f, 0.5f);
            // The right gap is always 6. Only the left inset varies: 36 for the icon column and 0
            // for hover strips.
            rt.offsetMin = new Vector2(leftInset, 0); rt.offsetMax = new Vector2(-6f, 0);
        }

        /// <summary>Line the header row up with the list rows: the list's content is what the rows span,
        /// measured rather than assumed.</summary>
        private static void SyncHeader()
        {
            if (_headerRow == null || _listContent == null) return;
            // The header starts 6 in from the list's left edge, so its width is the list content's
            // measured width less those 6, placed past the side padding.
            float x = 6f;
            float width = _listContent.rect.width - x;
            // A zero width means no layout has run yet.
            if (width <= 0) return;                 // no layout yet; the next frame has one
            UiKit.Place(_headerRow, SidePad + x, HeaderY, width, HeaderH);
        }

        // ---------------------------------------------------------------- the bar above the table

        /// <summary>The label on the skill box: your own levels, or the one level every weapon is put at.</summary>
        private static string SkillLabel()
        {
            // EqualLevel is negative when no equal level is in force.
            float eqSkill = TomeOfArmsMod.EqualLevel;
            return eqSkill >= 0 ? "Equal " + Mathf.RoundToInt(eqSkill) : "Yours";
        }

        private static void ToggleSkillMenu()
        {
            // A second click on the same box closes the menu it opened.
            if (BoxMenu.OpenFrom(_skillButton)) { BoxMenu.Close(); return; }
            // Other menus and lists close first, so only one layer is open at a time.
            ClosePicker(); TryPopup.Close(); ColumnMenu.Close(); SourceMenu.Close();
            // Rows are added only if BoxMenu.Open succeeded.
            if (!BoxMenu.Open(_skillButton)) return;
            bool equal = TomeOfArmsMod.EqualSkill.Value;
            // The saved level is clamped to 0 to 100 for display.
            int level = Mathf.Clamp(TomeOfArmsMod.EqualSkillLevel.Value, 0, 100);
            BoxMenu.Row("Yours", !equal, () => PickSkill(false), "Each weapon at your own level in its skill.");
            BoxMenu.Row("Equal " + level, equal, () => PickSkill(true),
                "Every weapon at skill " + level + ", so the table compares the weapons and not your training.");
            BoxMenu.Rule();
            BoxMenu.Row("Change level", false, () =>
            {
                BoxMenu.Close();
                // Change level closes this menu and hands over to the try popup. Picking a level
                // also switches Equal on.
                TryPopup.Open(_content, "Equal skill level", true, new[] { 0, 25, 50, 75, 100 }, null, false,
                    picked => { TomeOfArmsMod.EqualSkillLevel.Value = Mathf.Clamp(picked, 0, 100); PickSkill(true); }, null);
            }, "Pick the level Equal puts every weapon at.");
            // The menu is sized after all its rows are added.
            BoxMenu.Size(SkillMenuW);
        }

        private static void PickSkill(bool equal)
        {
            // Saved at once, so the choice lasts across openings.
            TomeOfArmsMod.EqualSkill.Value = equal;
            // Switching between Yours and Equal drops every single-skill override, so no red
            // levels linger under the new setting.
            SkillOverride.ClearAll();          // levels tried on single skills give way to the new choice
            BoxMenu.Close();
            Refresh();
        }

        private static void TogglePicker()
        {
            if (PickerOpen) ClosePicker();
            else OpenPicker();
        }

        private static void ClosePicker()
        {
            // Safe to call when the list was never built or is already closed.
            if (_picker != null && _picker.activeSelf) _picker.SetActive(false);
        }

        private static void OpenPicker()
        {
            // Nothing happens if BuildPicker has not run.
            if (_picker == null || _pickerList == null) return;
            UiKit.Tip.Hide();                                  // a hover from under the list, which no longer has one
            GearMenu.Close();
            BoxMenu.Close();
            // Every opening starts from an empty search; the text is cleared without firing the
            // search callback.
            _query = "";
            if (_search != null) _search.SetTextWithoutNotify("");
            // Chips are shown first, so BiomeChoice knows which bands are visible, then the rows
            // are filled. PlacePicker runs after activation, so the chip labels can be measured.
            ShowChips();
            FillPicker();
            _picker.SetActive(true);
            _picker.transform.SetAsLastSibling();              // paint over everything else in the window
            PlacePicker();
            // Recorded so the click that opened the list is not read by Update as a click outside
            // it.
            _pickerOpenedFrame = Time.frameCount;
            // The caret goes to the searchbox as soon as the list opens, so opening it and typing are one gesture.
            if (_search != null) _search.ActivateInputField();
        }

        /// <summary>The biome band that counts right now. A remembered band whose chip is hidden filters
        /// nothing, so the list is never left empty behind a band that is not shown. The preference itself
        /// is kept.</summary>
        private static string BiomeChoice()
        {
            // A null saved band reads as no band.
            string key = TomeOfArmsMod.EnemyBiome.Value ?? "";
            foreach (var c in _chips)
                if (c.Key == key && c.Go != null && c.Go.activeSelf) return key;
            // With the saved band hidden or unknown, the list is unfiltered.
            return "";
        }

        private static void ShowChips()
        {
            // The full creature list is walked once per chip.
            var all = Bestiary.All();
            foreach (var c in _chips)
            {
                // All is always shown. A band chip shows only when at least one known creature is
                // in it.
                bool show = c.Key.Length == 0;
                if (!show) foreach (var f in all) if (Bestiary.InBiome(f, c.Key)) { show = true; break; }
                if (c.Go.activeSelf != show) c.Go.SetActive(show);
            }
            // Painting follows visibility, since BiomeChoice depends on which chips are active.
            PaintChips();
        }

        /// <summary>The selected band reads as pressed rather than as a hover, which is what tells you the
        /// list you are looking at is filtered.</summary>
        private static void PaintChips()
        {
            // The current effective band, which may be All even when another is saved.
            string choice = BiomeChoice();
            foreach (var c in _chips)
            {
                if (c.Bg == null || c.Label == null) continue;
                bool on = c.Key == choice;
                // The selected chip takes the row-selected colour and a gold label; the others
                // stay in the idle box colour.
                c.Bg.color = on ? UiKit.RowSelected : ButtonOff;
                c.Label.color = on ? UiKit.Gold : UiKit.Dim;
            }
        }

        private static void OnChip(string key)
        {
            // The band is saved even if the chip were to hide later; BiomeChoice then ignores it.
            TomeOfArmsMod.EnemyBiome.Value = key;
            PaintChips();
            FillPicker();
            // The filtered list is shown from its top.
            if (_pickerScroll != null) _pickerScroll.verticalNormalizedPosition = 1f;
            if (_search != null) _search.ActivateInputField();   // back to the caret a band click left behind
        }

        private static void OnSearch(string text)
        {
            // Whitespace around the query is ignored, and null counts as empty.
            _query = (text ?? "").Trim();
            FillPicker();
            if (_pickerScroll != null) _pickerScroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>Once something is typed, Enter takes the first creature the list shows.</summary>
        private static Foe _firstMatch;

        private static void OnSearchSubmit(string text)
        {
            // Enter with an empty query does nothing, even though the list has a first row.
            if (_query.Length > 0 && _firstMatch != null) Pick(_firstMatch);
        }

        private static void FillPicker()
        {
            if (_pickerList == null) return;
            // The list is rebuilt from scratch on every keystroke and every chip click.
            UiKit.ClearChildren(_pickerList);
            _firstMatch = null;
            string choice = BiomeChoice();
            // filtered is true for a search or a chosen band, and either one hides the Nearby
            // section.
            bool searching = _query.Length > 0, filtered = searching || choice != "";
            // "No enemy" only on the plain list: once you are looking for something it is not a match.
            if (!searching) PickerRow("No enemy", "plain damage", _foe == null, () => Pick(null));

            // Only the plain list looks up creatures near the player.
            var near = filtered ? null : Bestiary.Nearby(Player.m_localPlayer, NearbyRange);
            if (near is { Count: > 0 })
            {
                PickerHeader("Nearby");
                // A Nearby creature that is also in the full list appears twice, once in each
                // section.
                foreach (var f in near) PickerRow(f.Name, Bestiary.TierName(f), ReferenceEquals(f, _foe), () => Pick(f));
            }

            var all = Bestiary.All();
            var pool = new List<Foe>(all.Count);
            foreach (var f in all)
            {
                // A creature is kept when it is in the chosen band and, while searching, when its
                // name contains the query regardless of case.
                if (!Bestiary.InBiome(f, choice) || searching && f.Name.IndexOf(_query, StringComparison.OrdinalIgnoreCase) < 0) continue;
                pool.Add(f);
            }
            // Names that open with what was typed go first: it is what somebody who typed it went looking
            // for, and Enter means the top of this list.
            if (searching) pool.Sort((a, b) =>
            {
                // A name starting with the query ranks above one that only contains it, and each
                // group is in alphabetical order.
                bool ap = a.Name.StartsWith(_query, StringComparison.OrdinalIgnoreCase);
                bool bp = b.Name.StartsWith(_query, StringComparison.OrdinalIgnoreCase);
                if (ap != bp) return ap ? -1 : 1;
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            // The heading says why the list is empty when it is, and gives the match count when a
            // search or band is applied. For example, a band with 12 creatures reads as that
            // band's name, a dot and 12.
            string title = all.Count == 0 ? "No creatures could be read from this world"
                : pool.Count == 0 ? (searching ? "Nothing matches \"" + _query + "\"" : "Nothing here")
                : filtered ? (choice == "" ? "All creatures" : choice) + "  ·  " + pool.Count
                : "All creatures";
            PickerHeader(title);
            foreach (var f in pool)
            {
                // The first row of the main list, never a Nearby row, and what Enter picks.
                _firstMatch ??= f;
                PickerRow(f.Name, Bestiary.TierName(f), ReferenceEquals(f, _foe), () => Pick(f));
            }
        }

        private static void Pick(Foe foe)
        {
            // The prefab name is saved, not the Foe, and Refresh looks it up again. An empty
            // string means no enemy.
            TomeOfArmsMod.SelectedEnemy.Value = foe != null ? foe.Prefab : "";
            ClosePicker();
            Refresh();
            // Report.Write runs only when a real enemy is picked.
            if (foe != null) Report.Write(DamageLog.EnemiesRecorded(), foe.NameKey);
        }

        private static void PlacePicker()
        {
            if (_picker == null) return;
            // The list hangs 84 down, just below the bar, like the source menu.
            const float top = 84f;                          // below the bar
            // At most 480 wide, and 60 narrower than the window, so a narrow window still holds
            // it.
            float width = Mathf.Min(480f, _w - 60f);
            // The search box spans the top of the list, 6 in, 28 high.
            if (_search != null) UiKit.Place(_search.transform as RectTransform, 6, 6, width - TabPad, 28);

            // The band breaks onto another line rather than shrinking: each chip keeps its own length.
            float x = 6f, band = 40f;
            foreach (var c in _chips)
            {
                if (!c.Go.activeSelf) continue;
                // A chip's width is measured once, the first time it is visible and laid out: its
                // label's width rounded up plus 16.
                if (c.Width <= 0 && c.Go.activeInHierarchy) c.Width = Mathf.Ceil(c.Label.GetPreferredValues(c.Label.text, 0, 0).x) + 16;
                // A chip starts a new line when it would come within 6 of the list's right edge,
                // except as the first on a line, so an overlong chip still gets a line to itself.
                // Lines are 26 apart for 22-high chips.
                if (x > 6 && x + c.Width > width - 6) { x = 6; band += 26; }
                UiKit.Place(c.Go.transform as RectTransform, x, band, c.Width, 22f);
                x += c.Width + 4;
            }

            // Where the scrolling rows start, 6 below the last line of chips.
            float bandBottom = band + 22 + 6;
            // The list grows with the window up to a limit; below that it keeps a working minimum and scrolls.
            float height = Mathf.Clamp(_h - top - TabPad, bandBottom + 190, 600);
            // Under the button that opened it, kept inside the window.
            float px = Mathf.Max(30, Mathf.Min(_enemyButton.GetComponent<RectTransform>().anchoredPosition.x, _w - 30 - width));
            // For example, with _w at 1160 the list is 480 wide. Two lines of chips put bandBottom
            // at 94, and a 460-high window gives a height of 460 - 84 - 12 = 364, within the 284
            // to 600 allowed. The x under the enemy button is kept at least 30 from either side.
            UiKit.Place(_picker.transform as RectTransform, px, top, width, height);
            if (_pickerScroll != null)
                UiKit.Place(_pickerScroll.GetComponent<RectTransform>(), 3, bandBottom, width - 6, height - bandBottom - 3);
        }

        private static void PickerRow(string label, string right, bool selected, Action onClick)
        {
            var go = new GameObject("Pick",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(UI.Image), typeof(UI.Button),
                typeof(LayoutElement), typeof(UiKit.Hover));
            go.transform.SetParent(_pickerList, false);
            var img = go.GetComponent<UI.Image>();
            // The current enemy's row starts highlighted, and hovering returns to that colour.
            var normal = selected ? UiKit.RowSelected : UiKit.RowColor;
            img.color = normal;
            img.raycastTarget = true;
            var layout = go.GetComponent<LayoutElement>();
            layout.preferredHeight = PickRowH;
            layout.minHeight = PickRowH;

            var btn = go.GetComponent<UI.Button>();
            // Colour changes are handled here, not by the button's own transition.
            btn.transition = UI.Selectable.Transition.None;
            btn.targetGraphic = img;
            btn.onClick.AddListener(() => onClick());
            go.GetComponent<UiKit.Hover>().OnHoverChanged = on =>
            {
                if (img != null) img.color = on ? UiKit.RowHover : normal;
            };

            var nameText = UiKit.Text(go.transform, "Name", label, PickFont, TextAlignmentOptions.Left, selected ? UiKit.Gold : UiKit.Body);
            var nr = nameText.rectTransform;
            // The name stops 118 short of the right edge, leaving the 104-wide tag, placed 10 in
            // from the right, a space of its own.
            nr.anchorMin = Vector2.zero; nr.anchorMax = Vector2.one; nr.offsetMin = new Vector2(10, 0); nr.offsetMax = new Vector2(-118, 0);
            var rightText = UiKit.Text(go.transform, "Tag", right, 12f, TextAlignmentOptions.Right, UiKit.Dim);
            var rr = rightText.rectTransform;
            rr.anchorMin = new Vector2(1, 0); rr.anchorMax = new Vector2(1, 1); rr.pivot = new Vector2(1, 0.5f);
            rr.anchoredPosition = new Vector2(-10, 0); rr.sizeDelta = new Vector2(104, 0);
        }

        /// <summary>A section heading in the enemy list.</summary>
        private static void PickerHeader(string title)
        {
            var go = new GameObject("Header", typeof(RectTransform), typeof(CanvasRenderer), typeof(UI.Image), typeof(LayoutElement));
            go.transform.SetParent(_pickerList, false);
            var img = go.GetComponent<UI.Image>();
            // A faint tint marks headings apart from the clickable rows.
            img.color = new Color(1f, 0.72f, 0.32f, 0.1f);
            img.raycastTarget = true;
            var layout = go.GetComponent<LayoutElement>();
            layout.preferredHeight = PickRowH;
            layout.minHeight = PickRowH;
            var text = UiKit.Text(go.transform, "Label", title, EnemyInfoFont, TextAlignmentOptions.Left, UiKit.Header);
            text.fontStyle = FontStyles.Bold;
            var rt = text.rectTransform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(8, 0); rt.offsetMax = new Vector2(-8, 0);
        }

        // ---------------------------------------------------------------- build

        /// <summary>Built the first time the tome is opened rather than at startup, so the game's own
        /// prefabs exist and a session that never opens it costs nothing. If the game's prompt is missing it
        /// is tried again on the next open; if building throws, it is not tried again.</summary>
        private static bool Build()
        {
            // A build that threw is never retried.
            if (_buildFailed) return false;
            try
            {
                // BuildInner returning false means the game's prompt was missing, and that case is
                // retried on the next open.
                if (BuildInner()) return true;
            }
            catch (Exception e)
            {
                TomeOfArmsMod.Log.LogError($"Building the Tome of Arms failed: {e}");
                _buildFailed = true;
            }
            // A half-built panel is destroyed, so the next attempt starts clean.
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            return false;
        }

        private static bool BuildInner()
        {
            // The game's text prompt supplies the stone panel, border and corner brackets, so the window
            // reads as the game's own.
            var prompt = TextInput.instance;
            if (prompt == null || prompt.m_panel == null)
            {
                TomeOfArmsMod.Log.LogWarning("The game's text prompt is not available; cannot build the Tome of Arms.");
                return false;
            }
            // The font is ensured before any text is made.
            UiKit.EnsureFont();
            _rowUis.Clear();
            // A retry after a half-built failure must not find what it built the first time round.
            _headerLabels.Clear();
            // References into a destroyed panel are dropped, so nothing below reaches into it.
            _picker = null;
            _pickerList = null;
            _pickerScroll = null;
            _search = null;
            _chips.Clear();
            GearMenu.Close();
            TryPopup.Close();
            ColumnMenu.Close();
            SourceMenu.Close();
            BoxMenu.Close();
            // The other tabs drop their own references to the old panel.
            EnemyTab.Forget();
            ArmorTab.Forget();
            _tabEnemies = _tabArmor = _tabWeapons = null;
            _headerCells.Clear();
            // Fractions must be current before headers and rows anchor to them.
            LayoutColumns(Columns);
            UiKit.Tip.Forget();   // its label and frame came down with the old panel
            // The clone shares the prompt's parent, so it sits on the same canvas. It starts
            // hidden.
            _root = UnityEngine.Object.Instantiate(prompt.m_panel, prompt.m_panel.transform.parent);
            _root.name = "TomeOfArms_Panel";
            _root.SetActive(false);
            // Layout groups and size fitters on the clone would size and arrange it themselves,
            // over the explicit sizes and positions set here.
            foreach (var lg in _root.GetComponents<LayoutGroup>()) UnityEngine.Object.Destroy(lg);
            foreach (var fitter in _root.GetComponents<ContentSizeFitter>()) UnityEngine.Object.Destroy(fitter);

            // Our own container holds everything. Of the prompt's own children only plain decoration is
            // kept, moved under it; the rest goes.
            var content = new GameObject("TomeOfArms_Content", typeof(RectTransform));
            content.transform.SetParent(_root.transform, false);
            _content = content.GetComponent<RectTransform>();
            UiKit.Stretch(_content);
            // Walking backwards keeps the remaining indexes valid as children are moved out.
            for (int i = _root.transform.childCount - 1; i >= 0; i--)
            {
                var child = _root.transform.GetChild(i);
                // The new container is skipped; it is already a child.
                if (child == content.transform) continue;
                if (!IsDecoration(child))
                    UnityEngine.Object.Destroy(child.gameObject);
                else
                {
                    child.SetParent(content.transform, false);
                    // As first sibling under the container, the decoration draws beneath
                    // everything built after it.
                    child.SetAsFirstSibling();   // border and corner brackets under the content
                    UiKit.Stretch(child.GetComponent<RectTransform>());
                }
            }

            var rt = _root.GetComponent<RectTransform>();
            // A centred pivot and anchors are what FitWindow, ClampToScreen and the drag handlers
            // assume in their half-size sums.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            // The first size. LoadPlacement and Layout then set the saved or default one.
            rt.sizeDelta = new Vector2(W, H);

            BuildEnemyBar(content.transform);
            BuildHeaders(content.transform);
            // ScrollList returns the content that rows are parented to, and hands back the
            // ScrollRect through the out parameter.
            _listContent = UiKit.ScrollList(content.transform, "List", out _scroll);
            // The empty message lives over the list, stretched with an 8-unit margin, and starts
            // hidden.
            _empty = UiKit.Text(_scroll.transform, "Empty", "You are not carrying any weapons.", 17f, TextAlignmentOptions.Center, UiKit.Dim);
            UiKit.Stretch(_empty.rectTransform, 8f);
            _empty.gameObject.SetActive(false);

            // The other tabs are built into the same content, hidden with the weapon table's pieces rather
            // than becoming second windows.
            EnemyTab.Build(content.transform);
            // Built after the weapon table, so their pieces are later siblings in the same
            // container.
            ArmorTab.Build(content.transform);

            // The prompt's Localize components would translate our texts over; they go.
            foreach (var loc in _root.GetComponentsInChildren<Localize>(true)) UnityEngine.Object.Destroy(loc);

            // Drag the grip at the bottom right to resize.
            var grip = new GameObject("Grip",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(UI.Image), typeof(UiKit.DragHandle));
            grip.transform.SetParent(content.transform, false);
            _grip = grip.GetComponent<RectTransform>();
            var gimg = grip.GetComponent<UI.Image>();
            gimg.sprite = UiKit.Grip();
            // The grip's sprite is tinted so it reads against the panel.
            gimg.color = new Color(1f, 0.85f, 0.45f, 0.75f);
            gimg.raycastTarget = true;
            var handle = grip.GetComponent<UiKit.DragHandle>();
            handle.OnDrag = OnGripDrag;
            // OnEnd saves the placement when a drag ends, so a resize is stored without waiting
            // for Close.
            handle.OnEnd = SavePlacement;

            // A strip along the top, under the tabs and buttons laid down after it: dragging it moves the window.
            var movegrip = new GameObject("Mover",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(UI.Image), typeof(UiKit.DragHandle));
            movegrip.transform.SetParent(content.transform, false);
            _mover = movegrip.GetComponent<RectTransform>();
            var mimg = movegrip.GetComponent<UI.Image>();
            // Fully transparent but a raycast target, so it takes drags anywhere along the top.
            mimg.color = new Color(0, 0, 0, 0);
            mimg.raycastTarget = true;
            var mhandle = movegrip.GetComponent<UiKit.DragHandle>();
            mhandle.OnDrag = OnMoveDrag;
            mhandle.OnEnd = SavePlacement;

            // The tabs and corner buttons come after the mover, so they are later siblings and
            // take clicks first where they overlap it.
            _tabWeapons = BuildTab(content.transform, "Weapons", Tab.Weapons);
            _tabArmor = BuildTab(content.transform, "Armor", Tab.Armor);
            _tabEnemies = BuildTab(content.transform, "Enemies", Tab.Enemies);
            BuildPauseToggle(content.transform);
            BuildGearButton(content.transform);
            BuildCloseX(content.transform);
            // The enemy list is built last and starts hidden. OpenPicker later raises it over
            // everything.
            BuildPicker(content.transform);

            // Run again now that _root exists, so the saved position is applied as well as the
            // size.
            LoadPlacement();
            ShowTab();
            Layout();
            return true;
        }

        /// <summary>Whether a child of the prompt is plain decoration: graphics with no text and no control
        /// anywhere under it.</summary>
        private static bool IsDecoration(Transform child)
        {
            // Anything with text or a control under it is dropped.
            if (child.GetComponentInChildren<TMP_Text>(true) != null) return false;
            if (child.GetComponentInChildren<UI.Selectable>(true) != null) return false;
            // What is left must draw something and be a UI element.
            return child.GetComponentInChildren<UI.Graphic>(true) != null
                && child.GetComponent<RectTransform>() != null;
        }

        private static void BuildEnemyBar(Transform parent)
        {
            // The enemy box: a button showing what is picked, which opens the enemy list.
            _enemyButton = new GameObject("EnemyButton",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(UI.Image), typeof(UI.Button), typeof(UiKit.Hover));
            _enemyButton.transform.SetParent(parent, false);
            var img = _enemyButton.GetComponent<UI.Image>();
            // Boxes start in the idle colour and brighten while hovered.
            img.color = ButtonOff;
            img.raycastTarget = true;
            // A light edge, so the box reads as raised.
            var bevel = _enemyButton.AddComponent<UI.Outline>();
            bevel.effectColor = new Color(0.75f, 0.62f, 0.40f, 0.55f);
            // A one-unit edge offset down and to the right.
            bevel.effectDistance = new Vector2(1f, -1f);
            var btn = _enemyButton.GetComponent<UI.Button>();
            btn.transition = UI.Selectable.Transition.None;
            btn.targetGraphic = img;
            // The enemy box toggles the enemy list. Update closes the list on clicks elsewhere.
            btn.onClick.AddListener(TogglePicker);
            _enemyHover = _enemyButton.GetComponent<UiKit.Hover>();
            _enemyHover.OnHoverChanged = on => { if (img != null) img.color = on ? ButtonHot : ButtonOff; };

            _enemyLabel = UiKit.Text(_enemyButton.transform, "Label", "", CellFont, TextAlignmentOptions.Left, UiKit.Gold);
            var lr = _enemyLabel.rectTransform;
            lr.anchorMin = Vector2.zero; lr.anchorMax = Vector2.one;
            // The label leaves 26 on the right for the arrow, which is 18 wide and 6 in from the
            // edge.
            lr.offsetMin = new Vector2(10, 0); lr.offsetMax = new Vector2(-26, 0);
            var arrow = UiKit.Text(_enemyButton.transform, "Arrow", "▼", TabPad, TextAlignmentOptions.Center, UiKit.Dim);
            var ar = arrow.rectTransform;
            ar.anchorMin = new Vector2(1, 0); ar.anchorMax = new Vector2(1, 1); ar.pivot = new Vector2(1, 0.5f);
            ar.anchoredPosition = new Vector2(-6, 0); ar.sizeDelta = new Vector2(18, 0);

            // Each caption sits directly beside the box it names.
            _enemyInfo = UiKit.Text(parent, "EnemyInfo", "", EnemyInfoFont, TextAlignmentOptions.Left, UiKit.Body);
            // The captions' widths are measured by CaptionWidth, and the boxes follow right behind
            // them.
            _sourceCaption = UiKit.Text(parent, "WeaponsCaption", "Weapons:", 15f, TextAlignmentOptions.Left, UiKit.Dim);
            _enemyCaption = UiKit.Text(parent, "EnemyCaption", "Enemy:", 15f, TextAlignmentOptions.Left, UiKit.Dim);
            _skillCaption = UiKit.Text(parent, "SkillCaption", "Skill:", 15f, TextAlignmentOptions.Left, UiKit.Dim);

            // The skill box: each weapon at your own level, or every weapon at one level.
            _skillButton = BoxMenu.MakeBox(parent, "SkillButton", ToggleSkillMenu, out _skillLabel);

            // The weapons box: which weapons the table lists.
            _sourceButton = new GameObject("SourceButton",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(UI.Image), typeof(UiKit.Hover));
            _sourceButton.transform.SetParent(parent, false);
            var simg = _sourceButton.GetComponent<UI.Image>();
            simg.color = ButtonOff;
            simg.raycastTarget = true;
            var sbevel = _sourceButton.AddComponent<UI.Outline>();
            sbevel.effectColor = new Color(0.75f, 0.62f, 0.40f, 0.55f);
            sbevel.effectDistance = new Vector2(1f, -1f);
            var sHover = _sourceButton.GetComponent<UiKit.Hover>();
            sHover.OnHoverChanged = on => { if (simg != null) simg.color = on ? ButtonHot : ButtonOff; };
            // Other menus close first. The source menu opens under the box at 84 down; after a
            // change, the list scrolls to its top and refreshes.
            sHover.OnLeftClick = () =>
            {
                ClosePicker(); GearMenu.Close(); TryPopup.Close(); ColumnMenu.Close(); UiKit.Tip.Hide();
                var r = _sourceButton.transform as RectTransform;
                SourceMenu.Toggle(_content, r.anchoredPosition.x, 84,
                    () => { if (_scroll != null) _scroll.verticalNormalizedPosition = 1f; Refresh(); });
            };

            _sourceLabel = UiKit.Text(_sourceButton.transform, "Label", "", CellFont, TextAlignmentOptions.Left, UiKit.Gold);
            var slr = _sourceLabel.rectTransform;
            slr.anchorMin = Vector2.zero; slr.anchorMax = Vector2.one;
            slr.offsetMin = new Vector2(10, 0); slr.offsetMax = new Vector2(-26, 0);
            var sarrow = UiKit.Text(_sourceButton.transform, "Arrow", "▼", TabPad, TextAlignmentOptions.Center, UiKit.Dim);
            var sar = sarrow.rectTransform;
            sar.anchorMin = new Vector2(1, 0); sar.anchorMax = new Vector2(1, 1); sar.pivot = new Vector2(1, 0.5f);
            sar.anchoredPosition = new Vector2(-6, 0); sar.sizeDelta = new Vector2(18, 0);
        }

        private static void BuildHeaders(Transform parent)
        {
            // One clickable cell per column: a click sorts by it, hovering shows what it means.
            var row = new GameObject("Headers", typeof(RectTransform));
            // The header row is placed by SyncHeader each frame; its cells are anchored within it.
            row.transform.SetParent(parent, false);
            _headerRow = row.GetComponent<RectTransform>();
            foreach (var col in Columns)
            {
                var go = new GameObject("H_" + col.Key,
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(UI.Image), typeof(UI.Button), typeof(UiKit.Hover));
                go.transform.SetParent(row.transform, false);
                var img = go.GetComponent<UI.Image>();
                var normal = new Color(1, 1, 1, 0.04f);
                var hot = new Color(1, 1, 1, 0.14f);
                img.color = normal;
                img.raycastTarget = true;
                var btn = go.GetComponent<UI.Button>();
                btn.transition = UI.Selectable.Transition.None;
                btn.targetGraphic = img;
                btn.onClick.AddListener(() => OnHeaderClicked(col));
                var rt = go.GetComponent<RectTransform>();
                // A pixel clear on each side, so neighbouring header cells read apart.
                rt.anchorMin = new Vector2(col.Start, 0); rt.anchorMax = new Vector2(col.End, 1);
                // One unit clear on each side, matching ColumnsChanged and FitColumns when they
                // re-anchor.
                rt.offsetMin = new Vector2(1, 0); rt.offsetMax = new Vector2(-1, 0);
                // Hidden columns still get a header cell, so indexes stay aligned with Columns.
                if (!col.Shown) go.SetActive(false);
                _headerCells.Add(rt);
                var hover = go.GetComponent<UiKit.Hover>();
                hover.OnHoverChanged = on =>
                {
                    if (img != null) img.color = on ? hot : normal;
                    // Hidden while the column menu is open.
                    if (on && !ColumnMenu.IsOpen) UiKit.Tip.Show(TipParent(), col.Tip); else UiKit.Tip.Hide();
                };
                // A right-click opens the column menu.
                hover.OnRightClick = () =>
                {
                    // Other menus close before the column menu opens against the content.
                    ClosePicker(); GearMenu.Close(); TryPopup.Close(); SourceMenu.Close();
                    UiKit.Tip.Hide();
                    ColumnMenu.Open(_content);
                };
                var label = UiKit.Text(go.transform, "Label", col.Header, 15f,
                    col.Left ? TextAlignmentOptions.Left : TextAlignmentOptions.Right, UiKit.Header);
                var lrt = label.rectTransform;
                lrt.anchorMin = Vector2.zero; lrt.anchorMax = Vector2.one;
                // The label is inset 5 on each side within its cell.
                lrt.offsetMin = new Vector2(5, 0); lrt.offsetMax = new Vector2(-5, 0);
                _headerLabels.Add(label);
            }

        }

        private static void BuildPicker(Transform parent)
        {
            _picker = new GameObject("EnemyPicker", typeof(RectTransform), typeof(CanvasRenderer), typeof(UI.Image));
            _picker.transform.SetParent(parent, false);
            var img = _picker.GetComponent<UI.Image>();
            img.color = new Color(0.06f, 0.045f, 0.03f, 0.98f);
            // The list's own background stops clicks falling through to the table.
            img.raycastTarget = true;     // a click on the list's own background should not fall through to the table
            var outline = _picker.AddComponent<UI.Outline>();
            outline.effectColor = new Color(0.75f, 0.62f, 0.40f, 0.9f);
            // The same edge as the boxes, but stronger.
            outline.effectDistance = new Vector2(1f, -1f);

            // Every keystroke filters the list again, and Enter picks the first match.
            _search = UiKit.InputField(_picker.transform, "Search", "Search enemies...", 40,
                s => OnSearch(s), s => OnSearchSubmit(s));
            // A chip for every biome, plus All and Bosses.
            _chips.Clear();
            // All has the empty key. Each biome name from Bestiary.BiomeNames becomes its own key,
            // and Bosses is a key passed to Bestiary.InBiome like the rest.
            MakeChip("", "All");
            foreach (var kv in Bestiary.BiomeNames)
                MakeChip(kv.Value, kv.Value);
            MakeChip("Bosses", "Bosses");

            // The enemy rows sit in their own scroll list inside the picker, one unit apart.
            _pickerList = UiKit.ScrollList(_picker.transform, "List", out _pickerScroll);
            _pickerList.GetComponent<UI.VerticalLayoutGroup>().spacing = 1;

            // The list starts hidden; OpenPicker shows it.
            _picker.SetActive(false);
        }

        private static void MakeChip(string key, string label)
        {
            var go = new GameObject("Chip_" + label,
                typeof(RectTransform), typeof(CanvasRenderer), typeof(UI.Image), typeof(UiKit.Hover));
            go.transform.SetParent(_picker.transform, false);
            var img = go.GetComponent<UI.Image>();
            img.color = ButtonOff;
            img.raycastTarget = true;
            var text = UiKit.Text(go.transform, "Label", label, 14f, TextAlignmentOptions.Center, UiKit.Dim);
            UiKit.Stretch(text.rectTransform);
            // The key is captured by the click handler below and compared in BiomeChoice and
            // PaintChips.
            var chip = new Chip { Key = key, Go = go, Bg = img, Label = text };
            var hover = go.GetComponent<UiKit.Hover>();
            // A left-click saves the band and refills the list.
            hover.OnLeftClick = () => OnChip(key);
            // The background is painted again, not matched: PaintChips restores the chip that is the
            // current selection, so a hover cannot leave it looking unselected.
            hover.OnHoverChanged = on =>
            {
                if (img == null) return;
                // Any hover lights the chip; leaving lets PaintChips decide its colour again.
                if (on) img.color = ButtonHot;
                else PaintChips();
            };
            _chips.Add(chip);
        }

        private static void BuildGearButton(Transform parent)
        {
            _gearButton = new GameObject("Gear",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(UI.Image), typeof(UiKit.Hover));
            _gearButton.transform.SetParent(parent, false);
            var rt = _gearButton.transform as RectTransform;
            // Pinned by its top-right corner to the window's top-right corner.
            rt.anchorMax = rt.anchorMin = new Vector2(1, 1); rt.pivot = new Vector2(1, 1);
            rt.anchoredPosition = new Vector2(CornerEdge - CornerPitch, CornerTop);   // one place in from the cross
            rt.sizeDelta = new Vector2(CornerSize, CornerSize);
            var img = _gearButton.GetComponent<UI.Image>();
            img.sprite = UiKit.Gear();
            // The gear shares the idle grey of the cross and the pause toggle, and goes gold while
            // hovered.
            img.color = PauseOff;
            img.raycastTarget = true;
            var hover = _gearButton.GetComponent<UiKit.Hover>();
            hover.OnHoverChanged = on => { if (img != null) img.color = on ? UiKit.Gold : PauseOff; };
            hover.OnLeftClick = () =>
            {
                ClosePicker();
                UiKit.Tip.Hide();
                // The gear menu opens against the content at the corner edge, 41 down, below the
                // row of corner buttons.
                GearMenu.Toggle(_content, CornerEdge, -41f);   // under the button that opened it
            };
        }

        private static void BuildCloseX(Transform parent)
        {
            _closeX = new GameObject("Close",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(UI.Image), typeof(UI.Button), typeof(UiKit.Hover));
            _closeX.transform.SetParent(parent, false);
            var rt = _closeX.transform as RectTransform;
            rt.anchorMax = rt.anchorMin = new Vector2(1, 1);
            rt.pivot = new Vector2(1, 1);
            rt.anchoredPosition = new Vector2(CornerEdge, CornerTop);
            rt.sizeDelta = new Vector2(CornerSize, CornerSize);
            var img = _closeX.GetComponent<UI.Image>();
            // Only the two bars below are visible.
            img.color = new Color(1, 1, 1, 0);     // invisible; it is only there to take the click
            img.raycastTarget = true;

            // The cross: two grey bars turned either way, red while hovered.
            var left = UiKit.Bar(_closeX.transform, new Vector2(19, 3), Vector2.zero, 45);
            var right = UiKit.Bar(_closeX.transform, new Vector2(19, 3), Vector2.zero, -45);
            // Both bars start in the same idle grey as the pause toggle when it is off.
            left.color = right.color = PauseOff;

            var btn = _closeX.GetComponent<UI.Button>();
            btn.transition = UI.Selectable.Transition.None;
            btn.targetGraphic = img;
            // A click closes the whole window, saving placement as Close does.
            btn.onClick.AddListener(Close);
            _closeX.GetComponent<UiKit.Hover>().OnHoverChanged = on =>
            {
                // While hovered, the cross takes the refused-pause colour.
                left.color = right.color = on ? PauseRefused : PauseOff;
            };
        }

        private static void BuildPauseToggle(Transform parent)
        {
            _pauseToggle = new GameObject("PauseToggle",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(UI.Image), typeof(UI.Button), typeof(UiKit.Hover));
            _pauseToggle.transform.SetParent(parent, false);
            var rt = _pauseToggle.transform as RectTransform;
            rt.anchorMax = rt.anchorMin = new Vector2(1, 1);
            rt.pivot = new Vector2(1, 1);
            // Two pitches in from the cross, past the gear.
            rt.anchoredPosition = new Vector2(CornerEdge - 2 * CornerPitch, CornerTop);
            rt.sizeDelta = new Vector2(CornerSize, CornerSize);
            var img = _pauseToggle.GetComponent<UI.Image>();
            img.color = new Color(1, 1, 1, 0);
            img.raycastTarget = true;

            // A pause glyph of two bars, with a slash over it when a pause was asked for and refused.
            _pauseLeft = UiKit.Bar(_pauseToggle.transform, new Vector2(5, 15), new Vector2(-4, 0), 0);
            // Two upright bars, 5 by 15, 4 either side of the centre.
            _pauseRight = UiKit.Bar(_pauseToggle.transform, new Vector2(5, 15), new Vector2(4, 0), 0);
            _pauseSlash = UiKit.Bar(_pauseToggle.transform, new Vector2(25, 3), Vector2.zero, 45);
            // The slash shows only in the refused state, set by PaintPauseToggle.
            _pauseSlash.gameObject.SetActive(false);

            var btn = _pauseToggle.GetComponent<UI.Button>();
            btn.transition = UI.Selectable.Transition.None;
            btn.targetGraphic = img;
            btn.onClick.AddListener(() =>
            {
                // Flips the saved setting, then asks TomePause to act on it and repaints.
                TomeOfArmsMod.PauseWhileOpen.Value = !TomeOfArmsMod.PauseWhileOpen.Value;
                TomePause.Refresh();
                PaintPauseToggle();
            });
            _pauseToggle.GetComponent<UiKit.Hover>().OnHoverChanged = on =>
            {
                // The tip is worked out at hover time, so it reflects the current pause state.
                if (on) UiKit.Tip.Show(TipParent(), PauseTip());
                else UiKit.Tip.Hide();
            };
        }

        private static string PauseTip()
        {
            // Three states: off, paused, or asked for but not granted.
            if (!TomeOfArmsMod.PauseWhileOpen.Value) return "Pause the game while the tome is open: off.";
            return TomePause.Paused ? "The game is paused while the tome is open."
                                    : "A pause was asked for and refused. With other players on, that takes Pause My Server.";
        }

        private static readonly Color PauseOff      = new(0.60f, 0.60f, 0.60f, 0.85f);
        private static readonly Color PausePaused   = new(1.00f, 0.63f, 0.24f, 1.00f);
        private static readonly Color PauseRefused  = new(1.00f, 0.45f, 0.40f, 1.00f);

        private static void PaintPauseToggle()
        {
            if (_pauseToggle == null || _pauseLeft == null) return;
            // wanted is the setting; TomePause.Paused is whether the pause actually holds.
            bool wanted = TomeOfArmsMod.PauseWhileOpen.Value;
            bool refused = false;
            Color c;
            if (!wanted) c = PauseOff;
            else if (TomePause.Paused) c = PausePaused;
            else { c = PauseRefused; refused = true; }
            // All three bars share the state's colour. The slash is visible only in the refused
            // state.
            _pauseLeft.color = _pauseRight.color = _pauseSlash.color = c;
            if (_pauseSlash.gameObject.activeSelf != refused) _pauseSlash.gameObject.SetActive(refused);
        }

        private static void Layout()
        {
            if (_root == null) return;
            // The panel takes the size held in _w and _h.
            _root.GetComponent<RectTransform>().sizeDelta = new Vector2(_w, _h);
            // The width inside the side padding. The enemy box takes 24% of it, within 180 and
            // 300: a 1160-wide window has 1100 inside, giving 264.
            float inW = _w - SidePad * 2;

            // The tabs, left to right.
            float x = SidePad;
            // Each PlaceTab returns where the next tab starts.
            x = PlaceTab(_tabWeapons, x);
            x = PlaceTab(_tabArmor, x);
            PlaceTab(_tabEnemies, x);
            // The other tabs lay themselves out for the same size.
            EnemyTab.Layout(_w, _h);
            ArmorTab.Layout(_w, _h);

            // The enemy box takes about a quarter of the width, within limits.
            float enemyBoxW = Mathf.Clamp(inW * 0.24f, 180, EnemyBoxMax);
            float sourceCaptionW = CaptionWidth(_sourceCaption);
            float enemyCaptionW = CaptionWidth(_enemyCaption);

            // Weapons, Skill and Enemy boxes on one line, each after its caption.
            float bx = SidePad;
            // The Weapons caption, then its box, then the Skill caption and box, each pair
            // advancing bx by its width, a caption gap and a box gap.
            UiKit.Place(_sourceCaption.rectTransform, bx, BarY, sourceCaptionW, BarH);
            bx += sourceCaptionW + CaptionGap;
            UiKit.Place(_sourceButton.transform as RectTransform, bx, BarY, SourceBoxW, BarH);
            bx += SourceBoxW + BoxGap;
            float skillCaptionW = CaptionWidth(_skillCaption);
            UiKit.Place(_skillCaption.rectTransform, bx, BarY, skillCaptionW, BarH);
            bx += skillCaptionW + CaptionGap;
            UiKit.Place(_skillButton.transform as RectTransform, bx, BarY, SkillBoxW, BarH);
            bx += SkillBoxW + BoxGap;
            // On the Armor tab the Weapons and Skill boxes are hidden, and the enemy caption
            // starts where ArmorTab's own part of the bar ends.
            if (_tab == Tab.Armor) bx = ArmorTab.BarEnd;
            UiKit.Place(_enemyCaption.rectTransform, bx, BarY, enemyCaptionW, BarH);
            bx += enemyCaptionW + CaptionGap;
            UiKit.Place(_enemyButton.GetComponent<RectTransform>(), bx, BarY, enemyBoxW, BarH);
            bx += enemyBoxW + BoxGap;
            // The description takes the rest of the line, at least 40 wide, from 47 down and 42
            // high, a little taller than the bar.
            UiKit.Place(_enemyInfo.rectTransform, bx, 47f, Mathf.Max(40, _w - SidePad - bx), 42);
            // The Armor tab's note goes where the enemy description would be.
            ArmorTab.PlaceNote(bx, _w);

            // The list fills from ListTop to BottomPad above the bottom, and is never under 60
            // high.
            UiKit.Place(_scroll.GetComponent<RectTransform>(), SidePad, ListTop, inW, Mathf.Max(60, _h - ListTop - BottomPad));
            SyncHeader();
            // The move strip covers the top 50 units, across the full width.
            UiKit.Place(_mover, 0, 0, _w, 50);
            _grip.anchorMin = _grip.anchorMax = new Vector2(1, 0); _grip.pivot = new Vector2(1, 0);
            // The grip sits 5 in from the bottom-right corner and is 18 square.
            _grip.anchoredPosition = new Vector2(-5, 5);
            _grip.sizeDelta = new Vector2(18, 18);

            // An open enemy list follows the window's new size.
            if (PickerOpen) PlacePicker();
        }

        private static void OnGripDrag(Vector2 screenDelta)
        {
            if (_root == null) return;
            // Screen pixels are divided by the canvas scale to get canvas units.
            float scale = CanvasScale();
            float newW = Mathf.Clamp(_w + screenDelta.x / scale, MinW, MaxW);
            // Screen y grows upward, so dragging down, a negative y, makes the window taller.
            float newH = Mathf.Clamp(_h - screenDelta.y / scale, MinH, MaxH);
            // Shifting the centre by half the change keeps the top-left corner fixed while the
            // bottom-right follows the pointer.
            _root.GetComponent<RectTransform>().anchoredPosition += new Vector2((newW - _w) / 2, -(newH - _h) / 2);
            // A real change on an axis turns that axis's auto-fit off, so the next refresh keeps
            // the dragged size.
            if (Mathf.Abs(newW - _w) > .01f && TomeOfArmsMod.AutoWidth.Value) TomeOfArmsMod.AutoWidth.Value = false;
            if (Mathf.Abs(newH - _h) > .01f && TomeOfArmsMod.AutoHeight.Value) TomeOfArmsMod.AutoHeight.Value = false;
            _w = newW; _h = newH;
            Layout();
        }

        /// <summary>Dragging the strip along the top moves the window, kept on screen.</summary>
        private static void OnMoveDrag(Vector2 screenDelta)
        {
            if (_root == null) return;
            var rt = _root.GetComponent<RectTransform>();
            // The move is in canvas units, then clamped to the parent.
            rt.anchoredPosition += screenDelta / CanvasScale();
            ClampToScreen(rt);
        }

        private static float CanvasScale()
        {
            var canvas = _root != null ? _root.GetComponentInParent<Canvas>() : null;
            // The root canvas's scale factor converts screen pixels to canvas units.
            float scale = canvas != null ? canvas.rootCanvas.scaleFactor : 1f;
            // A zero, negative or missing scale counts as 1, so the drag code never divides by
            // zero.
            return scale > 0 ? scale : 1f;
        }

        private static void ClampToScreen(RectTransform rt)
        {
            if (rt.parent is not RectTransform parent) return;
            // Only the centre is kept within the parent, so up to half the window can sit past an
            // edge.
            float halfW = parent.rect.width / 2, halfH = parent.rect.height / 2;
            var p = rt.anchoredPosition;
            p.x = Mathf.Clamp(p.x, -halfW, halfW);
            p.y = Mathf.Clamp(p.y, -halfH, halfH);
            rt.anchoredPosition = p;
        }

        // ---------------------------------------------------------------- placement

        // The saved size and position, or the defaults; the size is kept within the window's limits.
        private static void LoadPlacement()
        {
            // Defaults first, so an unreadable saved size leaves 1160 by 460.
            _w = W; _h = H;
            if (UiKit.TryPair(TomeOfArmsMod.PanelSize.Value, out float sw, out float sh))
            {
                _w = Mathf.Clamp(sw, MinW, MaxW);
                _h = Mathf.Clamp(sh, MinH, MaxH);
            }
            // The size is kept even before the panel exists; the position needs its RectTransform.
            if (_root == null) return;
            var rt = _root.GetComponent<RectTransform>();
            rt.anchoredPosition = UiKit.TryPair(TomeOfArmsMod.PanelPosition.Value, out float x, out float y)
                ? new Vector2(x, y) : Vector2.zero;
            ClampToScreen(rt);
        }

        private static void SavePlacement()
        {
            if (_root == null) return;
            // Size and position are saved as pairs that LoadPlacement reads back through
            // UiKit.TryPair.
            TomeOfArmsMod.PanelSize.Value = UiKit.Pair(_w, _h);
            var p = _root.GetComponent<RectTransform>().anchoredPosition;
            TomeOfArmsMod.PanelPosition.Value = UiKit.Pair(p.x, p.y);
        }
    }
}
