using Msu2GifWriter.Windows;
using Xunit;

namespace Msu2GifWriter.Tests;

/// <summary>
/// Runs Msu2Device against the board stand-in; the test run preloads stubs/modemlines.c so the
/// pseudo-terminal opens as a serial port.
/// </summary>
public class Msu2DeviceTests
{
    private static ProbeInfo Probe(int width, int height, string controller)
    {
        // The device is declared after the board, so it is disposed first and closes its side
        // before the board stops its thread and closes the master.
        using var board = new BoardStandIn(width, height, controller);
        using var device = new Msu2Device(board.PortPath);
        return device.ConnectAndProbe();
    }

    [Fact]
    public void ConnectAndProbeDetectsTheBoard()
    {
        using var board = new BoardStandIn(160, 80, "ST7735S");
        using var device = new Msu2Device(board.PortPath);

        var probe = device.ConnectAndProbe();

        Assert.Equal((160, 80, "ST7735S"), (probe.Width, probe.Height, probe.Controller));
        Assert.True(probe.Supported);
        Assert.Contains(board.PortPath, probe.Summary);
    }

    [Fact]
    public void ProbeRulesForSizeAndControllerName()
    {
        // A size other than 160×80 is unsupported even with a valid controller name.
        Assert.False(Probe(128, 64, "ST7735S").Supported);

        var erased = Probe(160, 80, "");
        Assert.Equal("", erased.Controller);
        Assert.True(erased.Supported);

        // A control character inside the name gives the fixed damaged-name text and makes the
        // board unsupported.
        var damaged = Probe(160, 80, "ST\u000135");
        Assert.Equal("控制器名称损坏", damaged.Controller);
        Assert.False(damaged.Supported);
    }

    [Fact]
    public void WrongHandshakeEchoThrows()
    {
        using var board = new BoardStandIn(160, 80, "ST7735S") { WrongHandshake = true };
        using var device = new Msu2Device(board.PortPath);

        var error = Assert.Throws<IOException>(() => device.ConnectAndProbe());
        Assert.Contains("握手", error.Message);
    }

    [Fact]
    public void ProgramAnimationWritesEveryPage()
    {
        using var board = new BoardStandIn(160, 80, "ST7735S");
        using var device = new Msu2Device(board.PortPath);
        device.ConnectAndProbe();
        var image = new byte[MediaConverter.ImageBytes];
        // A fixed seed keeps the image bytes the same on every run.
        new Random(7).NextBytes(image);
        var reports = new List<(int Page, int Total)>();

        device.ProgramAnimation(image, new SyncProgress<(int Page, int Total)>(reports.Add));

        Assert.Equal(image, board.Flash[..image.Length]);
        Assert.Equal((3600, 3600), reports[^1]);
    }

    [Fact]
    public void ProgramAnimationRefusesAnotherLengthBeforeSending()
    {
        using var board = new BoardStandIn(160, 80, "ST7735S");
        using var device = new Msu2Device(board.PortPath);
        device.ConnectAndProbe();
        // Zeroing the first page makes any erase (which fills with 0xFF) or page write visible in
        // the check below.
        board.Flash.AsSpan(0, 256).Clear();

        Assert.Throws<ArgumentException>(() => device.ProgramAnimation(new byte[MediaConverter.ImageBytes - 1], null));
        Thread.Sleep(200);
        Assert.All(board.Flash[..256], value => Assert.Equal(0, value));
    }
}
