// Stand-in for the Pod, the serial audio device (a device is not rebuilt). It opens a
// pseudo-terminal, links it to a free /dev/ttyUSB* name as a Pod plugged in over USB appears, and
// answers the Pod's line protocol: every reply line ends with CR and a reply ends with '>' at the
// start of a line. INIT answers INITOK; asleep, it answers IDLE to all until WAKE answers READY; HELP lists
// every key as "KEY=value text"; INFO gives a few firmware lines; KEY=value stores a writable key
// (an attenuation only within the attenuation limits) and echoes the command; anything else
// answers '?'. Its state is readable by the other stand-ins
// in the process (the sound level meter reads it).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace StandIns
{
    public sealed class StandInPod : IDisposable
    {
        /// <summary>The Pod's codes: 0 is the oscillator, 1 the audio input.</summary>
        public const int SourceOscillator = 0;
        public const int SourceAudioInput = 1;

        private static readonly (string code, int value, string text)[] keys =
        {
            ("FV", 3, "Firmware Version"), ("RM", 1, "Right Mute"), ("LM", 1, "Left Mute"),
            ("RP", 0, "Right Pulsing"), ("LP", 0, "Left Pulsing"), ("RS", SourceOscillator, "Right Source"),
            ("LS", SourceOscillator, "Left Source"), ("RA", 350, "Right Attenuation"), ("LA", 350, "Left Attenuation"),
            ("RT", 2, "Right Filter Type"), ("LT", 2, "Left Filter Type"), ("RG", 20, "Right Preamp Gain"),
            ("LG", 20, "Left Preamp Gain"), ("RF", 1000, "Right Filter Freq"), ("LF", 1000, "Left Filter Freq"),
            ("SF", 1000, "Sine Freq"), ("MS", 0, "Mic Select"), ("MI", 0, "Memory Store Index"),
            ("MV", 0, "Memory Store Value"), ("MA", 0, "Memory Auto Index"), ("SS", 0, "Set Sync"),
            ("PP", 50, "Pulse Present Time"), ("PM", 50, "Pulse Mute Time"), ("LL", 0, "Lower Attenuation Limit"),
            ("UL", 1599, "Upper Attenuation Limit"), ("SC", 0, "Sine Freq Cal"), ("RC", 0, "Right Freq Cal"),
            ("LC", 0, "Left Freq Cal"), ("RV", 0, "Right VU Meter"), ("LV", 0, "Left VU Meter"),
            ("DC", 0, "Dial Count"), ("KR", 0, "Keys Read"), ("DR", 0, "Dial Reset"),
        };

        /// <summary>Keys the device reports but does not take.</summary>
        private static readonly HashSet<string> readOnlyKeys = new HashSet<string> { "FV", "RV", "LV", "KR" };

        private readonly Dictionary<string, int> state = keys.ToDictionary(k => k.code, k => k.value);
        private readonly bool answers;
        private readonly List<string> received = new List<string>();
        private int masterFd = -1;
        private volatile bool running;
        private Thread thread;
        private bool asleep;

        /// <summary>The Pod that was plugged in last and is still running.</summary>
        public static StandInPod Current { get; private set; }

        /// <summary>The /dev/ttyUSB* link to the terminal.</summary>
        public string PortName { get; private set; }

        /// <param name="asleep">Answers IDLE until it is woken.</param>
        /// <param name="answers">False for a port where nothing answers.</param>
        public StandInPod(bool asleep = false, bool answers = true)
        {
            this.asleep = asleep;
            this.answers = answers;
        }

        public int this[string code]
        {
            get
            {
                lock (state)
                    return state[code];
            }
        }

        /// <summary>The commands received so far.</summary>
        public string[] Received
        {
            get
            {
                lock (received)
                    return received.ToArray();
            }
        }

        /// <summary>Opens the terminal, links it and starts answering.</summary>
        public StandInPod Start()
        {
            masterFd = posix_openpt(O_RDWR | O_NOCTTY);
            if (masterFd < 0 || grantpt(masterFd) != 0 || unlockpt(masterFd) != 0)
                throw new IOException("Unable to open a pseudo-terminal, errno " + Marshal.GetLastPInvokeError());
            var name = new byte[256];
            if (ptsname_r(masterFd, name, (UIntPtr)name.Length) != 0)
                throw new IOException("Unable to name the pseudo-terminal");
            string terminal = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));

            // Raw mode: no echo and no line editing, as a serial line.
            var termios = new byte[256];
            if (tcgetattr(masterFd, termios) == 0)
            {
                cfmakeraw(termios);
                tcsetattr(masterFd, 0, termios);
            }

            for (int i = 0; PortName == null; i++)
            {
                string link = "/dev/ttyUSB" + i;
                if (File.Exists(link) || new FileInfo(link).LinkTarget != null)
                    continue;
                File.CreateSymbolicLink(link, terminal);
                PortName = link;
            }
            AppDomain.CurrentDomain.ProcessExit += RemoveLink;

            running = true;
            thread = new Thread(Run) { IsBackground = true, Name = "StandInPod " + PortName };
            thread.Start();
            Current = this;
            return this;
        }

        /// <summary>The main settings, as "LM=1 RM=1 ...".</summary>
        public string Describe() => string.Join(" ",
            new[] { "LM", "RM", "LS", "RS", "LA", "RA", "LG", "RG", "LT", "RT", "LF", "RF", "SF", "LP", "RP", "PP", "PM" }
                .Select(code => $"{code}={this[code]}"));

        private void Run()
        {
            var line = new List<byte>();
            var buffer = new byte[1024];
            var poll = new PollFd { fd = masterFd, events = POLLIN };
            while (running)
            {
                poll.revents = 0;
                if (PollOne(ref poll, 100) <= 0)
                    continue;
                if ((poll.revents & POLLIN) == 0)
                {
                    // No one holds the port open yet.
                    Thread.Sleep(20);
                    continue;
                }
                int count = (int)read(masterFd, buffer, (IntPtr)buffer.Length);
                if (count <= 0)
                {
                    Thread.Sleep(20);
                    continue;
                }
                for (int i = 0; i < count; i++)
                {
                    if (buffer[i] != '\r' && buffer[i] != '\n')
                    {
                        line.Add(buffer[i]);
                        continue;
                    }
                    if (line.Count == 0)
                        continue;
                    string command = Encoding.UTF8.GetString(line.ToArray());
                    line.Clear();
                    lock (received)
                        received.Add(command);
                    if (answers)
                        Reply(Answer(command));
                }
            }
        }

        private IEnumerable<string> Answer(string command)
        {
            if (asleep)
            {
                asleep = command != "WAKE";
                return new[] { asleep ? "IDLE" : "READY" };
            }
            switch (command)
            {
                case "INIT":
                    return new[] { "INITOK" };
                case "HELP":
                    return keys.Select(k => $"{k.code}={this[k.code]} {k.text}");
                case "INFO":
                    return new[] { "Pod stand-in", $"Firmware version {this["FV"]}", "Serial 19200 8N1" };
            }

            int equals = command.IndexOf('=');
            if (equals > 0)
            {
                string code = command.Substring(0, equals);
                if (state.ContainsKey(code) && !readOnlyKeys.Contains(code) && int.TryParse(command.Substring(equals + 1), out int value)
                    && (code[1] != 'A' || (value >= this["LL"] && value <= this["UL"])))
                {
                    lock (state)
                        state[code] = value;
                    return new[] { command };
                }
            }
            return new[] { "?" };
        }

        private void Reply(IEnumerable<string> lines)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(string.Concat(lines.Select(l => l + "\r")) + ">");
            write(masterFd, bytes, (IntPtr)bytes.Length);
        }

        private void RemoveLink(object sender, EventArgs e)
        {
            if (PortName != null && new FileInfo(PortName).LinkTarget != null)
                File.Delete(PortName);
        }

        /// <summary>Unplugs the Pod: stops answering, closes the terminal and removes the link.</summary>
        public void Dispose()
        {
            if (!running)
                return;
            running = false;
            thread.Join();
            close(masterFd);
            RemoveLink(null, null);
            AppDomain.CurrentDomain.ProcessExit -= RemoveLink;
            if (Current == this)
                Current = null;
        }

        #region libc

        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        private static int PollOne(ref PollFd fd, int timeoutMs) => poll(ref fd, (UIntPtr)1, timeoutMs);

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int ptsname_r(int fd, byte[] buf, UIntPtr buflen);

        [DllImport("libc", SetLastError = true)]
        private static extern int tcgetattr(int fd, byte[] termios);

        [DllImport("libc", SetLastError = true)]
        private static extern void cfmakeraw(byte[] termios);

        [DllImport("libc", SetLastError = true)]
        private static extern int tcsetattr(int fd, int optionalActions, byte[] termios);

        [DllImport("libc", SetLastError = true)]
        private static extern int poll(ref PollFd fds, UIntPtr nfds, int timeout);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr read(int fd, byte[] buf, IntPtr count);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr write(int fd, byte[] buf, IntPtr count);

        [DllImport("libc", SetLastError = true)]
        private static extern int close(int fd);

        #endregion
    }
}
