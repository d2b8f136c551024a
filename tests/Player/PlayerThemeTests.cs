/*
 * Checks theming. Picking a theme from the main window's native Theme menu must change the App's
 * resource colours and the window background, and move the check mark. BtopTheme.Parse must read
 * quoted colour lines and name the key of any value it cannot use.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using MimeLia.Player.Theming;
using Xunit;

namespace MimeLia.Tests.Player;

public sealed class PlayerThemeTests
{
    /// <summary>The Theme menu as this platform shows it: in the main window's menu bar.</summary>
    private static NativeMenuItem[] ThemeItems() =>
        NativeMenu.GetMenu(PlayerTestApp.Desktop.MainWindow!)!.Items.OfType<NativeMenuItem>()
            .Single(item => item.Header == "Theme").Menu!.Items.OfType<NativeMenuItem>().ToArray();

    private static Color ResourceColor(string key) =>
        ((ISolidColorBrush)Application.Current!.Resources[key]!).Color;

    [AvaloniaFact]
    public void PickingAThemeFromTheMenuRecoloursTheWindowsAndChecksIt()
    {
        var window = PlayerTestApp.ShowMainWindow();
        var items = ThemeItems();
        // The menu lists the three themes in this order and starts with onedark checked and its
        // surface colour in the App resources.
        Assert.Equal(["onedark", "nord", "tokyo-night"], items.Select(item => item.Header));
        Assert.Equal("onedark", items.Single(item => item.IsChecked).Header);
        Assert.Equal(Color.Parse("#282c34"), ResourceColor("Player.Surface.BackgroundBrush"));

        // Running the item's command does what a click does. The assertions that follow read the
        // resource, the window's own Background brush and a freshly fetched menu, so each must
        // have been updated.
        items.Single(item => item.Header == "nord").Command!.Execute(null);

        Assert.Equal(Color.Parse("#2E3440"), ResourceColor("Player.Surface.BackgroundBrush"));
        Assert.Equal(Color.Parse("#2E3440"), ((ISolidColorBrush)window.Background!).Color);
        Assert.Equal("nord", ThemeItems().Single(item => item.IsChecked).Header);
    }

    [Fact]
    public void BtopThemeSkipsCommentsAndEmptyValuesAndNamesWhatItCannotRead()
    {
        // The comment and blank lines are skipped, and main_bg parses from a quoted hex value.
        // free_mid has an empty value, so it is left out, and asking for it throws a
        // KeyNotFoundException that names the key.
        var theme = BtopTheme.Parse("t", "# comment\n\ntheme[main_bg]=\"#102030\"\ntheme[free_mid]=\"\"\n");
        Assert.Equal(Color.FromRgb(0x10, 0x20, 0x30), theme["main_bg"]);
        Assert.Contains("free_mid", Assert.Throws<KeyNotFoundException>(() => theme["free_mid"]).Message);

        // A value of only two hex digits cannot be read as a colour, and the FormatException names
        // the key it came from.
        var bad = Assert.Throws<FormatException>(() => BtopTheme.Parse("t", "theme[main_fg]=\"#12\""));
        Assert.Contains("main_fg", bad.Message);
    }
}
