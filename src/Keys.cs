/*
 * The tome's key checks. IsDown reads a configured shortcut as pressed this frame: its main key went
 * down now while every modifier is held. CanTakeInput tells whether a keystroke is free for the tome
 * at all, which it is not while the game's chat, its console, its text prompt or one of the tome's
 * own text fields has the keyboard: a letter typed there is not a command.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace TomeOfArms
{
    internal static class Keys
    {
        /// <summary>The shortcut's main key went down this frame with all its modifiers held. No key
        /// (an empty shortcut) is never down.</summary>
        internal static bool IsDown(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None || !Input.GetKeyDown(shortcut.MainKey)) return false;
            return shortcut.Modifiers.All(Input.GetKey);
        }

        /// <summary>False while chat, the console, the game's text prompt or a tome text field is taking
        /// keystrokes.</summary>
        internal static bool CanTakeInput()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible()) return false;
            if (UiKit.AnyFieldFocused()) return false;
            return !TextInput.IsVisible();
        }
    }
}
