/*
 * Builds and fills the creature table with its biome and weapon pickers, recomputing the damage
 * column from the chosen weapon on each refresh. Build creates the widgets once, Layout positions
 * them, and Refresh collects the weapons, resolves the biome filter, reuses or creates a cached
 * Row per creature and renders the grid. The two box menus only write a config value and ask the
 * panel for a refresh, so every change of filter or weapon flows back through Refresh. Forget must
 * run before a rebuild so no stale widget or cached row survives.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

namespace TomeOfArms
{
    // A table of the creatures in this world, read from the game's own data. Each row shows the chosen weapon's damage against that creature,
    // the damage types it is weak to or resists, and what its attacks do.
    internal static class EnemyTab
    {
        /// <summary>
        /// One cached line of the table. Everything except Hit and Verdict is worked out once by
        /// Describe and kept in _known.
        /// </summary>
        private sealed class Row
        {
            internal Foe Foe;
            internal string Biome;
            internal string Weak;
            internal string Resists;
            internal string VeryResists;
            internal string Immune;
            internal string Attacks;
            internal string Tip;
            /// <summary>
            /// Stays -1 when no weapon could be prepared; the Damage column then shows "-" and
            /// sorts that row lowest.
            /// </summary>
            internal float Hit = -1f;
            /// <summary>
            /// Sort key for the Biome column: twice the biome rank, plus one for a boss, or 1000
            /// for a training dummy.
            /// </summary>
            internal float BiomeRank;
            /// <summary>
            /// -1 when the creature has no attacks, so those rows sort below any creature that
            /// does.
            /// </summary>
            internal float AttackMost;
            /// <summary>
            /// Set by Arsenal.Land along with Hit and used only to tint the Damage cell.
            /// </summary>
            internal HitData.DamageModifier Verdict;
        }

        private const float ButtonW = 260f;
        private const float BiomeW = 150f;
        private const float CaptionGap = 6f;
        private const float BoxGap = 14f;
        private const float MenuW = 300f;
        /// <summary>
        /// Exposed through RefreshEvery.
        /// </summary>
        private const float RefreshSeconds = 2f;

        private static readonly Color WeakColor = new Color(1f, 0.89f, 0.29f);
        private static readonly Color ResistColor = new Color(0.66f, 0.66f, 0.66f);
        private static readonly Color ImmuneColor = new Color(0.5f, 0.5f, 0.5f);

        /// <summary>
        /// Column order here is the on-screen order; Sort falls back to the column's text where
        /// none is given, and HighFirst marks the columns that list their biggest values first.
        /// </summary>
        private static readonly Grid<Row>.Col[] Cols =
        {
            new Grid<Row>.Col
            {
                Key = "Enemy", Header = "Enemy", Left = true, Weight = 20f,
                Tip = "Every creature in this world, read from the game's own data. Hover a row for its attacks one by one.",
                Text = r => r.Foe.Name
            },
            new Grid<Row>.Col
            {
                Key = "Biome", Header = "Biome", Left = true, Weight = 12f,
                Tip = "Where the creature belongs. Many turn up elsewhere once a boss is dead; this is its home.",
                Text = r => r.Biome, Sort = r => r.BiomeRank
            },
            new Grid<Row>.Col
            {
                Key = "HP", HighFirst = true, Header = "HP", Weight = 7f,
                Tip = "Health at no stars. A one-star has twice as much, a two-star three times.",
                Text = r => Arsenal.Number(r.Foe.EffectiveHealth), Sort = r => r.Foe.EffectiveHealth
            },
            new Grid<Row>.Col
            {
                Key = "Damage", HighFirst = true, Header = "Damage", Weight = 8f,
                Tip = "What one primary hit of the weapon you picked does to this enemy, on an average roll at your skill. Yellow means the enemy is weak to the weapon, gray that it resists it.",
                Text = r => r.Hit < 0f ? "-" : Arsenal.Number(r.Hit), Sort = r => r.Hit, Tint = r => VerdictColor(r.Verdict)
            },
            new Grid<Row>.Col
            {
                Key = "Weak", Header = "Weak To", Left = true, Weight = 12f,
                Tip = "Damage types that do half again as much to it, or the multiple shown.",
                Text = r => r.Weak, Tint = r => WeakColor
            },
            new Grid<Row>.Col
            {
                Key = "Resists", Header = "Resists", Left = true, Weight = 12f,
                Tip = "Damage types that do half as much to it, or the multiple shown.",
                Text = r => r.Resists, Tint = r => ResistColor
            },
            new Grid<Row>.Col
            {
                Key = "VeryResists", Header = "Very Resistant", Left = true, Weight = 12f,
                Tip = "Damage types that do a quarter as much to it.",
                Text = r => r.VeryResists, Tint = r => ResistColor
            },
            new Grid<Row>.Col
            {
                Key = "Immune", Header = "Immune", Left = true, Weight = 12f,
                Tip = "Damage types that do nothing to it. Nearly every creature ignores chop and pickaxe damage, so those two are not listed.",
                Text = r => r.Immune, Tint = r => ImmuneColor
            },
            new Grid<Row>.Col
            {
                Key = "Attacks", HighFirst = true, Header = "Attacks", Left = true, Weight = 20f,
                Tip = "The most it does of each damage type with any one attack, at no stars and before your armor. Hover a row for each attack by itself. Sorts by its hardest attack.",
                Text = r => r.Attacks, Sort = r => r.AttackMost
            }
        };

        // Rows are kept per creature so a refresh only recomputes the weapon column.
        private static readonly Dictionary<Foe, Row> _known = new Dictionary<Foe, Row>();
        /// <summary>
        /// Filled by Arsenal.Collect on each refresh and read by Picked and by the weapon menu.
        /// </summary>
        private static readonly List<WeaponRow> _weapons = new List<WeaponRow>();

        private static Grid<Row> _grid;
        private static TextMeshProUGUI _caption;
        private static TextMeshProUGUI _label;
        private static TextMeshProUGUI _note;
        private static TextMeshProUGUI _biomeCaption;
        private static TextMeshProUGUI _biomeLabel;
        private static GameObject _button;
        private static GameObject _biomeButton;

        internal static float RefreshEvery { get { return RefreshSeconds; } }

        /// <summary>
        /// Maps the weapon's verdict against a creature to the Damage cell colour; any verdict not
        /// listed gets the normal body colour.
        /// </summary>
        private static Color VerdictColor(HitData.DamageModifier verdict)
        {
            switch (verdict)
            {
                case HitData.DamageModifier.Weak: return WeakColor;
                case HitData.DamageModifier.Resistant: return ResistColor;
                case HitData.DamageModifier.Immune: return ImmuneColor;
                default: return UiKit.Body;
            }
        }

        /// <summary>
        /// Drops every widget reference and both caches. Build calls it first, and with _caption
        /// null the other entry points return early.
        /// </summary>
        internal static void Forget()
        {
            _grid = null;
            _known.Clear();
            _weapons.Clear();
            _biomeLabel = null;
            _biomeCaption = null;
            _note = null;
            _label = null;
            _caption = null;
            _biomeButton = null;
            _button = null;
        }

        internal static void Build(Transform parent)
        {
            // Clears first so a second Build never leaves references to destroyed widgets or rows
            // cached for an earlier world.
            Forget();
            _caption = UiKit.Text(parent, "EnemiesWeaponCaption", "Weapon:", 15f, TextAlignmentOptions.Left, UiKit.Dim);
            _note = UiKit.Text(parent, "EnemiesWeaponNote", "", 15f, TextAlignmentOptions.Left, UiKit.Body);
            _button = BoxMenu.MakeBox(parent, "EnemiesWeaponButton", ToggleWeaponMenu, out _label);
            _biomeCaption = UiKit.Text(parent, "EnemiesBiomeCaption", "Biome:", 15f, TextAlignmentOptions.Left, UiKit.Dim);
            _biomeButton = BoxMenu.MakeBox(parent, "EnemiesBiomeButton", ToggleBiomeMenu, out _biomeLabel);

            // Sort column and direction come from the mod's config entries, so the chosen order
            // persists.
            _grid = new Grid<Row>("Enemy", Cols, TomeOfArmsMod.EnemySortColumn, TomeOfArmsMod.EnemySortDescending, 1)
            {
                Name = r => r.Foe.Name,
                RowTip = r => r.Tip,
                Quiet = () => BoxMenu.IsOpen
            };
            _grid.Build(parent, "No creatures could be read from this world.");
            // Starts hidden; the panel shows the tab when it is selected.
            Show(false);
        }

        internal static void Show(bool on)
        {
            // A null caption means Build has not run since the last Forget.
            if (_caption == null) return;
            // Only a menu opened from this tab's own buttons is closed when hiding, so a menu
            // belonging to another tab stays open.
            if (!on && (BoxMenu.OpenFrom(_button) || BoxMenu.OpenFrom(_biomeButton))) BoxMenu.Close();
            _caption.gameObject.SetActive(on);
            _note.gameObject.SetActive(on);
            _button.SetActive(on);
            _biomeCaption.gameObject.SetActive(on);
            _biomeButton.SetActive(on);
            _grid.Show(on);
        }

        internal static void ScrollToTop()
        {
            if (_grid != null) _grid.ScrollToTop();
        }

        private static float CaptionWidth(TextMeshProUGUI caption)
        {
            if (caption == null) return 0f;
            // A caption that is not active in the hierarchy gets a fixed 62 instead of a measured
            // width.
            if (!caption.gameObject.activeInHierarchy) return 62f;
            return Mathf.Ceil(caption.GetPreferredValues(caption.text, 0f, 0f).x) + 2f;
        }

        /// <summary>
        /// Lays the controls left to right on one line at y 54: biome caption, biome box, weapon
        /// caption, weapon box, then the note in whatever width remains. With caption widths 50 and
        /// 60 the boxes start at 86 and 316 and the note at 590, so a 1200 wide panel gives the
        /// note 580.
        /// </summary>
        internal static void Layout(float w, float h)
        {
            if (_caption == null) return;
            float x = TomePanel.SidePad;
            float weaponCaptionW = CaptionWidth(_caption);
            float biomeCaptionW = CaptionWidth(_biomeCaption);
            UiKit.Place(_biomeCaption.rectTransform, x, TomePanel.BarY, biomeCaptionW, TomePanel.BarH);
            x += biomeCaptionW + CaptionGap;
            UiKit.Place(_biomeButton.transform as RectTransform, x, TomePanel.BarY, BiomeW, TomePanel.BarH);
            x += BiomeW + BoxGap;
            UiKit.Place(_caption.rectTransform, x, TomePanel.BarY, weaponCaptionW, TomePanel.BarH);
            x += weaponCaptionW + CaptionGap;
            UiKit.Place(_button.transform as RectTransform, x, TomePanel.BarY, ButtonW, TomePanel.BarH);
            x += ButtonW + BoxGap;
            // The note never shrinks below 40 even when the panel is too narrow for it.
            UiKit.Place(_note.rectTransform, x, TomePanel.BarY, Mathf.Max(40f, w - TomePanel.SidePad - x), TomePanel.BarH);
            _grid.Place(w, h);
        }

        internal static void SyncHeader()
        {
            if (_grid != null) _grid.SyncHeader();
        }

        internal static void Refresh(Player player)
        {
            if (_caption == null || player == null) return;

            // Rebuilds the weapon list from the player's gear, filtered by the weapon list and
            // weapon kind settings.
            Arsenal.Collect(player, null, _weapons, TomeOfArmsMod.WeaponList.Value, TomeOfArmsMod.WeaponKind.Value);
            WeaponRow weapon = Picked();
            // The blow is prepared once per refresh and then applied to every creature below.
            Arsenal.Blow blow = weapon != null ? Arsenal.Prepare(player, weapon.Item) : null;

            _label.text = weapon != null ? weapon.Name : "none";
            _note.text = Note(weapon);

            List<Foe> all = Bestiary.All();
            // Bounds the cache when worlds change: with 50 creatures it is emptied once it holds
            // more than 116 rows, and rebuilt as rows are needed.
            if (_known.Count > all.Count * 2 + 16) _known.Clear();

            // An empty result means "All", either because nothing was chosen or because the choice
            // matches nothing in this world.
            string chosen = BiomeChoice(all);
            _biomeLabel.text = chosen.Length > 0 ? chosen : "All";

            _grid.Rows.Clear();
            foreach (Foe foe in all)
            {
                if (!InBiome(foe, chosen)) continue;
                Row row;
                // Resistances, biome and attack text are built once per creature; only the damage
                // fields below change between refreshes.
                if (!_known.TryGetValue(foe, out row)) { row = Describe(foe); _known[foe] = row; }
                if (blow != null) row.Hit = Arsenal.Land(player, blow, foe, out row.Verdict);
                else { row.Hit = -1f; row.Verdict = HitData.DamageModifier.Normal; }
                _grid.Rows.Add(row);
            }

            _grid.Render();
            // Runs after Render so the grid can report its preferred width for the new rows.
            Fit();
        }

        // The chosen weapon if it is still there, otherwise the equipped one, otherwise the first in the list.
        private static WeaponRow Picked()
        {
            // A null config value counts as no choice, which leads to the equipped weapon.
            string choice = TomeOfArmsMod.EnemiesWeapon.Value ?? "";
            WeaponRow best = null;
            WeaponRow equipped = null;
            foreach (WeaponRow row in _weapons)
            {
                // Rows with no item are never measured or offered.
                if (row.Item == null) continue;
                if (row.Equipped && equipped == null) equipped = row;
                // Only rows whose NameKey equals the saved choice compete; the equipped and
                // first-listed fallbacks are still gathered from every row.
                if (choice.Length == 0 || row.NameKey != choice) continue;
                // The same weapon can be listed more than once; an equipped one wins, then the higher quality.
                if (best == null || row.Equipped && !best.Equipped || row.Equipped == best.Equipped && row.Quality > best.Quality) best = row;
            }
            if (best != null) return best;
            if (equipped != null) return equipped;
            // Last resort: the first row that has an item, in list order.
            foreach (WeaponRow row in _weapons) if (row.Item != null) return row;
            return null;
        }

        /// <summary>
        /// Builds the line beside the weapon box, such as skill and level, then item level, then
        /// ammo, joined by dots. Item level is shown only when the weapon can be upgraded, and an
        /// empty string comes back when none of the parts apply.
        /// </summary>
        private static string Note(WeaponRow weapon)
        {
            if (weapon == null) return "No weapon to measure with.";
            StringBuilder tail = new StringBuilder();
            if (weapon.SkillName.Length > 0) tail.Append(weapon.SkillName).Append(' ').Append(Mathf.RoundToInt(weapon.SkillLevel));
            if (weapon.MaxQuality > 1)
            {
                if (tail.Length > 0) tail.Append("  ·  ");
                tail.Append("level ").Append(weapon.Quality);
            }
            if (weapon.AmmoName.Length > 0)
            {
                if (tail.Length > 0) tail.Append("  ·  ");
                tail.Append(weapon.AmmoName);
            }
            return tail.ToString();
        }

        /// <summary>
        /// Builds the parts of a row that do not depend on the weapon.
        /// </summary>
        private static Row Describe(Foe foe)
        {
            Row row = new Row { Foe = foe };
            Bestiary.Resistances(foe, out row.Weak, out row.Resists, out row.VeryResists, out row.Immune);

            // A boss sorts with its biome, after that biome's other creatures.
            int rank;
            string biome = Bestiary.BiomeName(Bestiary.ListedBiome(foe), out rank);
            // Ranks keep each boss just after its biome: with rank 3, ordinary creatures sort at
            // 6, the boss at 7 and the next biome's creatures from 8. Dummies go last at 1000.
            if (foe.Dummy) { row.Biome = "Training"; row.BiomeRank = 1000f; }
            else if (foe.Boss) { row.Biome = biome.Length > 0 ? biome + " boss" : "Boss"; row.BiomeRank = rank * 2f + 1f; }
            else { row.Biome = biome; row.BiomeRank = rank * 2f; }

            List<FoeAttack> attacks = foe.Attacks;
            if (attacks.Count > 0)
            {
                HitData.DamageTypes hardest = Bestiary.MostOf(attacks);
                row.Attacks = Bestiary.DamageText(hardest);
                row.AttackMost = attacks[0].Total;

                // The row tooltip lists every attack by name with its damage, under the creature's
                // name in bold.
                StringBuilder tip = new StringBuilder();
                tip.Append("<b>").Append(foe.Name).Append("</b>");
                foreach (FoeAttack attack in attacks)
                    tip.Append('\n').Append(attack.Name).Append(": ").Append(Bestiary.DamageText(attack.Damage));
                tip.Append("\n<color=#c7bfb3>At no stars, before your armor. A star adds half again.</color>");
                row.Tip = tip.ToString();
            }
            else
            {
                row.Attacks = "";
                row.AttackMost = -1f;
                row.Tip = "";
            }
            return row;
        }

        /// <summary>
        /// Asks the window to resize to the grid's preferred width, unless the grid reports it has
        /// nothing to fit.
        /// </summary>
        private static void Fit()
        {
            float preferred;
            if (!_grid.Fit(out preferred)) return;
            // The width of the control line: 60 covers the 30 margin on each side, then the same
            // captions, boxes and gaps Layout uses, and the note's full text width plus 4.
            float fixedW = 60f + CaptionWidth(_biomeCaption) + CaptionGap + BiomeW + BoxGap
                + CaptionWidth(_caption) + CaptionGap + ButtonW + BoxGap + _note.GetPreferredValues(_note.text, 0f, 0f).x + 4f;
            TomePanel.FitWindow(preferred, fixedW, _grid.Rows.Count);
        }

        /// <summary>
        /// Empty choice matches everything and "Bosses" matches only bosses. Dummies never match a
        /// biome, so they appear only under All.
        /// </summary>
        private static bool InBiome(Foe foe, string choice)
        {
            if (string.IsNullOrEmpty(choice)) return true;
            if (choice == "Bosses") return foe.Boss;
            return !foe.Dummy && Bestiary.BiomeName(Bestiary.ListedBiome(foe), out _) == choice;
        }

        /// <summary>
        /// Lists each biome in Bestiary.BiomeNames order, only if at least one creature here
        /// belongs to it, then "Bosses" if any boss exists.
        /// </summary>
        private static List<string> BiomeChoices(List<Foe> all)
        {
            List<string> choices = new List<string>();
            foreach (KeyValuePair<Heightmap.Biome, string> item in Bestiary.BiomeNames)
            {
                foreach (Foe foe in all)
                {
                    if (!InBiome(foe, item.Value)) continue;
                    choices.Add(item.Value);
                    break;
                }
            }
            foreach (Foe foe in all)
            {
                if (!foe.Boss) continue;
                choices.Add("Bosses");
                break;
            }
            return choices;
        }

        // The chosen one if it is anywhere in this world. Other worlds have their own creatures, so a choice that names nothing here is the same
        // as no choice rather than an empty table.
        private static string BiomeChoice(List<Foe> all)
        {
            // Null config value is treated as no choice.
            string choice = TomeOfArmsMod.EnemiesBiome.Value ?? "";
            if (choice.Length == 0) return "";
            foreach (Foe foe in all) if (InBiome(foe, choice)) return choice;
            return "";
        }

        /// <summary>
        /// Clicking the box while its menu is open closes it; otherwise the menu is rebuilt from
        /// the creatures currently known.
        /// </summary>
        private static void ToggleBiomeMenu()
        {
            if (BoxMenu.OpenFrom(_biomeButton)) { BoxMenu.Close(); return; }
            List<Foe> all = Bestiary.All();
            string chosen = BiomeChoice(all);
            // If the menu cannot be opened, no rows are added.
            if (!BoxMenu.Open(_biomeButton)) return;
            BoxMenu.Row("All", chosen.Length == 0, () => PickBiome(""), null);
            foreach (string name in BiomeChoices(all))
                BoxMenu.Row(name, name == chosen, () => PickBiome(name), null);
            BoxMenu.Size(190f);
        }

        /// <summary>
        /// Saves the choice, closes the menu and returns to the top of the shorter or longer list;
        /// the table itself is rebuilt on the next scheduled refresh.
        /// </summary>
        private static void PickBiome(string choice)
        {
            TomeOfArmsMod.EnemiesBiome.Value = choice;
            BoxMenu.Close();
            ScrollToTop();
            TomePanel.RefreshSoon();
        }

        private static void ToggleWeaponMenu()
        {
            if (BoxMenu.OpenFrom(_button)) { BoxMenu.Close(); return; }
            if (!BoxMenu.Open(_button)) return;
            string chosen = TomeOfArmsMod.EnemiesWeapon.Value ?? "";
            // "In hand" saves an empty choice, which makes Picked fall back to the equipped
            // weapon.
            BoxMenu.Row("In hand", chosen.Length == 0, () => PickWeapon(""), null);

            // One row per weapon name, however many qualities of it are listed. The table then picks which of those to use.
            List<WeaponRow> basic = new List<WeaponRow>();
            // Ordinal set, so names differing only by case get separate rows, while the sort below
            // ignores case.
            HashSet<string> shown = new HashSet<string>(StringComparer.Ordinal);
            foreach (WeaponRow row in _weapons)
                if (row.Item != null && shown.Add(row.NameKey)) basic.Add(row);
            basic.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

            foreach (WeaponRow weapon in basic)
            {
                string nameKey = weapon.NameKey;
                BoxMenu.Row(weapon.Name, nameKey == chosen, () => PickWeapon(nameKey), null);
            }
            BoxMenu.Size(MenuW);
        }

        /// <summary>
        /// Saves the NameKey rather than a row, so the pick survives the list being rebuilt; Picked
        /// resolves it to a concrete row on refresh.
        /// </summary>
        private static void PickWeapon(string nameKey)
        {
            TomeOfArmsMod.EnemiesWeapon.Value = nameKey;
            BoxMenu.Close();
            TomePanel.RefreshSoon();
        }
    }
}
