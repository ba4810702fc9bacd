/*
 * Drives a display board over a 19200-baud serial port with fixed 6-byte commands, each answered
 * by a 6-byte reply that starts by echoing part of the command. ConnectAndProbe opens the port and
 * must come first. It reads the startup bytes for a firmware number, handshakes, then reads the
 * display size and an 8-byte controller name into a ProbeInfo. ProgramAnimation then erases the
 * board and writes the animation page by page. All reads share one scratch buffer and skip
 * unrelated bytes ahead of a reply.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;

namespace Msu2GifWriter.Windows;

internal sealed record ProbeInfo(string Port, string Firmware, int Width, int Height, string Controller)
{
    /// <summary>
    /// Needs a 160×80 display and a controller name that is empty or starts with ST7735, ignoring
    /// case.
    /// </summary>
    public bool Supported => Width == MediaConverter.Width && Height == MediaConverter.Height
        && (Controller.Length == 0 || Controller.StartsWith("ST7735", StringComparison.OrdinalIgnoreCase));
    public string Summary => $"{Port} · WELDAZO-1 · {Width}×{Height} · " +
        (Controller.Length == 0 ? "控制器未标注（旧版兼容识别）" : Controller);
}

internal sealed class Msu2Device : IDisposable
{
    /// <summary>
    /// The handshake succeeds only if the board echoes these exact six bytes.
    /// </summary>
    private static readonly byte[] HandshakePacket = [0x00, (byte)'M', (byte)'S', (byte)'N', (byte)'C', (byte)'N'];
    private const int FlashPageSize = 256;
    private const int AnimationPages = 3600;
    private readonly SerialPort _port;
    public string PortName => _port.PortName;

    /// <summary>
    /// Reused by every read, so its contents last only until the next read, and each read takes at
    /// most 8 KB.
    /// </summary>
    private readonly byte[] _readScratch = new byte[8 * 1024];
    public Msu2Device(string portName)
    {
        // The short ReadTimeout only matters for reads of bytes already counted by BytesToRead,
        // and ReadAvailable swallows that timeout.
        _port = new SerialPort(portName, 19_200, Parity.None, 8, StopBits.One)
        {
            Handshake = Handshake.None,
            ReadTimeout = 50,
            WriteTimeout = 1500,
            DtrEnable = true,
            RtsEnable = true,
            ReadBufferSize = 8 * 1024,
            WriteBufferSize = 8 * 1024,
        };
    }

    public ProbeInfo ConnectAndProbe()
    {
        if (!_port.IsOpen) _port.Open();
        var initial = ReadFor(TimeSpan.FromMilliseconds(350));
        var firmware = ParseFirmware(initial) ?? "??";
        Exception? lastHandshakeError = null;
        var acknowledged = false;
        // Only timeouts are retried, up to four one-second attempts, while a wrong reply throws at
        // once.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                var response = Request(HandshakePacket, HandshakePacket.Length, TimeSpan.FromSeconds(1));
                if (!response.SequenceEqual(HandshakePacket)) throw new IOException("MSU2握手响应不正确。");
                acknowledged = true;
                break;
            }
            catch (TimeoutException ex)
            {
                lastHandshakeError = ex;
                Thread.Sleep(150);
            }
        }
        if (!acknowledged) throw new IOException("MSU2握手失败。", lastHandshakeError);
        // Discards leftover bytes until 50 ms pass with nothing new, for at most 2 s, before the
        // register reads.
        DrainUntilQuiet(TimeSpan.FromMilliseconds(50), TimeSpan.FromSeconds(2));
        var width = ReadU16(0);
        var height = ReadU16(1);
        var bytes = new byte[8];
        for (var index = 0; index < bytes.Length; index++) bytes[index] = ReadFlashByte(0xFFF08 + index);
        var controller = DecodeController(bytes);
        return new ProbeInfo(PortName, firmware, width, height, controller);
    }

    /// <summary>
    /// Takes ASCII up to the first 0 or 0xFF, and any other byte outside 32–126 returns a fixed
    /// error text instead. Eight 0xFF bytes give an empty name, which Supported accepts.
    /// </summary>
    internal static string DecodeController(byte[] bytes)
    {
        var length = 0;
        while (length < bytes.Length && bytes[length] is not (0 or 0xFF))
        {
            if (bytes[length] is < 32 or > 126) return "控制器名称损坏";
            length++;
        }
        return Encoding.ASCII.GetString(bytes, 0, length).Trim();
    }

    /// <summary>
    /// 3600 pages of 256 bytes cover the 921,600 bytes exactly. The erase may take up to 90 s.
    /// </summary>
    public void ProgramAnimation(byte[] animation, IProgress<(int Page, int Total)>? progress)
    {
        if (animation.Length != MediaConverter.ImageBytes) throw new ArgumentException($"动画必须正好是{MediaConverter.ImageBytes}字节。", nameof(animation));
        byte[] erase = [0x03, 0x02, 0x00, 0x00, 0x0E, 0x10];
        Request(erase, erase.Length, TimeSpan.FromSeconds(90));

        // Each page goes out as one 390-byte write. It holds 64 chunks of 0x04, the chunk index
        // and four data bytes, then a 6-byte commit with the page number in three big-endian
        // bytes.
        var packet = new byte[6 * 65];
        for (var page = 0; page < AnimationPages; page++)
        {
            var pageOffset = page * FlashPageSize;
            var offset = 0;
            for (var chunk = 0; chunk < 64; chunk++)
            {
                packet[offset++] = 0x04; packet[offset++] = (byte)chunk;
                Buffer.BlockCopy(animation, pageOffset + chunk * 4, packet, offset, 4); offset += 4;
            }
            byte[] command = [0x03, 0x03, (byte)(page >> 16), (byte)(page >> 8), (byte)page, 0x01];
            Buffer.BlockCopy(command, 0, packet, offset, command.Length);
            // The board's echo of the commit marks the page done. A one-second timeout throws and
            // stops the remaining pages.
            WriteAndWaitFor(packet, command, TimeSpan.FromSeconds(1));
            if ((page + 1) % 10 == 0 || page + 1 == AnimationPages) progress?.Report((page + 1, AnimationPages));
        }
    }

    /// <summary>
    /// Only the first four reply bytes must echo the command, and the last two are the value, high
    /// byte first.
    /// </summary>
    private int ReadU16(int address)
    {
        byte[] command = [0x00, 0x30, 0x20, (byte)address, 0, 0];
        var response = Request(command, 4, TimeSpan.FromMilliseconds(750));
        return (response[4] << 8) | response[5];
    }

    /// <summary>
    /// The reply must match the first five command bytes, and its sixth byte is the data.
    /// </summary>
    private byte ReadFlashByte(int address)
    {
        byte[] command = [0x03, 0x00, (byte)(address >> 16), (byte)(address >> 8), (byte)address, 0x00];
        var response = Request(command, 5, TimeSpan.FromSeconds(1));
        return response[5];
    }

    /// <summary>
    /// Returns the first 6-byte window whose leading prefixLength bytes equal the command.
    /// </summary>
    private byte[] Request(byte[] packet, int prefixLength, TimeSpan timeout)
    {
        if (packet.Length != 6) throw new ArgumentException("MSU2命令必须是6字节。", nameof(packet));
        _port.Write(packet, 0, packet.Length);
        return WaitFor(packet, prefixLength, timeout);
    }

    private void WriteAndWaitFor(byte[] transaction, byte[] expected, TimeSpan timeout)
    {
        _port.Write(transaction, 0, transaction.Length);
        WaitForExactFast(expected, timeout);
    }

    /// <summary>
    /// Spins on BytesToRead rather than sleeping, and matches expected as a contiguous run anywhere
    /// in the stream.
    /// </summary>
    private void WaitForExactFast(byte[] expected, TimeSpan timeout)
    {
        var prefixMatched = 0;
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < timeout)
        {
            var available = _port.BytesToRead;
            if (available <= 0) { Thread.SpinWait(64); continue; }
            var count = _port.Read(_readScratch, 0, Math.Min(available, _readScratch.Length));
            for (var index = 0; index < count; index++)
            {
                var value = _readScratch[index];
                if (value == expected[prefixMatched])
                {
                    prefixMatched++;
                    if (prefixMatched == expected.Length) return;
                }
                else // Accept matching a new prefix on the same byte.
                    prefixMatched = value == expected[0] ? 1 : 0;
            }
        }
        throw new TimeoutException("等待主板页写入响应超时：" + Convert.ToHexString(expected));
    }

    /// <summary>
    /// Rescans the whole accumulated buffer on each pass, so bytes before the reply are skipped.
    /// The timeout message lists everything received.
    /// </summary>
    private byte[] WaitFor(byte[] expected, int prefixLength, TimeSpan timeout)
    {
        var bytes = new List<byte>(FlashPageSize);
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < timeout)
        {
            ReadAvailable(bytes);
            for (var start = 0; start + 6 <= bytes.Count; start++)
            {
                var match = true;
                for (var index = 0; index < prefixLength; index++)
                    if (bytes[start + index] != expected[index]) { match = false; break; }
                if (match) return bytes.GetRange(start, 6).ToArray();
            }
            Thread.Sleep(2);
        }
        throw new TimeoutException("等待主板响应超时：" + Convert.ToHexString(expected) + "；收到：" + Convert.ToHexString(bytes.ToArray()));
    }

    private byte[] ReadFor(TimeSpan duration)
    {
        var bytes = new List<byte>();
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < duration) { ReadAvailable(bytes); Thread.Sleep(3); }
        return bytes.ToArray();
    }

    private void DrainUntilQuiet(TimeSpan quiet, TimeSpan maximum)
    {
        var absolute = Stopwatch.StartNew();
        var sinceData = Stopwatch.StartNew();
        var scratch = new List<byte>();
        while (absolute.Elapsed < maximum && sinceData.Elapsed < quiet)
        {
            var before = scratch.Count;
            ReadAvailable(scratch);
            if (scratch.Count != before) sinceData.Restart();
            Thread.Sleep(2);
        }
    }

    /// <summary>
    /// Reads only bytes already buffered, so it does not wait for more.
    /// </summary>
    private void ReadAvailable(List<byte> target)
    {
        try
        {
            var count = _port.BytesToRead;
            if (count <= 0) return;
            var read = _port.Read(_readScratch, 0, Math.Min(count, _readScratch.Length));
            for (var index = 0; index < read; index++) target.Add(_readScratch[index]);
        }
        catch (TimeoutException) { }
    }

    /// <summary>
    /// Looks for 0, 'M', 'S', 'N' followed by two ASCII digits, and returns those digits or null.
    /// </summary>
    private static string? ParseFirmware(byte[] data)
    {
        for (var index = 0; index + 6 <= data.Length; index++)
            if (data[index] == 0 && data[index + 1] == 'M' && data[index + 2] == 'S' && data[index + 3] == 'N' &&
                char.IsAsciiDigit((char)data[index + 4]) && char.IsAsciiDigit((char)data[index + 5]))
                return Encoding.ASCII.GetString(data, index + 4, 2);
        return null;
    }

    public void Dispose()
    {
        // Dispose sits in finally, so the port is released even if Close throws.
        try { if (_port.IsOpen) _port.Close(); }
        finally { _port.Dispose(); }
    }
}
