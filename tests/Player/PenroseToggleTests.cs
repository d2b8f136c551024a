/*
 * Checks, in the headless test app, that Ctrl+P from either window toggles the Penrose control
 * window. It also checks that closing the window only hides it, since Single still finds exactly
 * one afterwards.
 */
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using MimeLia.Player.PenroseControl;
using Xunit;

namespace MimeLia.Tests.Player;

public sealed class PenroseToggleTests
{
    [AvaloniaFact]
    public void CtrlPShowsAndHidesPenroseControlAndClosingItHidesIt()
    {
        // Showing the window starts its client, whose intents go to this address.
        var broadcastAddress = Environment.GetEnvironmentVariable("MIMELIA_BROADCAST_ADDRESS");
        // The previous value is restored in finally, so other tests see the environment unchanged.
        Environment.SetEnvironmentVariable("MIMELIA_BROADCAST_ADDRESS", "127.0.0.1");
        try
        {
            var main = PlayerTestApp.ShowMainWindow();
            PenroseControlWindow Penrose() =>
                PlayerTestApp.Desktop.Windows.OfType<PenroseControlWindow>().Single();

            main.KeyPressQwerty(PhysicalKey.P, RawInputModifiers.Control);
            Assert.True(Penrose().IsVisible);

            // Its own Ctrl+P hides it, the main window's shows it again.
            Penrose().KeyPressQwerty(PhysicalKey.P, RawInputModifiers.Control);
            Assert.False(Penrose().IsVisible);
            main.KeyPressQwerty(PhysicalKey.P, RawInputModifiers.Control);
            Assert.True(Penrose().IsVisible);

            // Close only hides the window, and it stays in the desktop's window list for the next
            // Ctrl+P to show.
            Penrose().Close();
            Assert.False(Penrose().IsVisible);
            main.KeyPressQwerty(PhysicalKey.P, RawInputModifiers.Control);
            Assert.True(Penrose().IsVisible);
        }
        finally
        {
            Environment.SetEnvironmentVariable("MIMELIA_BROADCAST_ADDRESS", broadcastAddress);
        }
    }
}
