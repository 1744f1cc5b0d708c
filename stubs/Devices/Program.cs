// Stand-in for the instruments the plug-ins drive over their EtherNet link (BelraBex.ECTCPLink):
// the EC301 potentiostat (DorviDor), the QCM200 crystal microbalance (MelroTor) and the SR780
// analyzer (ZenteNia). No instrument exists here; each device listens on 127.0.0.1 and answers
// as the instrument would with a dummy load on it.
// Usage: mono Devices.exe [-v] ec301|qcm200|sr780 [port] [--release x.yy] [ec301|qcm200|sr780 [port] ...]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Devices
{
    public static class Program
    {
        // CommunicationSettings, ECTCPLink and the QCM/SR780 constructors all name port 1680.
        private const int DefaultPort = 1680;
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly Dictionary<int, TcpListener> Listeners = new Dictionary<int, TcpListener>();

        /// <summary>-v: print every command line received.</summary>
        public static bool Verbose;

        /// <summary>Device time in seconds since the program started.</summary>
        public static double Now
        {
            get { return Clock.Elapsed.TotalSeconds; }
        }

        private static int Main(string[] args)
        {
            int started = 0;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-v")
                {
                    Verbose = true;
                    continue;
                }
                string name = args[i];
                if (Create(name, null) == null)
                {
                    return Usage();
                }
                int port;
                if (i + 1 < args.Length && int.TryParse(args[i + 1], out port))
                {
                    i++;
                }
                else
                {
                    port = DefaultPort;
                }
                string release = "3.00";
                if (i + 2 < args.Length && args[i + 1] == "--release")
                {
                    release = args[i + 2];
                    i += 2;
                }
                Console.WriteLine("{0} listening on 127.0.0.1:{1}", name.ToLowerInvariant(), Start(name, port, release));
                started++;
            }
            if (started == 0)
            {
                return Usage();
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// Starts a device listening on 127.0.0.1:port (0 = a free port) on a background thread and
        /// returns the port it listens on; Stop(port) ends it. release: the EC301's firmware release.
        /// </summary>
        public static int Start(string name, int port, string release = "3.00")
        {
            Device device = Create(name, release);
            if (device == null)
            {
                throw new ArgumentException("unknown device " + name);
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            lock (Listeners)
            {
                Listeners[port] = listener;
            }
            Thread thread = new Thread(() => Serve(device, listener));
            thread.IsBackground = true;
            thread.Start();
            return port;
        }

        /// <summary>Stops the listener Start opened on this port; a client still connected is served to its end.</summary>
        public static void Stop(int port)
        {
            lock (Listeners)
            {
                TcpListener listener;
                if (Listeners.TryGetValue(port, out listener))
                {
                    listener.Stop();
                    Listeners.Remove(port);
                }
            }
        }

        private static int Usage()
        {
            Console.Error.WriteLine("usage: mono Devices.exe [-v] ec301|qcm200|sr780 [port] [--release x.yy] [...]   (default port {0})", DefaultPort);
            return 1;
        }

        private static Device Create(string name, string release)
        {
            switch (name.ToLowerInvariant())
            {
                case "ec301": return new Ec301(release);
                case "qcm200": return new Qcm200();
                case "sr780": return new Sr780();
                default: return null;
            }
        }

        /// <summary>One client at a time; the device keeps its settings between clients.</summary>
        private static void Serve(Device device, TcpListener listener)
        {
            while (true)
            {
                Socket socket;
                try
                {
                    socket = listener.AcceptSocket();
                }
                catch (Exception)
                {
                    return;
                }
                Console.WriteLine("{0}: client {1} connected", device.Name, socket.RemoteEndPoint);
                try
                {
                    device.Serve(new Connection(socket));
                }
                catch (SocketException)
                {
                }
                catch (Exception ex)
                {
                    Console.WriteLine("{0}: {1}", device.Name, ex);
                }
                socket.Close();
                Console.WriteLine("{0}: client disconnected", device.Name);
            }
        }
    }

    /// <summary>Bytes received from one client, and the replies sent back to it.</summary>
    internal sealed class Connection
    {
        private readonly Socket _socket;
        private readonly byte[] _buffer = new byte[65536];

        public readonly List<byte> Input = new List<byte>();

        public Connection(Socket socket)
        {
            _socket = socket;
            _socket.NoDelay = true;
        }

        /// <summary>Waits up to ms for bytes and appends them to Input; false once the client has closed.</summary>
        public bool Receive(int ms)
        {
            if (!_socket.Poll(ms * 1000, SelectMode.SelectRead))
            {
                return true;
            }
            int n = _socket.Receive(_buffer);
            if (n <= 0)
            {
                return false;
            }
            Input.AddRange(new ArraySegment<byte>(_buffer, 0, n));
            return true;
        }

        /// <summary>Takes the next line ended by CR or LF (CR LF counts once); null while none is complete.</summary>
        public string TakeLine()
        {
            int i = Input.FindIndex(b => b == 13 || b == 10);
            if (i < 0)
            {
                return null;
            }
            StringBuilder line = new StringBuilder(i);
            for (int k = 0; k < i; k++)
            {
                line.Append((char)Input[k]);
            }
            int end = i + 1;
            if (Input[i] == 13 && end < Input.Count && Input[end] == 10)
            {
                end++;
            }
            Input.RemoveRange(0, end);
            return line.ToString();
        }

        /// <summary>Sends one reply line; ECTCPLink.ReadLine waits for CR LF.</summary>
        public void SendLine(string text)
        {
            byte[] bytes = new byte[text.Length + 2];
            for (int i = 0; i < text.Length; i++)
            {
                bytes[i] = (byte)text[i];
            }
            bytes[text.Length] = 13;
            bytes[text.Length + 1] = 10;
            Send(bytes);
        }

        public void Send(byte[] bytes)
        {
            _socket.Send(bytes, 0, bytes.Length, SocketFlags.None);
        }
    }

    /// <summary>Base of the stand-ins: a set command stores its value, the matching query answers it.</summary>
    internal abstract class Device
    {
        protected readonly Dictionary<string, string> Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public abstract string Name { get; }

        public abstract void Serve(Connection connection);

        /// <summary>"NAME a b v" keeps v under "NAME a b".</summary>
        protected void Store(string name, string[] args)
        {
            if (args.Length > 0)
            {
                Settings[Key(name, args, args.Length - 1)] = args[args.Length - 1];
            }
        }

        /// <summary>"NAME? a b" answers what "NAME a b v" stored.</summary>
        protected string Recall(string name, string[] args, string fallback)
        {
            string value;
            return Settings.TryGetValue(Key(name, args, args.Length), out value) ? value : fallback;
        }

        protected double Number(string key, double fallback)
        {
            string value;
            return Settings.TryGetValue(key, out value) ? Parse(value, fallback) : fallback;
        }

        protected static double Parse(string text, double fallback)
        {
            double value;
            return double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        protected static string Format(double value)
        {
            return value.ToString("G7", CultureInfo.InvariantCulture);
        }

        protected static string[] Args(string[] parts)
        {
            string[] args = new string[parts.Length - 1];
            Array.Copy(parts, 1, args, 0, args.Length);
            return args;
        }

        protected static string Arg(string[] args, int index)
        {
            return index < args.Length ? args[index] : string.Empty;
        }

        private static string Key(string name, string[] args, int count)
        {
            return count == 0 ? name : name + " " + string.Join(" ", args, 0, count);
        }
    }
}
