// This stands in for the sensor on its serial line. It is no real device: it serves a
// pseudo-terminal, links its slave side to the path given as the first argument and streams
// 10-bit samples of the signal given by the rest, 1638.4 a second, in the sensor's two-byte
// format. Start it first, then the program with /port <that path>.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace SensorStub
{
    class Program
    {
        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int actions, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, uint nfds, int timeout);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buf, IntPtr count);

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const int TCSANOW = 0;
        private const short POLLHUP = 0x10;

        // The program's own constants: 1638.4 samples a second, 4096 mV / 1024 / 744.192 per count.
        private static double sampling_frequency = 1638.4;
        private static double LSBmV = 4096.0 / 1024 / 744.192;

        static void Main(string[] args)
        {
            double[] amplitude_mv = new double[args.Length - 1];
            double[] frequency_hz = new double[args.Length - 1];
            for (int i = 1; i < args.Length; i++)
            {
                string[] part = args[i].Split('@');
                amplitude_mv[i - 1] = double.Parse(part[0], CultureInfo.InvariantCulture);
                frequency_hz[i - 1] = double.Parse(part[1], CultureInfo.InvariantCulture);
            }

            int master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("Cannot open a pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            string slave_name = Marshal.PtrToStringAnsi(ptsname(master));

            // Raw mode on the slave, so no byte of a sample is translated or taken as a control character.
            byte[] termios = new byte[256];
            int slave = open(slave_name, O_RDWR | O_NOCTTY);
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, TCSANOW, termios);
            close(slave);

            File.Delete(args[0]);
            File.CreateSymbolicLink(args[0], slave_name);
            Console.WriteLine(args[0] + " -> " + slave_name);

            PollFd pfd = new PollFd { fd = master };
            Stopwatch clock = Stopwatch.StartNew();
            long sent = 0;

            while (true)
            {
                Thread.Sleep(5);
                long due = (long)(clock.Elapsed.TotalSeconds * sampling_frequency);

                // While no one has the slave open, the samples that fall due are dropped.
                pfd.revents = 0;
                poll(ref pfd, 1, 0);
                if ((pfd.revents & POLLHUP) != 0)
                {
                    sent = due;
                    continue;
                }

                byte[] buf = new byte[2 * (due - sent)];
                for (int n = 0; sent < due; sent++, n += 2)
                {
                    double mv = 0.0;
                    for (int k = 0; k < amplitude_mv.Length; k++)
                        mv += amplitude_mv[k] * Math.Sin(2 * Math.PI * frequency_hz[k] * sent / sampling_frequency);

                    int value = Math.Clamp((int)Math.Round(512 + mv / LSBmV), 0, 1023);

                    // Bits 9..7 go first in a byte with bit 7 clear, then bits 6..0 with bit 7 set.
                    buf[n] = (byte)((value >> 7) & 0x07);
                    buf[n + 1] = (byte)(0x80 | (value & 0x7F));
                }
                write(master, buf, (IntPtr)buf.Length);
            }
        }
    }
}
