/*
 * Provides a serial text link, a Socket subclass and a periodic timer. CSerialConnector holds at
 * most one SerialPort: Connect replaces any open port, SendCommand and ReadLine act only while it
 * is open, and each line read is echoed, with its terminator, into the optional CDebugManager.
 * CMMTimer wraps System.Threading.Timer, recreates it on each Start and guards its handler with a
 * lock so ticks never overlap.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;

namespace ECUtilLib
{
    /// <summary>
    /// Text line connection over a serial port.
    /// </summary>
    public class CSerialConnector
    {
        public string deviceName = "COM1";
        public int BaudRate = 9600;
        public CDebugManager DebugManager;
        private SerialPort _port;

        public bool bConnected
        {
            get { return _port != null && _port.IsOpen; }
        }

        public bool Connect()
        {
            try
            {
                // Closes any port left from an earlier Connect before opening the new one.
                Disconnect();
                _port = new SerialPort(deviceName, BaudRate);
                _port.Open();
                return true;
            }
            catch (Exception)
            {
                // A failed open leaves no port object, so bConnected stays false.
                _port = null;
                return false;
            }
        }

        public void Disconnect()
        {
            if (_port != null)
            {
                _port.Close();
                _port = null;
            }
        }

        public bool SendCommand(string cmd)
        {
            if (!bConnected)
            {
                return false;
            }
            try
            {
                _port.Write(cmd);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads up to terminator within ms milliseconds. line gets the text without the
        /// terminator (empty on a timeout); the return value is its length.
        /// </summary>
        public int ReadLine(ref string line, string terminator, int ms)
        {
            line = string.Empty;
            if (!bConnected)
            {
                return 0;
            }
            try
            {
                // SerialPort.ReadLine stops at NewLine and drops it, so each call can use its own
                // terminator; for the reply OK\r\n with terminator \r\n, line is OK and 2 is
                // returned.
                _port.NewLine = terminator;
                _port.ReadTimeout = ms;
                line = _port.ReadLine();
            }
            catch (TimeoutException)
            {
                // A timeout gives 0 and an empty line, as an empty reply does; other exceptions
                // reach the caller.
                return 0;
            }
            if (DebugManager != null)
            {
                // The terminator is added back so the debug view gets the whole reply and can turn
                // it into a line break.
                DebugManager.AddData(Utils.GetBytes(line + terminator));
            }
            return line.Length;
        }
    }

    public class TimerSocket : Socket
    {
        public TimerSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
            : base(addressFamily, socketType, protocolType)
        {
        }
    }

    /// <summary>
    /// Periodic timer with the handler shape of the winmm multimedia timer. A tick that comes
    /// while the handler still runs is skipped, so the handler never runs twice at once.
    /// </summary>
    public class CMMTimer
    {
        public delegate void TimerEventHandler(uint id, uint msg, ref int userCtx, int rsv1, int rsv2);

        public int Interval = 100;
        public bool Enabled;
        private readonly TimerEventHandler _handler;
        private readonly object _busy = new object();
        private Timer _timer;

        public CMMTimer(TimerEventHandler handler)
        {
            _handler = handler;
        }

        public void Start()
        {
            Stop();
            // The first tick and every later one come Interval ms apart; a new Interval applies
            // only from the next Start.
            _timer = new Timer(OnTick, null, Interval, Interval);
        }

        public void Stop()
        {
            Timer timer = _timer;
            _timer = null;
            if (timer != null)
            {
                timer.Dispose();
            }
        }

        private void OnTick(object state)
        {
            if (!Monitor.TryEnter(_busy))
            {
                return;
            }
            try
            {
                // Each call gets zero for id, msg and both reserved values and a fresh userCtx of
                // 0, so a change the handler makes to it is not kept.
                int userCtx = 0;
                _handler(0, 0, ref userCtx, 0, 0);
            }
            finally
            {
                Monitor.Exit(_busy);
            }
        }
    }
}
