/*
 * Two plain enums with no logic, one naming kinds of setting change and one naming presentation
 * kinds.
 */
namespace BrateRix.Shared
{
    internal enum ChangeKind { Set, Reset, Bind, Unknown, Invalid, MachineSkipped }

    // How a setting is presented.
    internal enum SettingKind { Toggle, Slider, IntSlider, Number, Choice, Curve, Color, Shortcut, Text }
}
