/*
 * Defines the base communication link that concrete transports override. Connection, read, write
 * and buffer operations are virtual and here do nothing, report false or return zero, so only a
 * subclass gives them behaviour. The base also supplies reader-writer locks that subclasses use to
 * serialise access to a receive buffer, the connection, and read or write operations. It adds a
 * monitor event, a debug manager hook, and a check for a binary frame header made of six bytes: a
 * frame marker, a four-byte length and a checksum seeded with SEED.
 */
using System;
using System.Text;

using System.Threading;
using ECUtilLib;

namespace BelraBex
{
    [Serializable()]
    public class ComLink : System.Runtime.Serialization.ISerializable
    {
        private string _errorMessage = string.Empty;
        [System.ComponentModel.Browsable(false)]
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { _errorMessage = value; }
        }

        public event MonitorEventHandler FuncAfterMonitor;

        private LabInstrument _instrument;

        [System.ComponentModel.Browsable(false)]
        public LabInstrument Instrument
        {
            get { return _instrument; }
            set { _instrument = value; }
        }

        protected System.Threading.ReaderWriterLock rwBufferLock = new System.Threading.ReaderWriterLock();
        protected System.Threading.ReaderWriterLock rwConnectionLock = new System.Threading.ReaderWriterLock();
        protected System.Threading.ReaderWriterLock rwWriteOnlyLock = new System.Threading.ReaderWriterLock();
        protected System.Threading.ReaderWriterLock rwReadOnlyLock = new System.Threading.ReaderWriterLock();
        private object lockWriteObject = new object();
        private int rwWriteOnlyLockCount;
        private object lockReadObject = new object();
        private int rwReadOnlyLockCount;

        public ComLink()
        {
        }

        /// <summary>
        /// The serialization constructor and GetObjectData store and restore nothing for the base,
        /// so flags, instrument and debug manager come back at their defaults; derived classes add
        /// their own entries.
        /// </summary>
        protected ComLink(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
        }

        public virtual void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
        }

        protected int READBLOCK_SIZE = 2048;

        protected const byte FRAMEMARKER = 0x1F;
        protected const byte SEED = 0X13/*19*/;
        public const byte LF = 10;
        public const byte CR = 13;

        protected bool _bEnabled;

        [System.ComponentModel.Browsable(false)]
        public bool bEnabled
        {
            get { return _bEnabled; }
            set { _bEnabled = value; }
        }

        protected bool _bAccessible;

        [System.ComponentModel.Browsable(false)]
        public bool bAccessible
        {
            get { return _bAccessible; }
            set { _bAccessible = value; }
        }

        protected bool _bKnownDevice;
        [System.ComponentModel.Browsable(false)]
        public bool bKnownDevice
        {
            get { return _bKnownDevice; }
            set { _bKnownDevice = value; }
        }

        protected bool _bDebug;

        [System.ComponentModel.Browsable(false)]
        public bool bDebug
        {
            get { return _bDebug; }
            set { _bDebug = value; }
        }

        public virtual LinkType getLinkType()
        {
            return LinkType.Base;
        }

        #region "Debug"

        private CDebugManager m_debugManager = null;
        [System.ComponentModel.Browsable(false)]
        public CDebugManager DebugManager
        {
            get { return m_debugManager; }
            set { m_debugManager = value; }
        }

        /// <summary>
        /// Requires DebugManager to be assigned first, since the call is made on it directly;
        /// StopCaching has the same precondition.
        /// </summary>
        public void StartCaching()
        {
            m_debugManager.StartCaching();
        }

        public void StopCaching()
        {
            m_debugManager.StopCaching();
        }

        #endregion

        protected void Lock()
        {
            // A timeout of -1 waits indefinitely. Lock and Unlock must be paired on the same
            // thread, because ReleaseWriterLock throws when the calling thread does not hold the
            // writer lock.
            rwConnectionLock.AcquireWriterLock(-1);
        }

        protected void Unlock()
        {
            rwConnectionLock.ReleaseWriterLock();
        }

        /// <summary>
        /// Returns true only when the other link is a plain base link; the type of this link is
        /// never consulted.
        /// </summary>
        public virtual bool CompareTo(ComLink link)
        {
            //used because the ComLink class is not as versatile as all the 
            //specialized children. When looking for a comlink port match to a 
            //specific ComLink port GPIB 7 say, this ensures the instrument recognises
            //the port specifed it does not specialise to.
            if (link.getLinkType() == LinkType.Base)
                return true;
            else
                return false;
        }

        protected void LockBuffer()
        {
            rwBufferLock.AcquireWriterLock(-1);
        }

        protected void UnlockBuffer()
        {
            rwBufferLock.ReleaseWriterLock();

        }

        protected void LockWrite()
        {
            rwWriteOnlyLock.AcquireWriterLock(-1);
            // The counter records how many LockWrite holds are not yet matched by UnlockWrite. It
            // is changed under lockWriteObject so concurrent updates are not lost.
            lock (lockWriteObject)
            {
                rwWriteOnlyLockCount++;
            }
        }

        protected void UnlockWrite()
        {
            lock (lockWriteObject)
            {
                rwWriteOnlyLockCount--;
            }

            rwWriteOnlyLock.ReleaseWriterLock();
        }

        protected void LockRead()
        {
            // This takes a reader lock, so several threads can be inside LockRead at once; that is
            // why the counter needs lockReadObject to stay exact.
            rwReadOnlyLock.AcquireReaderLock(-1);
            lock (lockReadObject)
            {
                rwReadOnlyLockCount++;
            }
        }

        protected void UnlockRead()
        {

            lock (lockReadObject)
            {
                rwReadOnlyLockCount--;
            }

            rwReadOnlyLock.ReleaseReaderLock();
        }

        public virtual bool Connect()
        {
            return false;
        }

        public virtual string GetDeviceName()
        {
            return "";
        }

        public virtual bool Disconnect()
        {
            return false;
        }

        /// <summary>
        /// Raises FuncAfterMonitor with this link as sender, and does nothing when no handler is
        /// attached.
        /// </summary>
        protected void OnMonitorEvent(EventArgs e)
        {
            if (FuncAfterMonitor != null)
            {
                FuncAfterMonitor(this, e);
            }
        }

        public virtual void Write(string cmd, bool bConsole)
        {
        }
        /// <summary>
        /// Forwards with bConsole false, so subclasses only need to override the two-argument form.
        /// </summary>
        public void Write(string cmd)
        {
            Write(cmd, false);
        }

        /// <summary>
        /// Text mode ReadLine
        /// </summary>
        /// <param name="buff">return Line data</param>
        /// <param name="nMilliseconds">Read timeout millseconds </param>
        /// <returns>return the length of read</returns>
        public virtual int ReadLine(ref StringBuilder buff, int nMilliseconds)
        {
            return 0;
        }

        /// <summary>
        /// Binary mode ReadLine
        /// </summary>
        /// <param name="buff">return Line data</param>
        /// <param name="nMilliseconds">Read timeout millseconds </param>
        /// <param name="waitBytes">packet header</param>
        /// <returns>return the length of read</returns>
        public virtual int ReadLine(ref StringBuilder buff, int nMilliseconds, byte[] waitBytes)
        {
            return 0;
        }

        public virtual void ExtraStartInit()
        {
        }

        public virtual void ExtraStopInit()
        {
        }

        public virtual bool IsConnected()
        {
            return false;
        }
        
        public virtual int ReadBytes(int len, byte[] bdbuff)
        {
            return 0;
        }

        public virtual int ReadBytes(int len, byte[] bdbuff, int timeout)
        {
            return 0;
        }

        public virtual int WriteBytes(int len, byte[] bdbuff, int nStartIndex)
        {
            return 0;
        }

        public virtual void ClearBuffer()
        {
        }

        public virtual void Close()
        {
        }

        /// <summary>
        /// Accepts only a six-character message whose first character is FRAMEMARKER and whose
        /// sixth equals SEED plus the first five characters, summed as bytes and wrapping modulo
        /// 256. On any rejection length stays 0.
        /// </summary>
        public bool IsBDPHeader(string msg, out int length)
        {
            length = 0;
            if (msg.Length != 6)
            {
                return false;
            }

            if ((byte)msg[0] != FRAMEMARKER)
            {
                return false;
            }

            // Example: marker 0x1F followed by length bytes 0x10 0x00 0x00 0x00 gives 0x13 + 0x1F
            // + 0x10 = 0x42, so the sixth character must be 0x42.
            byte checkBytes = SEED;

            for (int i = 0; i < 5; ++i)
                checkBytes += (byte)msg[i];

            if (checkBytes == msg[5])
            {
                // Each character is taken as one raw byte, the same way the checksum reads it.
                length = BitConverter.ToInt32(Utils.GetBytes(msg), 1);
                // Characters 1 to 4 are read as an Int32 in the machine's byte order, matching how
                // BitConverter.GetBytes writes it in ECVirtualLink.CreateFrame. Adding 8 turns a
                // declared 16 into 24, the length of the body CreateFrame queues after the header.
                length += 8;
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Exception raised for link connection failures; it carries only an optional message.
    /// </summary>
    public class LinkConnectionException : Exception
    {
        public LinkConnectionException() : base() { }
        public LinkConnectionException(string msg) : base(msg) { }
    }
}
