/*
 * Loads a btop theme catalog, applies the "onedark" palette and builds a native menu for choosing
 * a theme and toggling a Penrose Control helper window. On desktop lifetimes it parses the startup
 * args, may show a splash first, and then creates the single main window. After each theme change
 * or toggle it rebuilds the menu so the menu reflects the current choices. Closing the main window
 * shuts the helper down and resets the toggle state, so a later toggle starts from hidden.
 */
using System;
using System.Linq;
using MimeLia.Player.Theming;
using MimeLia.Player.PenroseControl;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace MimeLia.Player;

public sealed class App : Application
{
    /// <summary>
    /// Null until Initialize runs; the methods that read it fall back to loading the default
    /// catalog.
    /// </summary>
    private BtopThemeCatalog? _themeCatalog;
    /// <summary>
    /// SelectTheme compares against this ordinally to skip reapplying the current theme.
    /// </summary>
    private string _activeThemeName = "onedark";
    private MainWindow? _mainWindow;
    // The stopped helper can be reused; disposing it on close creates a second instance when reopened.
    private PenroseControlWindow? _penroseControlWindow;
    /// <summary>
    /// The menu reads this state. Toggle runs only after the window is shown or hidden, so a throw
    /// leaves the state as it was.
    /// </summary>
    private readonly PenroseControlToggleState _penroseControlState = new();

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        _themeCatalog = BtopThemeCatalog.LoadDefault();
        // Applied before the menu is installed, so the menu is built with "onedark" as the active
        // name.
        ApplyTheme("onedark");
        InstallApplicationMenu();
    }

    private void ApplyTheme(string themeName)
    {
        var catalog = _themeCatalog ?? BtopThemeCatalog.LoadDefault();
        PlayerThemePalette
            .FromBtopTheme(catalog.Select(themeName))
            .ApplyTo(Resources);
        _activeThemeName = themeName;
    }

    private void InstallApplicationMenu()
    {
        var catalog = _themeCatalog ?? BtopThemeCatalog.LoadDefault();
        var applicationMenu = new NativeMenu();
        applicationMenu.Add(PlayerThemeMenu.Create(
            catalog.ThemeNames,
            _activeThemeName,
            SelectTheme));
        applicationMenu.Add(PenroseControlMenu.Create(
            _penroseControlState,
            TogglePenroseControl));
        NativeMenu.SetMenu(this, applicationMenu);
        // Only macOS shows an application menu; elsewhere the main window's menu bar carries it.
        if (_mainWindow is not null && !OperatingSystem.IsMacOS())
            NativeMenu.SetMenu(_mainWindow, applicationMenu);
    }

    private void SelectTheme(string themeName)
    {
        // Selecting the active theme again returns without touching resources or the menu.
        if (string.Equals(themeName, _activeThemeName, StringComparison.Ordinal))
            return;
        ApplyTheme(themeName);
        InstallApplicationMenu();
    }

    private void TogglePenroseControl()
    {
        // Before the main window exists, or after it closes, the toggle does nothing.
        if (_mainWindow is null)
            return;
        if (_penroseControlState.IsVisible)
        {
            (_penroseControlWindow ?? throw new InvalidOperationException(
                 "Visible Penrose Control state requires an existing window."))
                .HideControl();
        }
        else
        {
            // The helper receives this method as its callback.
            _penroseControlWindow ??= new PenroseControlWindow(TogglePenroseControl);
            _penroseControlWindow.ShowControl();
        }
        _penroseControlState.Toggle();
        InstallApplicationMenu();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Null Args is treated as an empty argument list.
            var startupOptions = PlayerStartupOptions.Parse(desktop.Args ?? []);
            if (startupOptions.ShowsSplash)
            {
                ShowSplashThenMainWindow(desktop, startupOptions);
            }
            else
            {
                desktop.MainWindow = CreateMainWindow(startupOptions);
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void ShowSplashThenMainWindow(
        IClassicDesktopStyleApplicationLifetime desktop,
        PlayerStartupOptions startupOptions)
    {
        var splash = new SplashWindow();
        desktop.MainWindow = splash;
        // Runs once after DisplayDuration. The new window becomes desktop.MainWindow before the
        // splash closes, so the window being closed is no longer the registered main window.
        DispatcherTimer.RunOnce(() =>
        {
            var mainWindow = CreateMainWindow(startupOptions);
            desktop.MainWindow = mainWindow;
            mainWindow.Show();
            splash.Close();
        }, SplashWindow.DisplayDuration);
    }

    private MainWindow CreateMainWindow(PlayerStartupOptions startupOptions)
    {
        // OnMainWindowClosed clears this field, so only one main window can be live at a time.
        if (_mainWindow is not null)
        {
            throw new InvalidOperationException(
                "The Player application cannot register more than one main window.");
        }
        var window = new MainWindow(startupOptions);
        window.InstallPenroseControlShortcut(TogglePenroseControl);
        window.Closed += OnMainWindowClosed;
        _mainWindow = window;
        // Rebuilt here because InstallApplicationMenu attaches the menu to the window only once
        // _mainWindow is set.
        InstallApplicationMenu();
        return window;
    }

    private void OnMainWindowClosed(object? sender, EventArgs e)
    {
        _penroseControlWindow?.CloseForApplicationShutdown();
        // Cleared so that a later toggle builds a new helper instead of reusing the shut-down one.
        _penroseControlWindow = null;
        _mainWindow = null;
        // Flipped back to hidden so the state matches the discarded helper.
        if (_penroseControlState.IsVisible)
            _penroseControlState.Toggle();
    }
}
