/*
 * Pauses the game while the tome is open, if Pause While Open is on, the same way the game's own
 * menu does: through Game.Pause and Game.Unpause, and only when Game.CanPause allows it (with other
 * players on, the game may refuse). Refresh is run whenever the window opens or closes, the setting
 * changes, and every frame the window is open, so a refused pause is asked for again and one the
 * game dropped is noticed. The tome only ever lets go of a pause it took itself, so a pause that was
 * already there, or that the game's menu holds, is left alone.
 */
namespace TomeOfArms
{
    internal static class TomePause
    {
        /// <summary>The tome wants the game paused: it is open with Pause While Open on.</summary>
        private static bool Wanted => TomePanel.IsOpen && TomeOfArmsMod.PauseWhileOpen != null && TomeOfArmsMod.PauseWhileOpen.Value;

        /// <summary>The tome paused the game itself, so it is the tome's to undo.</summary>
        private static bool _took;

        /// <summary>Whether the tome's pause holds: it asked for one and the game is paused.</summary>
        internal static bool Paused => Wanted && Game.IsPaused();

        /// <summary>Makes the pause match the window and the setting: taken while wanted and allowed,
        /// released when no longer wanted.</summary>
        internal static void Refresh()
        {
            if (!Wanted)
            {
                Release();
                return;
            }
            // Already paused: by the tome, which keeps it, or by someone else, whose pause it is.
            if (Game.IsPaused()) return;
            // Not paused, though the tome may have taken it before: the game let it go, so ask again.
            _took = false;
            if (!Game.CanPause()) return;
            Game.Pause();
            _took = Game.IsPaused();
        }

        /// <summary>Lets go of the tome's pause. The game is unpaused only if the tome paused it and the
        /// game's menu is not up and holding a pause of its own.</summary>
        internal static void Release()
        {
            if (!_took) return;
            _took = false;
            if (Game.IsPaused() && !Menu.IsVisible()) Game.Unpause();
        }
    }
}
