using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Runtime.Serialization;
using ECUtilLib;

namespace BelraBex
{
    [Serializable]
    [TypeConverter(typeof(ECTCPLinkConverter))]
    public class ECTCPLink : ComLink, IDisposable
    {
        // Private Variables
        private IPAddress _ip;
        private int _port;
        private string _location;
        private bool _disposed;
        private IPEndPoint iep;
        private ManualResetEvent DisconnectEvent;
        private ManualResetEvent KillThreadEvent;
        private ManualResetEvent DataReadyEvent;
        private WaitHandle[] waitHandles;
        private Socket s;
        private int nTryToReconnect;
        private int m_nThreadNumber;
        private string _Username = "";
        private string _Passwd = "";
        private CErrorLogger _errorLogger;
        private bool _bActivity;
        private int _timeout;
        public bool bFirstTime= true;
       //Store all the bytes that come from the instrument in a queue. The Noccasionally check this queue to find the end of commands.
        private Queue<byte> m_queue = new Queue<byte>();
        // Private Variables

        #region ISerializable Members

        // This constuctor is used for deserialization. 
        // It mimics what the ISerializable was doing except now
        // it uses the SerializationInfo param that stored the values
        protected ECTCPLink(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Keys must match those written in GetObjectData. Username, Passwd and timeout are not
            // stored, so credentials come back empty and CommonInit resets timeout to 5000 ms.
            _ip = (IPAddress)info.GetValue("IPAddress", typeof(IPAddress));
            _port = (int)info.GetValue("port", typeof(int));
            _location = (string)info.GetValue("location", typeof(string));
            // CommonInit is a method that the constructors in both classes call 
            // to do any other common initialization
            CommonInit();
        }

        //Serializer for storing a copy of the instruments state.
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("IPAddress", _ip);
            info.AddValue("port", _port);
            info.AddValue("location", _location);
        }

        #endregion
        #region Public Properties

        [
        RefreshProperties(RefreshProperties.All),
        Description("IP Address"),
        TypeConverter(typeof(CommunicationSettings.IPConverter))
        ]
        public IPAddress IP
        {
            get
            {
                return _ip;
            }
            set
            {
                _ip = value;
            }
        }

        [
        RefreshProperties(RefreshProperties.All),
        Description("TCP port number")
        ]
        public int Port
        {
            get
            {
                return _port;
            }
            set
            {
                _port = value;
            }
        }

        [
        RefreshProperties(RefreshProperties.All),
        Description("Optional description of location")
        ]
        public string Location
        {
            get
            {
                return _location;
            }
            set
            {
                _location = value;
            }
        }

        [Browsable(false)]
        public string Username
        {
            get
            {
                return _Username;
            }
            set
            {
                _Username = value;
            }
        }
        [Browsable(false)]
        public string Passwd
        {
            get
            {
                return _Passwd;
            }
            set
            {
                _Passwd = value;
            }
        }

        //This set the type of link being created
        public override LinkType getLinkType()
        {
            return LinkType.EtherNet;
        }

        /// <summary>
        /// Error logger
        /// </summary>
        [Browsable(false)]
        public CErrorLogger errorLogger
        {
            set
            {
                _errorLogger = value;
            }
            get
            {
                return _errorLogger;
            }
        }

        /// <summary>
        /// true - Data was received over the link somewhere.
        /// </summary>
        [Browsable(false)]
        public bool bActivity
        {
            set
            {
                _bActivity=  value;
            }
            get
            {
                return _bActivity;
            }
        }

         /// <summary>
        /// Timeout for receiving information
        /// </summary>
        [Browsable(false)]
        public int timeout
        {
            set
            {
                _timeout=  value;
            }
            get
            {
                return _timeout;
            }
        }
        

        #endregion
        #region Constructors and Object desctruction

        public ECTCPLink()
            : this(new IPAddress(new byte[4]), 1680, string.Empty)
        {
            CommonInit();
        }

        public ECTCPLink(IPAddress ipAddr, int portNumer, string location)
        {
            _ip = ipAddr;
            _port = portNumer;
            _location = location;
            CommonInit();
        }

     
        protected void CommonInit()
        {
            // In milliseconds. Used by WaitFor, WaitForBytes and the two-argument ReadBytes.
            timeout = 5000;
            s = null;
            _disposed = false;
            READBLOCK_SIZE = 4096;


            DisconnectEvent = new ManualResetEvent(false);
            KillThreadEvent = new ManualResetEvent(false);
            DataReadyEvent = new ManualResetEvent(false); 
            // DataReadyEvent is not in this array, so waiting on waitHandles never wakes for
            // received data.
            waitHandles = new WaitHandle[] { DisconnectEvent, KillThreadEvent }; 
        }

        /// <summary>Used to compare two TCP links to see if they are the same. 
        /// This is mainly used for selecting the correct port in the instrument pool.
        /// 
        /// </summary>
        public override bool CompareTo(ComLink link)
        {
            if (link.getLinkType() != LinkType.EtherNet)
                return false;
            // Throws InvalidCastException if a link reports EtherNet without being an ECTCPLink. A
            // null link throws on the type check above.
            ECTCPLink l = (ECTCPLink)link;

            // Only address and port take part; Location, credentials and timeout do not. Addresses
            // are compared by their string form.
            return this.IP.ToString() == l.IP.ToString() && 
                 this.Port == l.Port;

        }
        #endregion
        #region Public Members
        /// <summary>Returns whether the socket is currently connected.</summary>
        public override bool IsConnected()
        {
                return this.Connected ;
        }


        /// <summary>Connects to the communications path being handled by this object.
        /// Any information necessary for the connection should be available. For example,
        /// the IP address and port for ECTCPLink</summary>
        public override bool Connect()
        {
            Lock();

            if (s != null && s.Connected)
            {
                // When already connected, no new socket or receive is started. bFirstTime becomes
                // false so callers can tell a reuse from a fresh connection.
                bFirstTime = false;
                Unlock();
                return true;
            }

            try
            {
               // Close always leaves s null, so each reconnect after Close builds a new
               // TimerSocket rather than reusing a closed one.
               if(s == null)
                   s = new TimerSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);


                iep = new IPEndPoint(_ip, _port);

                s.Connect(iep);  // Need to set timeouts, etc here or catch exception on socket create.
                StateObject state = new StateObject();
                state.workSocket = s;

                AsyncCallback callback = new AsyncCallback(OnReceivedData);
                // Starts the receive chain. OnReceivedData re-arms itself after each block, so
                // only one receive is outstanding at a time.
                s.BeginReceive(state.buffer, 0, StateObject.BUFFER_SIZE, SocketFlags.None, callback, state);

                    bFirstTime = true;
                // Cleared so that anything waiting on waitHandles does not see a disconnect left
                // over from the previous session.
                DisconnectEvent.Reset();
                Unlock();

                // Raised after Unlock, so handlers do not run while the link lock is held.
                if (DebugManager != null)
                    DebugManager.FireEvent();
                return true;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                Unlock();
                return false;
            }
        }

        /// <summary>Gets the name of the device being used by the system. This should return a string that
        /// represents what device is being communicated with.</summary>
        public override string GetDeviceName()
        {
            return _ip.ToString();
        }

        /// <summary>Disconnects from the communications path. Should either turn off the communciations port
        /// or relinquish control</summary>
        public override bool Disconnect()
        {
            if (errorLogger != null && errorLogger.bLogging)
            {
                errorLogger.FlushBuffer();
            }
            this.Close();

            if (DebugManager != null)
                DebugManager.FireEvent();
            // Monitors are notified after Close, so they see Connected as false.
            OnMonitorEvent(EventArgs.Empty);
            return true;
        }


        public void Dispose()
        {
            // Repeated calls do nothing once _disposed is set.
            if (!this._disposed)
            {
                if (s != null)
                    s.Close();
                _disposed = true;
            }
        } 
        #endregion
        #region Communication Members
        /// <summary>
        /// Callback that stuffs the characters into the queue
        /// </summary>
        /// <param name="ar"></param>
        private void OnReceivedData(IAsyncResult ar)
        {
            Lock();
            Socket handler = null;
             //read data from the remote device.
           try
           {
                StateObject state = (StateObject)ar.AsyncState;
                handler = state.workSocket;
                if (!handler.Connected)
                {
                    DisconnectEvent.Set();
                    OnMonitorEvent(EventArgs.Empty);
                    Unlock();
                    return;
                }
                
                // EndReceive returns 0 when the remote side has shut down its sending direction;
                // the else branch treats that as a disconnect.
                int nBytesRead = handler.EndReceive(ar);
                //Add to the buffer
                if (nBytesRead > 0)
                {
                    //Update activity flag
                    _bActivity = true;

                    // The queue is shared with reader threads. Adding under the buffer lock keeps
                    // readers from seeing a half-copied block.
                    LockBuffer(); //<=============Lock the message buffer

                    for (int nCounter = 0; nCounter < nBytesRead; nCounter++)
                    {
                        m_queue.Enqueue(state.buffer[nCounter]);
                    }
                    
                    if (DebugManager != null)
                        DebugManager.AddData(state.buffer, nBytesRead,0);
                    UnlockBuffer();   //<================Unlock the message buffer
                    // Set after the buffer lock is released, so a woken reader can take that lock
                    // at once.
                    DataReadyEvent.Set();
                    AsyncCallback callback = new AsyncCallback(OnReceivedData);
                    // Re-arming reuses state.buffer, so its bytes must already be copied into the
                    // queue before this call, because a receive may complete on another thread as
                    // soon as it is issued.
                    handler.BeginReceive(state.buffer, 0, StateObject.BUFFER_SIZE, SocketFlags.None, callback, state);
                }
                else
                {
                    if (errorLogger != null && errorLogger.bLogging)
                    {
                        string str = "No data:" + handler.RemoteEndPoint.ToString();
                        errorLogger.WriteAndFlush(str);
                    }

                    DisconnectEvent.Set();
                    // Disconnect calls Close, which nulls s, and no receive is re-armed, so the
                    // receive chain ends here.
                    Disconnect();
                }
            }
            catch (Exception ex)
           {
               if (errorLogger != null && errorLogger.bLogging)
               {
                   errorLogger.WriteAndFlush(DateTime.Now.ToString() + " Error rcv:" + ex.Message + "\r\n");
               }
               // Counts receive failures. The link is then torn down and no further receive is
               // issued.
               nTryToReconnect++;
               this.Disconnect();
            }
            Unlock();
        }
        
              


        /// <summary>Closes the port</summary>
        public override void Close()
        {
            try
            {
                if (s != null)
                {
                    s.Shutdown(SocketShutdown.Both);
                    s.Close();
                }
                s = null;
            }
            catch (Exception)
            {
            }
            finally
            {
                // Nulling in finally also covers Shutdown throwing on a socket that is not
                // connected, which the empty catch swallows.
                s = null;
            }
        }

       
       
        #endregion

        public override void Write(string cmd, bool bConsole)
        {
            LockWrite();

            bool bOK = DoSend(cmd);
            // The command is recorded in DebugManager only when DoSend succeeded.
            if (DebugManager != null & bOK)
                DebugManager.AddCommand(cmd);
            UnlockWrite();
        }
        #region Communicatin and Transaction Members
        /// <summary>
        /// Writes bytes to the remote device.
        /// </summary>
        /// <param name="len"></param>
        /// <param name="bdbuff"></param>
        /// <param name="startIndex"></param>
        /// <returns></returns>
        public override int WriteBytes(int len, byte[] bdbuff, int startIndex)
        {
            LockWrite();
            int res = 0;
            try
            {
                // Any failure, including s still being null before Connect, returns 0 instead of
                // throwing. UnlockWrite runs on both paths.
                res = s.Send(bdbuff, startIndex, len, SocketFlags.None);
            }
            catch (Exception)
            {
                UnlockWrite();
                return 0;
            }
            UnlockWrite();
            return res;
        }

        private bool DoSend(string strText)
        {
            bool bOK = true;
            try
            {
                byte[] byteDataLine = new byte[strText.Length];

                for (int nCounter = 0; nCounter < strText.Length; nCounter++)
                {
                    // Convert.ToByte throws OverflowException for chars above 255. The catch then
                    // logs and returns false, and nothing is sent. Each char becomes one byte,
                    // e.g. "AB" becomes 0x41 0x42.
                    byte bt = Convert.ToByte(strText[nCounter]);
                    byteDataLine[nCounter] = bt;
                }


                s.Send(byteDataLine, 0, byteDataLine.Length, SocketFlags.None);
                _bActivity = true;
            }
            catch (Exception ex)
            {
                if (errorLogger != null && errorLogger.bLogging)
                {
                    errorLogger.WriteAndFlush(DateTime.Now.ToString() + " Error Sending:" + ex.Message + "\r\n");
                }
                bOK = false;
            }
            return bOK;
        }
        /// <summary>
        /// Read Line of data from the queue of input data.
        /// </summary>
        /// <param name="buff"></param>
        /// <returns></returns>
        public override int ReadLine(ref StringBuilder buff, int nMilliseconds)
        {
            string str = "";
            byte[] waitbytes = { CR, LF };
            int savedTimeout = timeout;

            // WaitForBytes reads the timeout property, so it is swapped for nMilliseconds for this
            // call only and restored afterwards. The terminator is consumed but not appended. An
            // empty line and a timeout both leave buff unchanged. The return value is the whole
            // length of buff, including what it held before.
            timeout = nMilliseconds;
            if (WaitForBytes(waitbytes,ref str) != 0)
            {
                buff.Append(str);
            }

            timeout = savedTimeout;
            return buff.Length;
        }
        public override int ReadLine(ref StringBuilder buff, int nMilliseconds, byte[] waitbytes)
        {
            string str = "";
            int savedTimeout = timeout;

            timeout = nMilliseconds;
            if (WaitForBytes(waitbytes,ref str) != 0)
            {
                buff.Append(str);
            }
            timeout = savedTimeout;
            return buff.Length;
        }

       /// <summary>
       /// ClearBuffer : Clears read buffer
       /// </summary>
       public override void ClearBuffer()
        {
            LockBuffer();
            m_queue.Clear();
            UnlockBuffer();

        }

        /// <summary>
        /// Read 'count' bytes of data from the receive queue
        /// Uses the now standard timeout of 5 seconds.
        /// </summary>
        /// <param name="count"></param>
        /// <param name="bdbuff"></param>
        /// <returns></returns>
        public override int ReadBytes(int len, byte[] bdbuff)
        {
            return ReadBytes(len, bdbuff, timeout);
        }
        /// <summary>
        /// The timeout parameter shadows the property. bt must hold at least the original nSizes
        /// bytes from index 0. Bytes accumulate across passes: asking for 10 with 4 queued takes
        /// those 4, then waits for the other 6. On timeout, the count taken so far is returned. The
        /// body runs at least once, so a timeout of 0 still drains what is already queued.
        /// </summary>
        public override int ReadBytes(int nSizes, byte[] bt, int timeout)
        {
            // Set a timeout for pulling the data off the stack.
            // If we do not receive the requested amounts of bytes, we will
            // return just what we got.
            DateTime currenttime = DateTime.Now;
            currenttime = currenttime.AddMilliseconds(timeout);
            long lTimeOut = currenttime.Ticks;
           
            int nTotalReceived = 0; //it is possible that the number of bytes we request is be distributed over several
                   
            do
            {
                LockBuffer();    //<===============Lock the message buffer
                int nQueueCount = m_queue.Count;
                if (nQueueCount >= nSizes)
                {
                    for (int nCounter = 0; nCounter < nSizes; nCounter++)
                    {
                        bt[nTotalReceived+nCounter] = m_queue.Dequeue();
                    }
                    nTotalReceived += nSizes;
                    UnlockBuffer();    //<=============Unlock the message buffer
                    return nTotalReceived;
                }
                else
                {
                    for (int nCounter = 0; nCounter < nQueueCount; nCounter++)
                    {
                       bt[nTotalReceived + nCounter] = m_queue.Dequeue();
                    }
                    // From here nSizes counts the bytes still missing, and nTotalReceived is the
                    // write offset into bt.
                    nSizes -= nQueueCount;
                    nTotalReceived += nQueueCount;
                    UnlockBuffer(); //<==========Unlock the message buffer
                }

                currenttime = DateTime.Now;
            }
            while (currenttime.Ticks <= lTimeOut);
            return nTotalReceived;
        }
            


        public int WaitForBytes(byte[] DataToWaitFor, ref string res)
        {
            string strMessage = "";
            long lTimeOut;
            int nLocation = -1;
                       
            DateTime StartTime = DateTime.Now;  // Set a timeout
            int nLen;
            bool bFound;
            StartTime = StartTime.AddMilliseconds(this.timeout);
            lTimeOut = StartTime.Ticks;
            nLocation = -1;
            nLen = DataToWaitFor.Length;
            bFound = false;


            while (!bFound)
            {
                LockBuffer();
                byte[] btTempBytes = m_queue.ToArray();
                nLocation = Utils.SearchBytePattern(DataToWaitFor, btTempBytes);
                if (nLocation >= 0) // We found the pattern. Setup so we can exit loop.
                    bFound = true;
                else // We did not see our pattern, so lets do some extra housekeeping and see what needs to be done.
                    // though not fully tested due to this not occurring.  We hope a timeout won't hurt anything.
                {
                    UnlockBuffer();
                    // 1. check timeout
                    StartTime = DateTime.Now;
                    // Returns 0 on timeout and on disconnect below. That is the same value as an
                    // empty match, so callers cannot tell these cases apart by the result.
                    if (StartTime.Ticks > lTimeOut)  // We timedout
                    {
                        string hexPattern = "";
                        for (int nCounter = 0; nCounter < DataToWaitFor.Length; nCounter++)
                        {
                            char c = (char)DataToWaitFor[nCounter];
                            // {0:X} adds no padding, so CR LF is logged as "0xD0xA".
                            hexPattern += string.Format("0x{0:X}", Convert.ToInt32(c));
                        }

                        // Log communication error to log file for diagnostics.
                        if (errorLogger != null && errorLogger.bLogging)
                        {
                            errorLogger.WriteToBuffer(DateTime.Now.ToString() + " Timed Out command:" + strMessage + "  waiting for : " + DataToWaitFor + "\r\n");
                            errorLogger.WriteAndFlush(DateTime.Now.ToString() + " Timed Out command:" + strMessage + "  waiting for (HEX): " + hexPattern + "\r\n");
                        }

                        return 0;
                    }
                    // 2. Check for disconnects
                    if (IsConnected() == false) // We are no longer connected.
                    {
                        LockBuffer();
                        // Leftover bytes are dropped on disconnect so they are not read as the
                        // start of the next session's reply.
                        m_queue.Clear();
                        UnlockBuffer();
                        return 0;
                    }
                    // 3. Put this thread to sleep so that we give up some time to others.
                    Thread.Sleep(1);
                }  //Did not see our pattern
            }
            int len = nLocation + nLen;

            // The buffer lock taken in the loop is still held here, so res and the bytes removed
            // below come from the same queue state. nLocation + nLen bytes are consumed:
            // everything before the match plus the match itself. Example: queue "OK\r\n" with
            // pattern CR LF gives nLocation 2, res "OK" and 2 + 2 = 4 bytes dequeued.
            res = Utils.GetString(m_queue.ToArray(), 0, nLocation);
            for (int nCounter=0;nCounter<len;nCounter++)
            {
                m_queue.Dequeue();
            }
            UnlockBuffer();
            return res.Length;
        }

        /// <summary>
        /// Called when the link has closed
        /// </summary>
        /// <param name="socket"></param>
        private void socket_SocketClosed(Socket socket)
        {
            DisconnectEvent.Set();
            OnMonitorEvent(EventArgs.Empty);
        }

        /// <summary>
        /// Wait for a response from the instrument. Exit if we see the end of the command string in the queue (waitfor) or the timout has
        /// elapsed. We should either ecnounter the command string or the timeout has expired.
        /// </summary>
        /// <param name="Wait"></param>
        /// <returns>Length of received bytes</returns>
        /// 
        /// Be careful as the string length will not grow past its message length even if it has been cleared before.
        public int WaitFor(string DataToWaitFor, ref string res, string DebugMessage)
        {
            long lTimeOut;
            int nLocation;
                       
            DateTime StartTime = DateTime.Now;  // Set a timeout

            int nLen;
            bool bFound;
            byte[] waitbytes;

            StartTime = StartTime.AddMilliseconds(this.timeout);
            lTimeOut = StartTime.Ticks;
            nLocation = -1;
            nLen = DataToWaitFor.Length;
            bFound = false;
            waitbytes = new byte[DataToWaitFor.Length];
            for (int nCounter = 0; nCounter < DataToWaitFor.Length; nCounter++)
            {
                // The cast keeps only the low 8 bits of each char. Unlike DoSend, a char above 255
                // is not rejected; it is matched as a different byte.
                waitbytes[nCounter] = (byte)DataToWaitFor[nCounter];
            }
            

            while (!bFound)
            {
                LockBuffer();

                nLocation = Utils.SearchBytePattern(waitbytes, m_queue.ToArray());
               
                if(nLocation != -1) // We found the pattern. Setup so we can exit loop.
                    bFound = true;
                else // We did not see our pattern, so lets do some extra housekeeping and see what needs to be done.
                    // though not fully tested due to this not occurring.  We hope a timeout won't hurt anything.
                {
                    UnlockBuffer();
                    // 1. check timeout
                    StartTime = DateTime.Now;
                    if (StartTime.Ticks > lTimeOut)  // We timedout
                    {
                        string strMessage = "";
                        for (int nCounter = 0; nCounter < DataToWaitFor.Length; nCounter++)
                        {
                            char c = DataToWaitFor[nCounter];
                            strMessage += string.Format("0x{0:X}", Convert.ToInt32(c));
                        }
                        // Log communication error to log file for diagnostics.
                        if (errorLogger != null && errorLogger.bLogging)
                        {
                            errorLogger.WriteToBuffer(DateTime.Now.ToString() + " Timed Out command:" + DebugMessage + "  waiting for : " + DataToWaitFor + "\r\n");
                            errorLogger.WriteAndFlush(DateTime.Now.ToString() + " Timed Out command:" + DebugMessage + "  waiting for (HEX): " + strMessage + "\r\n");
                        }

                        return 0; 
                    }
                    // 2. Check for disconnects
                    if (IsConnected() == false) // We are no longer connected.
                    {
                        LockBuffer();
                        m_queue.Clear();
                        UnlockBuffer();
                        return 0; 
                    }
                    // 3. Put this thread to sleep so that we give up some time to others.
                    Thread.Sleep(1);
                }  //Did not see our pattern
            }
           
            int len = nLocation + nLen;


            res = Utils.GetString(m_queue.ToArray(), 0, nLocation);
            for (int nCounter = 0; nCounter < len; nCounter++)
            {
                m_queue.Dequeue();
            }


            UnlockBuffer();
            return res.Length;
        }

        public int WaitFor(string DataToWaitFor, string BreakCharacter, ref string res)
        {
            long lTimeOut;
            string[] strAllResponses;
            int nWaitIndex;

            DateTime StartTime = DateTime.Now;  // Set a timeout
            StartTime = StartTime.AddMilliseconds(this.timeout);
            lTimeOut = StartTime.Ticks;
            // Split works per character, so the "$$" from WaitForAny yields three entries with an
            // empty one in the middle, and WaitFor2 sits at index 2.
            strAllResponses = DataToWaitFor.Split(BreakCharacter.ToCharArray());
            nWaitIndex = -1;
            res = "";
            while (nWaitIndex == -1)
            {
                StartTime = DateTime.Now;
                // On timeout this overload throws instead of returning. On disconnect it returns
                // 0, which is also the index of the first entry.
                if (StartTime.Ticks > lTimeOut)
                {
                    throw new Exception("Timed Out waiting for : " + DataToWaitFor);
                }
                if (IsConnected()==false) // We are no longer connected.
                {
                    LockBuffer();
                    res = Utils.GetString(m_queue.ToArray());
                    m_queue.Clear();
                    UnlockBuffer();
                    return 0; 
                }
                Thread.Sleep(1);
                LockBuffer();

                byte[] btTempBytes = m_queue.ToArray();
                // Entries are tried in list order, not in order of arrival. The first entry found
                // anywhere in the queue wins. The whole queue, including bytes after the match, is
                // then returned in res and cleared.
                for (int nCounter = 0; nCounter < strAllResponses.Length; nCounter++)
                {
                    if (Utils.SearchBytePattern(Utils.GetBytes(strAllResponses[nCounter]),btTempBytes) != -1)
                    {
                        nWaitIndex = nCounter;
                    
                        break;
                    }
                }
                UnlockBuffer();
            } // (nWaitIndex == -1)

            LockBuffer();
            res = Utils.GetString(m_queue.ToArray());
            m_queue.Clear();
            UnlockBuffer();
            return nWaitIndex;
        }

        /// <summary>
        /// Sends the specified Message out the current link
        /// Unless SuppressCarriageReturn is true a \r\n character sequence
        /// will be appended to the message as an EOL indicator.
        /// </summary>
        /// <param name="Message"></param>
        public bool SendMessage(string Message, bool SuppressCarriageReturn)
        {
            // If they want a carriage return, send it.
            if (SuppressCarriageReturn == false)
                return DoSend(Message + "\r\n");
            else
                return DoSend(Message);
        }
        public bool SendMessage(string Message)
        {
            //	Send the message without suppressing the carriage return...
            return DoSend(Message + "\r\n");
        }
        public bool WaitAndSend(string WaitFor, string Message)
        {
            string strDummy = "";
            // Message is sent even when the wait timed out, and the result is always true.
            this.WaitFor(WaitFor, ref strDummy, Message);
            this.SendMessage(Message);
            return true;
        }
        public int SendAndWait(string Message, string WaitFor, ref string res)
        {
            SendMessage(Message);
            // Always returns 0, whatever the wait found.
            this.WaitFor(WaitFor, ref res, Message);
            return 0;
        }
        public int WaitForAny(string WaitFor1, string WaitFor2, ref string res)
        {
            string strBreak = "$$";
            string strWaitFor = WaitFor1 + strBreak + WaitFor2;
            return (this.WaitFor(strWaitFor, strBreak, ref res));
        }
        public int SendAndWait(string Message, string WaitFor, string BreakCharacter, ref string res)
        {
            SendMessage(Message);
            return (this.WaitFor(WaitFor, BreakCharacter, ref res));
        }
        #endregion
        #region Public Members

        /// <summary>
        /// Connected to the port or not.
        /// </summary>
        [Browsable(false)]
        public bool Connected
        {
            get
            {
                // Socket.Connected reflects the state as of the last send or receive. It can stay
                // true after the remote end drops, until an operation fails.
                if (s == null)
                    return false;
                return s.Connected;
            }
        }

        #endregion Public Members


        #region StateObject object

        // State object for reading client data aysncronously
        public class StateObject
        {
            // Client  socket.
            public Socket workSocket = null;
            // Size of receive buffer.
            public const int BUFFER_SIZE = 2048;
            // Receive buffer.
            public byte[] buffer = new byte[BUFFER_SIZE];

            // Received data string.
            public StringBuilder sb = new StringBuilder();
        }
        #endregion
    } //ECTCPLink 
}
