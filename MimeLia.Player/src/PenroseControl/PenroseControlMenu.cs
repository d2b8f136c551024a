/*
 * Builds the native "Window" menu entry and a matching key binding, both of which invoke the same
 * toggle action for the Penrose control panel. The shortcut is Cmd+P on macOS and Ctrl+P
 * elsewhere. The menu item's check mark is read from the toggle state only once, when the item is
 * built.
 */
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input;

namespace MimeLia.Player.PenroseControl;

/// <summary>
/// Stores the Penrose control panel's native-menu visibility state.
/// </summary>
internal sealed class PenroseControlToggleState
{
    public bool IsVisible { get; private set; }

    /// <summary>
    /// Flips visibility and returns the new value, so a caller can act on the result in one call.
    /// </summary>
    public bool Toggle()
    {
        IsVisible = !IsVisible;
        return IsVisible;
    }
}

/// <summary>
/// Supplies the native menu item that toggles the Penrose control panel.
/// </summary>
internal static class PenroseControlMenu
{
    internal static KeyGesture ToggleGesture { get; } = new(
        Key.P,
        OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control);

    internal static NativeMenuItem Create(PenroseControlToggleState state, Action toggle)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(toggle);

        var item = new NativeMenuItem
        {
            Header = "Penrose Control",
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = state.IsVisible,
            Gesture = ToggleGesture,
            Command = new ToggleCommand(toggle)
        };

        var windowMenu = new NativeMenu();
        windowMenu.Add(item);

        // Wraps the check-box item in a top-level "Window" item.
        return new NativeMenuItem
        {
            Header = "Window",
            Menu = windowMenu
        };
    }

    internal static KeyBinding CreateKeyBinding(Action toggle)
    {
        ArgumentNullException.ThrowIfNull(toggle);

        return new KeyBinding
        {
            Gesture = ToggleGesture,
            Command = new ToggleCommand(toggle)
        };
    }

    private sealed class ToggleCommand : ICommand
    {
        private readonly Action _execute;

        public ToggleCommand(Action execute) => _execute = execute;

        /// <summary>
        /// The command can always execute, so there is never a change to announce and subscriptions
        /// are ignored.
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => _execute();
    }
}
