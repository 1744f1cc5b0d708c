using System;
using System.IO;
using System.Text;
using System.Threading;

namespace ECUtilLib
{
    public enum DelType { TAB, SPACE, COMMA }

    public enum eFormatType { Fixed, Scientific }

    internal static class LogPath
    {
        // The callers join folders with '\'; elsewhere that would end up inside the file name.
        public static string Local(string fileName)
        {
            return fileName.Replace('\\', Path.DirectorySeparatorChar);
        }
    }

    /// <summary>
    /// Plain text file writer.
    /// </summary>
    public class CLogger
    {
        public bool bLogging = true;
        public string FileName = "Log.txt";
        private StreamWriter _writer;

        /// <summary>
        /// Creates the file, replacing an older one of the same name.
        /// </summary>
        public void OpenNew()
        {
            Close();
            _writer = new StreamWriter(LogPath.Local(FileName), false);
        }

        public void Write(string text)
        {
            _writer.Write(text);
            _writer.Flush();
        }

        public void Close()
        {
            if (_writer != null)
            {
                _writer.Close();
                _writer = null;
            }
        }
    }

    /// <summary>
    /// Collects link errors in memory and appends them to FileName on a flush.
    /// </summary>
    public class CErrorLogger
    {
        public bool bLogging = true;
        public string FileName = "ErrorLog.txt";
        private readonly StringBuilder _buffer = new StringBuilder();

        public void WriteToBuffer(string text)
        {
            lock (_buffer)
            {
                _buffer.Append(text);
            }
        }

        public void FlushBuffer()
        {
            lock (_buffer)
            {
                if (_buffer.Length > 0)
                {
                    File.AppendAllText(LogPath.Local(FileName), _buffer.ToString());
                    _buffer.Clear();
                }
            }
        }

        public void WriteAndFlush(string text)
        {
            lock (_buffer)
            {
                _buffer.Append(text);
                FlushBuffer();
            }
        }
    }

    /// <summary>
    /// Writes run data to a file. The experiment appends formatted lines to a buffer, and the buffer
    /// goes to the file on Write() (started each time the tick interval has Elapsed), FlushData or
    /// WaitClose.
    /// </summary>
    public class CDataLogger
    {
        private const int TickIntervalMs = 1000;

        public bool bLogging = false;
        public string LogDir = ".";
        public string FileName = string.Empty;
        public DelType Delimiter = DelType.TAB;
        public uint LogPrecision = 6;
        public eFormatType FormatType = eFormatType.Scientific;
        public bool EnabledTickCounter = true;

        private readonly StringBuilder _buffer = new StringBuilder();
        private readonly object _bufferLock = new object();
        private readonly object _fileLock = new object();
        private StreamWriter _writer;
        private DateTime _lastWrite = DateTime.Now;

        public bool bOpen
        {
            get { return _writer != null; }
        }

        /// <summary>
        /// True once the tick interval has passed since the file was opened or last written.
        /// </summary>
        public bool Elapsed
        {
            get { return (DateTime.Now - _lastWrite).TotalMilliseconds >= TickIntervalMs; }
        }

        public bool Open()
        {
            lock (_fileLock)
            {
                try
                {
                    if (_writer != null)
                    {
                        _writer.Close();
                    }
                    string path = LogPath.Local(FileName);
                    string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    _writer = new StreamWriter(path, false);
                    _lastWrite = DateTime.Now;
                    return true;
                }
                catch (Exception)
                {
                    _writer = null;
                    return false;
                }
            }
        }

        public void LockBuffer()
        {
            Monitor.Enter(_bufferLock);
        }

        public void UnLockBuffer()
        {
            Monitor.Exit(_bufferLock);
        }

        public void AppendBuffer(string text)
        {
            lock (_bufferLock)
            {
                _buffer.Append(text);
            }
        }

        /// <summary>
        /// Writes text straight to the open file.
        /// </summary>
        public bool Write(string text)
        {
            lock (_fileLock)
            {
                if (_writer == null)
                {
                    return false;
                }
                _writer.Write(text);
                _writer.Flush();
                return true;
            }
        }

        /// <summary>
        /// Moves the buffered lines to the open file.
        /// </summary>
        public bool Write()
        {
            lock (_fileLock)
            {
                if (_writer == null)
                {
                    return false;
                }
                return Write(TakeBuffer());
            }
        }

        /// <summary>
        /// AsyncCallback for the background Write(): restarts the tick interval.
        /// </summary>
        public void RecordTimeStamp(IAsyncResult result)
        {
            _lastWrite = DateTime.Now;
        }

        /// <summary>
        /// Writes the buffer to the open file, or appends it to FileName when none is open.
        /// </summary>
        public void FlushData()
        {
            lock (_fileLock)
            {
                if (_writer != null)
                {
                    Write();
                }
                else
                {
                    File.AppendAllText(LogPath.Local(FileName), TakeBuffer());
                }
            }
        }

        /// <summary>
        /// Waits for a write in progress, writes what is buffered and closes the file.
        /// </summary>
        public void WaitClose()
        {
            lock (_fileLock)
            {
                if (_writer != null)
                {
                    Write();
                    _writer.Close();
                    _writer = null;
                }
            }
        }

        private string TakeBuffer()
        {
            lock (_bufferLock)
            {
                string text = _buffer.ToString();
                _buffer.Clear();
                return text;
            }
        }
    }
}
