// Stand-in for Crucible's input (ZalraRia.Cyribex.Crucible): shortcuts pressed in a context, and pad button names mapped to the game's ZInput names.
using System;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible
{
    public enum InputContext
    {
        Gameplay
    }

    public enum PadButton
    {
        A,
        B,
        X,
        Y,
        LB,
        RB,
        LT,
        RT,
        Back,
        Start,
        LStick,
        RStick,
        DPadUp,
        DPadDown,
        DPadLeft,
        DPadRight
    }

    public static class CyribexInput
    {
        /// <summary>Gameplay input is taken while no console, menu, inventory or map is open.</summary>
        public static bool Allows(InputContext context) =>
            context != InputContext.Gameplay || !(global::Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen());

        /// <summary>The main key went down this frame with every modifier held, while the context takes input.</summary>
        public static bool Pressed(KeyboardShortcut shortcut, InputContext context) => shortcut.IsDown() && Allows(context);

        public static bool Pressed(ConfigEntry<KeyboardShortcut> entry, InputContext context) => Pressed(entry.Value, context);
    }

    public static class GamepadMap
    {
        public static bool TryParse(string text, out PadButton button) =>
            Enum.TryParse(text?.Trim(), true, out button) && Enum.IsDefined(typeof(PadButton), button) && !char.IsDigit(text.Trim()[0]);

        private static readonly string[] names =
        {
            "JoyButtonA", "JoyButtonB", "JoyButtonX", "JoyButtonY", "JoyLBumper", "JoyRBumper", "JoyLTrigger", "JoyRTrigger",
            "JoyBack", "JoyStart", "JoyLStick", "JoyRStick", "JoyDPadUp", "JoyDPadDown", "JoyDPadLeft", "JoyDPadRight"
        };

        /// <summary>The name ZInput knows the button by.</summary>
        public static string ZInputName(PadButton button) => names[(int)button];
    }
}
