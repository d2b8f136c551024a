using System.Windows.Input;
using Avalonia.Controls;

namespace MimeLia.Player.Theming;

/// <summary>
/// Supplies the application menu's "Theme" item: one radio entry per bundled theme.
/// </summary>
internal static class PlayerThemeMenu
{
    /// <summary>
    /// The entry for <paramref name="activeThemeName"/> is checked. The menu is rebuilt after each
    /// pick rather than re-checked in place, so the entries hold no state of their own.
    /// </summary>
    internal static NativeMenuItem Create(
        IReadOnlyList<string> themeNames,
        string activeThemeName,
        Action<string> select)
    {
        ArgumentNullException.ThrowIfNull(themeNames);
        ArgumentNullException.ThrowIfNull(select);

        var themeMenu = new NativeMenu();
        foreach (var themeName in themeNames)
        {
            themeMenu.Add(new NativeMenuItem
            {
                Header = themeName,
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = string.Equals(themeName, activeThemeName, StringComparison.Ordinal),
                Command = new SelectThemeCommand(select, themeName),
            });
        }

        return new NativeMenuItem
        {
            Header = "Theme",
            Menu = themeMenu,
        };
    }

    private sealed class SelectThemeCommand(Action<string> select, string themeName) : ICommand
    {
        /// <summary>
        /// CanExecute is always true, so this event never needs raising. Handlers are ignored.
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => select(themeName);
    }
}
