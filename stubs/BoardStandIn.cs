/*
 * Emulates a board on the master side of a pseudo-terminal. A background thread polls and reads
 * the port, gathers the bytes into 6-byte commands, and answers each one by echoing it with some
 * bytes changed. Erase and page-write commands act on a 1 MiB array. 0x04 commands fill a 256-byte
 * page buffer and get no reply, and unknown commands are also ignored.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Msu2GifWriter.Tests;

/// <summary>
/// Stand-in for the KU-1 board, for the tests only: it opens a pseudo-terminal pair, hands out the
/// other end's path for Msu2Device and serves the board's side of the 6-byte protocol from a
/// 1 MiB flash of real state.
/// </summary>
internal sealed class BoardStandIn : IDisposable
{
    private const int FlashPageSize = 256;
    private const short PollIn = 1;
    private readonly int _master;
    private readonly byte[] _pageBuffer = new byte[FlashPageSize];
    private readonly Thread _thread;
    private volatile bool _stopped;

    public BoardStandIn(int width, int height, string controller)
    {
        (Width, Height) = (width, height);
        Array.Fill(Flash, (byte)0xFF);
        Encoding.ASCII.GetBytes(controller).CopyTo(Flash, 0xFFF08);
        _master = posix_openpt(0x102); // O_RDWR | O_NOCTTY
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            throw new IOException("无法打开伪终端：" + Marshal.GetLastPInvokeError());
        PortPath = Marshal.PtrToStringAnsi(ptsname(_master))!;
        _thread = new Thread(Serve) { IsBackground = true };
        _thread.Start();
    }

    public string PortPath { get; }

    public int Width { get; }

    public int Height { get; }

    public byte[] Flash { get; } = new byte[1 << 20];

    /// <summary>When set, the handshake is answered with its last byte changed.</summary>
    public bool WrongHandshake { get; init; }

    private void Serve()
    {
        var command = new byte[6];
        var filled = 0;
        var buffer = new byte[4096];
        var poll = new PollFd { Fd = _master, Events = PollIn };
        while (!_stopped)
        {
            // While no side holds the port open, reading fails at once; the poll paces the loop.
            if (Poll(ref poll, 1, 50) <= 0) continue;
            var count = (int)read(_master, buffer, buffer.Length);
            if (count <= 0) { Thread.Sleep(10); continue; }
            for (var index = 0; index < count; index++)
            {
                command[filled++] = buffer[index];
                if (filled < command.Length) continue;
                filled = 0;
                Answer(command);
            }
        }
    }

    private void Answer(byte[] command)
    {
        var reply = (byte[])command.Clone();
        switch (command[0], command[1])
        {
            case (0x00, (byte)'M'):
                if (WrongHandshake) reply[5] ^= 0xFF;
                break;
            case (0x00, 0x30):
                var value = command[3] == 0 ? Width : Height;
                (reply[4], reply[5]) = ((byte)(value >> 8), (byte)value);
                break;
            case (0x03, 0x00):
                reply[5] = Flash[Address(command)];
                break;
            case (0x03, 0x02):
                Array.Fill(Flash, (byte)0xFF, 0, ((command[4] << 8) | command[5]) * FlashPageSize);
                break;
            case (0x04, _):
                Array.Copy(command, 2, _pageBuffer, command[1] * 4, 4);
                return;
            case (0x03, 0x03):
                _pageBuffer.CopyTo(Flash, Address(command) * FlashPageSize);
                break;
            default:
                return;
        }
        write(_master, reply, reply.Length);
    }

    private static int Address(byte[] command) => (command[2] << 16) | (command[3] << 8) | command[4];

    public void Dispose()
    {
        _stopped = true;
        _thread.Join();
        close(_master);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
        public int Fd;
        public short Events;
        public short Revents;
    }

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc", EntryPoint = "poll")] private static extern int Poll(ref PollFd fd, uint count, int timeout);
    [DllImport("libc")] private static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc")] private static extern int close(int fd);
}
