/*
 * Checks the OSC contract tables: lookup by address within a scope, the argument descriptions each
 * field carries, and the player address builders, which take a device number from one to six.
 */
using MimeLia.OscContract;
using Xunit;

namespace MimeLia.Tests.OscContract;

public sealed class RaveOscFieldsTests
{
    [Fact]
    public void FieldsAreFoundByTheirAddressWithTheirArguments()
    {
        Assert.True(RaveOscFields.OnAir.TryGetByAddress("/rave/onair/levels", out var levels));
        Assert.Equal(["low", "mid", "high"], levels.Arguments.Select(a => a.Name));
        Assert.All(levels.Arguments, a => Assert.Equal((RaveOscArgumentType.FractionalNumber, "-1"), (a.Type, a.UnavailableValue)));

        // An address for any device number maps to the one shared StructureState field, which
        // Assert.Same confirms by reference.
        Assert.True(RaveOscFields.Player.TryGetByAddress(RaveOscAddresses.Player.StructureState(6), out var cursor));
        Assert.Same(RaveOscFields.Player.StructureState, cursor);
        Assert.Null(cursor.Arguments[0].UnavailableValue);
    }

    /// <summary>
    /// These miss for different reasons: case matters, devices 7 and 12 are out of range, and one
    /// address has an empty field name. Only player 3's clock is a Player address, and none of them
    /// is an OnAir address.
    /// </summary>
    [Theory]
    [InlineData("/rave/onair/Bpm")]
    [InlineData("/rave/player/3/clock")]
    [InlineData("/rave/player/7/clock")]
    [InlineData("/rave/player/12/clock")]
    [InlineData("/rave/player/3/")]
    public void AddressesOutsideAScopeAreNotFoundThere(string address)
    {
        Assert.False(RaveOscFields.OnAir.TryGetByAddress(address, out _));
        Assert.Equal(address == "/rave/player/3/clock", RaveOscFields.Player.TryGetByAddress(address, out _));
    }

    [Fact]
    public void PlayerRoutesExistOnlyForDeviceNumbersOneToSix()
    {
        Assert.Equal(
            ["/rave/player/1/clock", "/rave/player/6/timing_grid"],
            [RaveOscAddresses.Player.Clock(1), RaveOscAddresses.Player.TimingGrid(6)]);
        Assert.Throws<ArgumentOutOfRangeException>(() => RaveOscAddresses.Player.Transport(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => RaveOscAddresses.Player.LoopState(7));
    }
}
