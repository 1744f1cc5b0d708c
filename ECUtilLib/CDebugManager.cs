using System;
using System.Text;
using System.Text.RegularExpressions;

namespace ECUtilLib
{
    /// <summary>
    /// Keeps the last nBufferSize characters of what a link sends and receives, for the terminal
    /// window. Commands are shown on their own line after "> ". Received bytes are shown as text
    /// (Terminator turned into a line break, any other non-printable byte into its hex code in angle
    /// brackets) or, with BHex, as hex. While caching (binary data streaming during a run) BNone
    /// drops received data and BCompact shows only its size, and
    /// Updated is raised only by FireEvent and StopCaching.
    /// </summary>
    public class CDebugManager
    {
        public bool BHex;
        public bool BCompact;
        public bool BNone;
        public int nBufferSize = 65536;
        public string Terminator = "\r\n";

        public event EventHandler Updated;

        private readonly StringBuilder _cache = new StringBuilder();
        private bool _bCaching;
        private long _nAdded;

        public void StartCaching()
        {
            _bCaching = true;
        }

        public void StopCaching()
        {
            _bCaching = false;
            FireEvent();
        }

        public void FireEvent()
        {
            EventHandler handler = Updated;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public string GetText()
        {
            long nAdded;
            return GetText(out nAdded);
        }

        /// <summary>The cached text; nAdded counts every character ever added to the cache.</summary>
        public string GetText(out long nAdded)
        {
            lock (_cache)
            {
                nAdded = _nAdded;
                return _cache.ToString();
            }
        }

        public void AddCommand(string cmd)
        {
            lock (_cache)
            {
                int length = _cache.Length;
                StartLine();
                _cache.Append("> ").Append(cmd.TrimEnd('\r', '\n')).Append(Environment.NewLine);
                Trim(length);
            }
            Notify();
        }

        public void AddData(byte[] data)
        {
            AddData(data, data.Length, 0);
        }

        public void AddData(byte[] data, int count, int offset)
        {
            lock (_cache)
            {
                int length = _cache.Length;
                if (_bCaching && BNone)
                {
                    return;
                }
                if (_bCaching && BCompact)
                {
                    StartLine();
                    _cache.Append("[").Append(count).Append(" bytes]").Append(Environment.NewLine);
                }
                else if (BHex)
                {
                    StartLine();
                    for (int i = offset; i < offset + count; i++)
                    {
                        _cache.Append(data[i].ToString("X2")).Append(' ');
                    }
                    _cache.Append(Environment.NewLine);
                }
                else
                {
                    string text = Regex.Replace(Utils.GetString(data, offset, count), "[^\\x20-\\x7E\\r\\n\\t]", m => "<" + ((int)m.Value[0]).ToString("X2") + ">");
                    if (!string.IsNullOrEmpty(Terminator))
                    {
                        text = text.Replace(Terminator, Environment.NewLine);
                    }
                    _cache.Append(text);
                }
                Trim(length);
            }
            Notify();
        }

        private void StartLine()
        {
            if (_cache.Length > 0 && _cache[_cache.Length - 1] != '\n')
            {
                _cache.Append(Environment.NewLine);
            }
        }

        private void Trim(int length)
        {
            _nAdded += _cache.Length - length;
            if (nBufferSize > 0 && _cache.Length > nBufferSize)
            {
                _cache.Remove(0, _cache.Length - nBufferSize);
            }
        }

        private void Notify()
        {
            if (!_bCaching)
            {
                FireEvent();
            }
        }
    }
}
