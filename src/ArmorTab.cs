/*
 * Builds and runs the Armor tab of the reference panel: a caption, a box whose menu picks which
 * armor to list, a one-line note, and a grid of ArmorRow entries. Build creates these pieces under
 * the panel and hides them. Layout and PlaceNote position them. Refresh fills the grid through
 * Wardrobe, writes the note and asks TomePanel to fit the window. The choice made in the box is
 * stored in TomeOfArmsMod.ArmorList, so Pick only saves it and asks for a refresh, and Shown reads
 * it back each time. Every entry point returns early until Build has run.
 */
using System;
using System.Text;
using TMPro;
using UnityEngine;

namespace TomeOfArms
{
    /// The Armor tab, and the one wardrobe in it.
    internal static class ArmorTab
    {
        /// The list box.
        private const float BoxW = 170f;

        /// The width of the menu the box opens.
        private const float MenuW = 220f;

        /// Between the caption and its box.
        private const float CaptionGap = 6f;

        /// The gap between this bar's trailing bits and the enemy
        /// bar's caption at `BarEnd`.
        private const float BoxGap = 14f;

        // The colours of a figure that is better or worse.
        private static readonly Color Better = new Color(0.55f, 0.85f, 0.55f);
        private static readonly Color Worse  = new Color(0.95f, 0.55f, 0.55f);

        /// <summary>
        /// Build sets these handles and Forget clears them. The public methods test _caption or
        /// _grid for null first, so a call made before Build, or after Forget, does nothing.
        /// </summary>
        private static Grid<ArmorRow>                 _grid;
        private static TextMeshProUGUI               _caption;
        private static TextMeshProUGUI               _label;
        private static TextMeshProUGUI               _note;
        private static GameObject                    _button;
        private static readonly Grid<ArmorRow>.Col[] Cols =
        {
            new Grid<ArmorRow>.Col
            {
                Key = "Item", Header = "Item", Left = true, Weight = 20f,
                Tip = "Each armor piece, shield and accessory, a row for each level. Gold is what you wear; dimmed is not in your inventory. Hover a row for all it does.",
                Text = r => r.Name, Tint = r => r.Worn ? UiKit.Gold : r.Origin == WeaponOrigin.Carried ? UiKit.Body : UiKit.Dim
            },
            new Grid<ArmorRow>.Col
            {
                Key = "Slot", Header = "Slot", Left = true, Weight = 9f,
                Tip = "Where it is worn.",
                Text = r => r.SlotName, Sort = r => (float)r.Slot
            },
            new Grid<ArmorRow>.Col
            {
                Key = "Taken", Header = "Taken", Weight = 8f,
                Tip = "What the enemy you picked does to you with its hardest hit, at no stars, with this on in place of what you wear in its slot. A shield is measured blocking. Green is less than you take now, red more.",
                Text = r => r.Taken < 0f ? "-" : Arsenal.Number(r.Taken), Sort = r => r.Taken,
                Tint = r => r.Compare < 0 ? Better : r.Compare > 0 ? Worse : UiKit.Body
            },
            new Grid<ArmorRow>.Col
            {
                Key = "Armor", HighFirst = true, Header = "Armor", Weight = 7f,
                Tip = "The armor it gives at its level. Only helmets, chests, legs and capes have any.",
                Text = r => r.Armor > 0f ? Arsenal.Number(r.Armor) : "-", Sort = r => r.Armor
            },
            new Grid<ArmorRow>.Col
            {
                Key = "Block", HighFirst = true, Header = "Block", Weight = 7f,
                Tip = "A shield's block armor at its level and your Blocking skill: how much of a hit it stops.",
                Text = r => r.Block > 0f ? Arsenal.Number(r.Block) : "-", Sort = r => r.Block
            },
            new Grid<ArmorRow>.Col
            {
                Key = "Parry", HighFirst = true, Header = "Parry", Weight = 9f,
                Tip = "Block armor on a parry, a block raised just before the hit lands: Block times the shield's parry bonus, shown in brackets.",
                Text = r => r.Parry > 0f ? Arsenal.Number(r.Parry) + " (×" + Arsenal.Number(r.ParryBonus) + ")" : "-", Sort = r => r.Parry
            },
            new Grid<ArmorRow>.Col
            {
                Key = "Weight", Header = "Weight", Weight = 7f,
                Tip = "What it weighs.",
                Text = r => Arsenal.Number(r.Weight), Sort = r => r.Weight
            },
            new Grid<ArmorRow>.Col
            {
                Key = "Move", HighFirst = true, Header = "Move", Weight = 7f,
                Tip = "What it does to your movement speed while worn.",
                Text = r => Wardrobe.Percent(r.Move), Sort = r => r.Move
            },
            new Grid<ArmorRow>.Col
            {
                Key = "Count", HighFirst = true, Header = "Count", Weight = 6f,
                Tip = "How many of it at this level are listed: in your inventory and, when shown, in chests nearby.",
                Text = r => r.Count.ToString(), Sort = r => r.Count
            },
            new Grid<ArmorRow>.Col
            {
                Key = "Resists", Header = "Resists", Left = true, Weight = 12f,
                Tip = "Damage types it makes you resist, with the multiple where it is not one half.",
                Text = r => r.Resists
            },
            new Grid<ArmorRow>.Col
            {
                Key = "Weak", Header = "Weak To", Left = true, Weight = 12f,
                Tip = "Damage types it makes you weak to, with the multiple where it is not half again.",
                Text = r => r.Weak
            },
            new Grid<ArmorRow>.Col
            {
                Key = "Effect", Header = "Effect", Left = true, Weight = 20f,
                Tip = "The effect it brings when worn, the one its set adds, and its eitr regen. Hover a row for what they do.",
                Text = r => r.Effect
            }
        };

        /// Where this tab's caption and box end, with the gap after
        /// them.
        internal static float BarEnd { get; private set; }

        /// How often the tab refreshes: every half a second like the
        /// rest of the panel, every two against more than 40 rows.
        internal static float RefreshEvery => _grid != null && _grid.Rows.Count > 40 ? 2f : 0.5f;

        /// Called when the panel is rebuilt, since everything here was
        /// just destroyed with the skin.
        internal static void Forget()
        {
            _grid = null;
            _caption = null;
            _label = null;
            _note = null;
            _button = null;
        }

        internal static void Build(Transform parent)
        {
            // Drops any handles left from an earlier build before the new objects are made.
            Forget();

            _caption = UiKit.Text(parent, "ArmorCaption", "Armor:", 15f, TextAlignmentOptions.Left, UiKit.Dim);

            // MakeBox hands back the box's label through the out parameter, and Refresh later
            // writes the current choice into it. ToggleMenu runs on each click of the box.
            _button = BoxMenu.MakeBox(parent, "ArmorButton", ToggleMenu, out _label);
            _note = UiKit.Text(parent, "ArmorNote", "", 15f, TextAlignmentOptions.Left, UiKit.Body);

            // The grid starts from the saved sort column and direction. It is quiet while the
            // box's menu or the panel's enemy list is open.
            _grid = new Grid<ArmorRow>("Armor", Cols, TomeOfArmsMod.ArmorSortColumn, TomeOfArmsMod.ArmorSortDescending, 1)
            {
                Name    = r => r.Name,
                RowTip  = r => r.Tip,
                Icon    = r => r.Icon,
                Quiet   = () => BoxMenu.IsOpen || TomePanel.EnemyListOpen,
            };
            _grid.Build(parent, "You are not carrying any armor.");
            // Everything starts hidden until Show(true) is called.
            Show(false);
        }

        internal static void Show(bool on)
        {
            // Nothing has been built yet, so there is nothing to show or hide.
            if (_caption == null) return;

            // Hiding the tab closes the menu its box opened.
            if (!on && BoxMenu.OpenFrom(_button))
                BoxMenu.Close();

            _caption.gameObject.SetActive(on);
            _button.SetActive(on);
            _note.gameObject.SetActive(on);
            _grid.Show(on);
        }

        internal static void ScrollToTop()
        {
            if (_grid != null) _grid.ScrollToTop();
        }

        internal static void SyncHeader()
        {
            if (_grid != null) _grid.SyncHeader();
        }

        /// The caption's measured width, or 56 while it is hidden.
        private static float CaptionWidth()
        {
            if (_caption == null) return 0f;

            // While the caption is inactive, its width is taken as 56 instead of being measured.
            if (!_caption.gameObject.activeInHierarchy) return 56f;

            // Rounds the text's preferred width up and adds 2, so a measured 41.3 gives 44.
            return Mathf.Ceil(_caption.GetPreferredValues(_caption.text, 0f, 0f).x) + 2f;
        }

        /// The caption and its box, then the grid.
        internal static void Layout(float w, float h)
        {
            if (_caption == null) return;

            float at = TomePanel.SidePad;

            float wide = CaptionWidth();
            UiKit.Place(_caption.rectTransform, at, TomePanel.BarY, wide, TomePanel.BarH);
            at += wide + CaptionGap;

            UiKit.Place((RectTransform)_button.transform, at, TomePanel.BarY, BoxW, TomePanel.BarH);
            // With a caption 44 wide, the box starts at 30 + 44 + 6 = 80, and BarEnd is 80 + 170 +
            // 14 = 264.
            BarEnd = at + BoxW + BoxGap;

            _grid.Place(w, h);
        }

        /// `at` is where the bar's trailing bits start,
        /// past wherever the enemy's box ended for the panel's width.
        internal static void PlaceNote(float at, float w)
        {
            if (_note == null) return;

            // The width is what is left of w after a right margin of 30, and never less than 40.
            // With w = 600, at = 400 gives 170, while at = 580 gives 40.
            UiKit.Place(_note.rectTransform, at, TomePanel.BarY, Mathf.Max(40f, w - TomePanel.SidePad - at), TomePanel.BarH);
        }

        /// What the box calls it.
        private static string Shown()
        {
            // Tries a kind name first, then "Nearby" and "All" ignoring case, and treats anything
            // else as "Carried". It always returns the exact spelling, so the plain == comparisons
            // in Refresh and ToggleMenu match.
            string saved = TomeOfArmsMod.ArmorList.Value ?? "";

            Wardrobe.Kind kind = Wardrobe.FindKind(saved);
            if (kind != null) return kind.Name;

            if (string.Equals(saved, "Nearby", StringComparison.OrdinalIgnoreCase))
                return "Nearby";

            if (string.Equals(saved, "All", StringComparison.OrdinalIgnoreCase))
                return "All";

            return "Carried";
        }

        /// Collects the rows for what the box shows, renders them and
        /// fits the window round them.
        internal static void Refresh(Player player, Foe foe)
        {
            // Only the player is required; foe may be null and is passed on as it is.
            if (_caption == null || player == null) return;

            string shown = Shown();

            // Collect refills the grid's own row list for the chosen list.
            Wardrobe.Collect(player, foe, _grid.Rows, shown);

            _label.text = shown;
            // Note reads Wardrobe's worn-armor and hardest-hit figures, so it is built after
            // Collect.
            _note.text  = Note(foe);

            _grid.SetEmptyText(shown == "Carried" ? "You are not carrying any armor."
                                                 : "No armor to list.");

            _grid.Render();

            float preferred;
            // When Fit gives no height, the window is left as it is.
            if (!_grid.Fit(out preferred)) return;

            // The bar's width: the caption, the box, the enemy's box and
            // the note.
            float fixedW = 60f + CaptionWidth() + CaptionGap + BoxW + BoxGap + TomePanel.EnemyBoxSpan + _note.GetPreferredValues(_note.text, 0f, 0f).x + 4f;
            // The width adds up the bar's pieces with 60 of margin and 4 of slack. A 44 caption, a
            // 120 enemy span and a 300 note give 60 + 44 + 6 + 170 + 14 + 120 + 300 + 4 = 718.
            TomePanel.FitWindow(preferred, fixedW, _grid.Rows.Count);
        }

        /// The note's words, for `Refresh` — the worn armor and,
        /// against a foe, what its hardest hit does to it.
        private static string Note(Foe foe)
        {
            StringBuilder sb = new StringBuilder();

            // Every form of the note starts with the worn armor figure.
            sb.Append("Wearing ").Append(Arsenal.Number(Wardrobe.WornArmor)).Append(" armor");

            if (foe == null)
                return sb.Append("  ·  pick an enemy to see what its hardest hit does to you").ToString();

            // A negative WornTaken is read as the foe having no attacks.
            if (Wardrobe.WornTaken < 0f) return sb.Append("  ·  ").Append(foe.Name).Append(" has no attacks").ToString();

            // Otherwise the note gives the hardest hit's name and raw figure, then, after the
            // arrow, the figure for the worn armor.
            return sb.Append("  ·  ").Append(Wardrobe.HardestName).Append(' ').Append(Arsenal.Number(Wardrobe.HardestRaw)).Append(" → ").Append(Arsenal.Number(Wardrobe.WornTaken)).ToString();
        }

        private static void ToggleMenu()
        {
            // A second click on the box closes its menu.
            if (BoxMenu.OpenFrom(_button)) { BoxMenu.Close(); return; }

            // When the menu cannot open from this box, no rows are added.
            if (!BoxMenu.Open(_button)) return;

            // A row is ticked when its name matches the current choice exactly.
            string current = Shown();

            BoxMenu.Row("Carried",    current == "Carried",    () => Pick("Carried"),    "The armor, shields and accessories in your inventory.");
            BoxMenu.Row("Nearby",     current == "Nearby",     () => Pick("Nearby"),     "Your inventory, and what is in chests near you.");
            BoxMenu.Row("All",        current == "All",        () => Pick("All"),        "Every piece that can be made.");
            BoxMenu.Rule();

            foreach (Wardrobe.Kind kind in Wardrobe.Kinds)
                BoxMenu.Row(kind.Name, current == kind.Name, () => Pick(kind.Name), "Every one of this kind that can be made, whether or not you have it.");

            // The menu is sized only after all of its rows are added.
            BoxMenu.Size(MenuW);
        }

        private static void Pick(string shown)
        {
            // Only the choice is stored. The list is rebuilt on the next refresh and starts
            // scrolled to the top, because its rows change.
            TomeOfArmsMod.ArmorList.Value = shown;
            BoxMenu.Close();
            ScrollToTop();
            TomePanel.RefreshSoon();
        }
    }
}
