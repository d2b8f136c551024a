using Avalonia.Controls;

namespace MimeLia.Player;

/// <summary>
/// The borderless card shown while the Player starts, naming the product and its version.
/// </summary>
internal sealed partial class SplashWindow : Window
{
    /// <summary>How long the splash stays up before the main window replaces it.</summary>
    public static TimeSpan DisplayDuration { get; } = TimeSpan.FromSeconds(1.5);

    public SplashWindow()
    {
        InitializeComponent();
        DisplayNameText.Text = PlayerIdentity.DisplayName;
    }
}
