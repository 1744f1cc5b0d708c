/*
 * Simulates an instrument link in memory. Write splits text on semicolons into a command queue and
 * signals a background commander. The commander takes one command at a time and, for the exact
 * strings it recognises, queues a canned CR LF terminated reply as a byte list on a data queue.
 * ReadLine and ReadBytes take whole entries from that queue, and each queue has its own writer
 * lock. Connect starts the commander; Disconnect and Close cancel it, wake it and wait up to six
 * seconds for its stop signal. An optional second worker streams binary current and voltage
 * frames.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using ECUtilLib;

namespace BelraBex
{
    /// <summary>
    /// Summary description for ECVirtualLink
    /// </summary>
    [Serializable()]
    [TypeConverter(typeof(ECVirtualLinkConverter))]
    [DefaultValue(true)]
    public class ECVirtualLink : ComLink
    {
        /// <summary>
        /// The command and data queues stay null until Connect or GenerateData creates them.
        /// </summary>
        [NonSerialized()]
        private Queue<string> m_CommandBuffer;
        [NonSerialized()]
        private Queue<List<byte>> m_dataBuffer = null;
        [NonSerialized()]
        private ReaderWriterLock rwLock;
        [NonSerialized()]
        private EventWaitHandle waitKillHandle;
        [NonSerialized()]
        private EventWaitHandle commandHandle;
        [NonSerialized()]
        private EventWaitHandle dataHandle;
        [NonSerialized()]
        private ReaderWriterLock rwCommandLock;
        
        /// <summary>
        /// Set true by Connect and false by Disconnect or Close; Write connects on demand while it
        /// is false.
        /// </summary>
        private bool m_bConnected = false;

        private bool _bTimeDelay = true;

        [NonSerialized()]
        private System.ComponentModel.BackgroundWorker _commander;

        [NonSerialized()]
        private BackgroundWorker _dataGenerator;

        /// <summary>
        /// Constructor without parameters is required for serialization - not used
        /// </summary>
        public ECVirtualLink()
        {
            _bTimeDelay = true;
            CommonInit();
        }

        //Special constructor for deserialization
        protected ECVirtualLink(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            // Reads back the entry GetObjectData stores under "TimeDelay";
            // SerializationInfo.GetValue throws if a stream lacks it.
            _bTimeDelay = (bool)info.GetValue("TimeDelay", typeof(bool));
            CommonInit();
        }

        public override string ToString()
        {
            // Reports only the time delay flag, as True or False.
            return _bTimeDelay.ToString();
        }

        /// <summary>
        /// Runs from both constructors because the locks, wait handles and generators are
        /// NonSerialized and must be rebuilt after deserialization. The events are auto-reset, so
        /// each Set releases one wait and then clears.
        /// </summary>
        private void CommonInit()
        {
            rwLock = new ReaderWriterLock();
            rwCommandLock = new ReaderWriterLock();
            waitKillHandle = new AutoResetEvent(false);
            commandHandle = new AutoResetEvent(false);
            dataHandle = new AutoResetEvent(false);
            genFreq = new StepGenerator { X0 = 5000, NoiseAmplitude = .001 };
            genRes = new StepGenerator { X0 = 2000, NoiseAmplitude = .001 };
        }

        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("TimeDelay", _bTimeDelay);
        }


        [RefreshProperties(RefreshProperties.All)]
        [System.ComponentModel.Description("Set time delay")]
        [DisplayName("Time Delay")]
        [DefaultValue(true)]
        public bool BTimeDelay
        {
            get { return _bTimeDelay; }
            set { _bTimeDelay = value; }
        }

        public override LinkType getLinkType()
        {
            return LinkType.Virtual;
        }

        private void CommandLock()
        {
            this.rwCommandLock.AcquireWriterLock(-1);
        }

        private void CommandUnlock()
        {
            this.rwCommandLock.ReleaseWriterLock();
        }


        /// <summary>
        /// Both buffer locks are taken as writers, so only one thread changes the queues at a
        /// time.
        /// </summary>
        private void Lock()
        {
            this.rwLock.AcquireWriterLock(-1);
        }

        private void Unlock()
        {
            this.rwLock.ReleaseWriterLock();
        }

        /// <summary>
        /// Empties both queues and leaves a single identification reply in the data queue, the same
        /// bytes SendECID queues.
        /// </summary>
        private void GenerateData()
        {
            if (m_CommandBuffer == null)
                this.m_CommandBuffer = new Queue<string>();
            m_CommandBuffer.Clear();
            if (m_dataBuffer == null)
                m_dataBuffer = new Queue<List<byte>>();
            m_dataBuffer.Clear();



            string dataString = @"NORRELIX,EC100,0";
            byte[] eoi = new byte[] { (byte)'1', CR, LF};
            List<byte> dataBytes = new List<byte>();
            for (int i = 0; i < dataString.Length; i++)
            {
                dataBytes.Add((byte)dataString[i]);
            }
            dataBytes.AddRange(eoi);

            m_dataBuffer.Enqueue(dataBytes);
        }

        public override String GetDeviceName()
        {
            return "Virtual Link";
        }

        /// <summary>
        /// Always reports true. Queues are created only if absent, so reconnecting keeps unread
        /// replies, and StartCommander starts the worker only when it is not already running.
        /// </summary>
        public override bool Connect()
        {
            m_bConnected = true;
            if (this.m_CommandBuffer == null)
                this.m_CommandBuffer = new Queue<string>();
            if (this.m_dataBuffer == null)
                this.m_dataBuffer = new Queue<List<byte>>();

            StartCommander();

            if (DebugManager != null)
            {
                DebugManager.FireEvent();
            }
            return m_bConnected;
        }

        public override bool Disconnect()
        {
            // Resetting first drops any stale signal from an earlier stop, so the wait below
            // returns true only once this stop has ended the worker loop, and false if six seconds
            // pass.
            waitKillHandle.Reset();
            StopCommander();
            bool fbReturn = waitKillHandle.WaitOne(6000, false);
            m_bConnected = false;
            // Pending commands are discarded, while replies already in the data queue stay
            // readable.
            if (m_CommandBuffer != null)
                m_CommandBuffer.Clear();
            if (DebugManager != null)
            {
                DebugManager.FireEvent();
            }
            return fbReturn;
        }

        public override void Write(string cmd, bool bConsole)
        {
            if (!m_bConnected)
            {
                Connect();
            }
            // Example: "F\r;R\r" becomes two commands, "F\r" then "R\r", each answered separately.
            // Terminators are kept as given, so callers must send exactly the strings RunCommand
            // matches.
            string[] cmdArr = cmd.Split(';');
            CommandLock();
            for (int i = 0; i < cmdArr.Length; i++)
            {
                m_CommandBuffer.Enqueue(cmdArr[i]);
            }
            CommandUnlock();
            if (DebugManager != null)
            {
                DebugManager.AddCommand(cmd);
            }

            // The signal comes after the commands are queued and the lock is released, so a
            // commander blocked in WaitForCommand wakes to find them.
            commandHandle.Set();
        }

        public override int WriteBytes(int len, byte[] bdbuff, int nStartIndex)
        {
            // Binary writes are dropped, and the full requested length is reported as written.
            return len;
        }

        public override int ReadLine(ref StringBuilder buf, int nMilliSeconds)
        {
            // Clears buf, then spins without sleeping until the data queue is non-empty or
            // nMilliSeconds pass, and consumes at most one entry. On timeout no entry is taken and
            // 0 is returned.
            buf.Remove(0, buf.Length);

            bool bCR = false;

            DateTime startTime = System.DateTime.Now;
            do
            {
                if (GetDataBufferSize() > 0)
                {
                    break;
                }

                TimeSpan elapsedTime = DateTime.Now - startTime;
                if (elapsedTime.TotalMilliseconds > nMilliSeconds)
                {
                    break;
                }

            } while (true);

            Lock();

            List<byte> byteRead = new List<byte>();
            if (m_dataBuffer.Count > 0)
            {
                byteRead = m_dataBuffer.Dequeue();
            }

            Unlock();
            // CR is never copied, and LF ends the line only right after a CR; a lone LF is kept.
            // Example: "NORRELIX,EC100,01" CR LF yields 17 characters, and any bytes after the CR
            // LF in that entry are dropped.
            for (int i = 0; i < byteRead.Count; i++)
            {
                byte x = byteRead[i];
                if (x == LF && bCR)
                    break;

                if (x == CR)
                    bCR = true;
                else
                    bCR = false;

                if (x != CR)
                    buf.Append((char)x);
            }
            return buf.Length;
        }

        public override bool IsConnected()
        {
            return m_bConnected;
        }

        /// <summary>
        /// The timeout argument is not consulted: the method returns 0 at once when nothing is
        /// queued.
        /// </summary>
        public override int ReadBytes(int len, byte[] bdbuff, int timeout)
        {
            Lock();
            List<byte> nextString = null;

            // This return releases the lock first.
            if (this.m_dataBuffer == null)
            {
                Unlock();
                return 0;
            }
            if (m_dataBuffer.Count > 0)
            {
                nextString = m_dataBuffer.Dequeue();
            }
            Unlock();
            if (nextString == null)
                return 0;

            // The entry is consumed whole even when len is smaller. For example, reading 6 from an
            // eight-byte header entry (six header bytes plus CR LF) copies the header and drops
            // the CR LF. bdbuff must hold the copied count.
            if (nextString.Count < len)
                len = nextString.Count;
            for (int i = 0; i < len; i++)
            {
                bdbuff[i] = nextString[i];
            }
            return len;
        }

        /// <summary>
        /// Same stop sequence as Disconnect, but pending commands are kept and whether the worker
        /// stopped in time is not reported.
        /// </summary>
        public override void Close()
        {
            waitKillHandle.Reset();
            StopCommander();
            waitKillHandle.WaitOne(6000, false);
            m_bConnected = false;
        }

        #region Commander Thread

        /// <summary>
        /// Handlers are attached once, when the worker is first created, so repeated Connect calls
        /// do not attach them again.
        /// </summary>
        private void StartCommander()
        {
            if (_commander == null)
            {
                _commander = new System.ComponentModel.BackgroundWorker();

                _commander.WorkerReportsProgress = true;
                _commander.WorkerSupportsCancellation = true;
                _commander.DoWork += new System.ComponentModel.DoWorkEventHandler(commander_DoWork);
                _commander.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(commander_ProgressChanged);
                _commander.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(commander_RunWorkerCompleted);
            }

            if (!_commander.IsBusy)
            {
                _commander.RunWorkerAsync();
            }
        }

        private void StopCommander()
        {
            if (_commander != null)
                _commander.CancelAsync();
            // Setting commandHandle releases a commander blocked in WaitForCommand's untimed wait
            // so it can notice the cancellation.
            commandHandle.Set();
        }

        private void commander_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {

        }

        /// <summary>
        /// Each pass sleeps 200 ms and runs at most one command, so commands are handled at most
        /// about five per second before any reply delay. Once cancellation is seen it sets
        /// waitKillHandle, which Disconnect and Close wait on.
        /// </summary>
        private void commander_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            do
            {
                Thread.Sleep(200);
                if (WaitForCommand())
                {
                    RunCommand();
                }

            } while (!_commander.CancellationPending);
            waitKillHandle.Set();
        }

        #endregion

        /// <summary>
        /// Returns true at once if a command is queued. Otherwise it resets commandHandle and
        /// checks again, so a command queued between the first check and the reset is still seen,
        /// and any Write after the reset sets the event again and ends WaitOne. A pending
        /// cancellation also returns true so the loop can exit.
        /// </summary>
        private bool WaitForCommand()
        {
            if (GetCommandBufferSize() == 0)
            {
                commandHandle.Reset();
                if (GetCommandBufferSize() > 0 || _commander.CancellationPending)
                {
                    return true;
                }
            }
            else
            {
                return true;
            }
            return commandHandle.WaitOne();
        }

        private int GetDataBufferSize()
        {
            Lock();
            int dataBufferSize = m_dataBuffer.Count;
            Unlock();
            return dataBufferSize;
        }

        private int GetCommandBufferSize()
        {
            CommandLock();
            int commandBufferSize = m_CommandBuffer.Count;
            CommandUnlock();
            return commandBufferSize;
        }

        private bool RunCommand()
        {
            // Takes at most one command per call; an empty queue yields String.Empty and a false
            // result.
            CommandLock();
            String command;
            if (m_CommandBuffer.Count > 0)
            {
                command = m_CommandBuffer.Dequeue();
            }
            else
            {
                command = String.Empty;
            }
            CommandUnlock();

            if (command == String.Empty)
            {
                return false;
            }

            // Matches are exact, terminators included. Any other command, such as "*IDN?" without
            // CR LF, is consumed with no reply, so a following ReadLine times out.
            if (command.CompareTo("*IDN?\r\n") == 0)
            {
                SendECID();
            }
            else if (command.CompareTo("I\r") == 0)
            {
                this.SendQCMID();
            }
            else if (command.CompareTo("F\r") == 0)
            {
                SendF();
            }
            else if (command.CompareTo("R\r") == 0)
            {
                SendR();
            }
            else if (command.StartsWith("$fuarm?"))
            {
                // Expects at least four space-separated words and drops the last three characters
                // of the fourth before parsing. If any step throws, the exception is swallowed and
                // no READY is queued. The five-second sleep runs on the commander thread and
                // delays every later command.
                try
                {
                    string[] words = command.Split(' ');

                    ushort mode = Convert.ToUInt16(words[1]);
                    uint delayTime = Convert.ToUInt32(words[2]);
                    ushort commandLength = Convert.ToUInt16(words[3].Remove(words[3].Length - 3, 3));

                    Thread.Sleep(5000);
                    SendString("READY");
                }
                catch (Exception)
                {
                }
            }
            else if (command.CompareTo("$fuxfr?\r\n") == 0)
            {
                // These sleeps also hold up the commander, so commands queued behind them wait
                // their turn.
                Thread.Sleep(3000);
                SendString("GO");
            }
            else if (command.CompareTo("$FUBRN?\r\n") == 0)
            {
                Thread.Sleep(3000);
                SendString("0");
            }

            return true;
        }

        private void SendString(string str)
        {
            this.AddStringToBuffer(str);
        }

        private StepGenerator genFreq;
        private StepGenerator genRes;
        private void SendF()
        {
            double realVal = genFreq.getValue(0, FrequencyUnits.Hz);
            // The invariant culture makes the decimal separator a period whatever the machine's
            // locale.
            AddStringToBuffer(realVal.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        private void SendR()
        {
            double realVal = genRes.getValue(0, ResistanceUnits.Ohm);
            AddStringToBuffer(realVal.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        private void SendGO()
        {
            this.AddStringToBuffer("GO");
        }

        /// <summary>
        /// Each character is cast to one byte, keeping only its low eight bits, and CR LF is
        /// appended. The entry is queued and copied to the debug manager in a single hold of the
        /// data lock.
        /// </summary>
        private void AddStringToBuffer(string str)
        {
            List<byte> retVal = new List<byte>();
            byte[] endChar = new byte[2] { CR, LF };
            for (int i = 0; i < str.Length; i++)
            {
                retVal.Add((byte)str[i]);
            }
            retVal.AddRange(endChar);

            Lock();
            m_dataBuffer.Enqueue(retVal);
            if (DebugManager != null && retVal.Count > 0)
            {
                DebugManager.AddData(retVal.ToArray());
            }
            Unlock();
        }


        /// <summary>
        /// Unlike AddStringToBuffer, this appends the digit '1' before CR LF; it answers "*IDN?"
        /// followed by CR LF.
        /// </summary>
        private void SendECID()
        {
            string dataString = @"NORRELIX,EC100,0";
            byte[] eoi = new byte[] { (byte)'1', CR, LF};
            List<byte> dataBytes = new List<byte>();
            for (int i = 0; i < dataString.Length; i++)
            {
                dataBytes.Add((byte)dataString[i]);
            }
            dataBytes.AddRange(eoi);

            Lock();
            m_dataBuffer.Enqueue(dataBytes);
            if (DebugManager != null && dataBytes.Count > 0)
            {
                DebugManager.AddData(dataBytes.ToArray());
            }
            Unlock();
        }
        /// <summary>
        /// Same layout as SendECID but with the QCM200 identifier; it answers "I\r".
        /// </summary>
        private void SendQCMID()
        {
            string dataString = @"QCM200";
            byte[] eoi = new byte[] { (byte)'1', CR, LF};
            List<byte> dataBytes = new List<byte>();
            for (int i = 0; i < dataString.Length; i++)
            {
                dataBytes.Add((byte)dataString[i]);
            }
            dataBytes.AddRange(eoi);

            Lock();
            m_dataBuffer.Enqueue(dataBytes);
            if (DebugManager != null && dataBytes.Count > 0)
            {
                DebugManager.AddData(dataBytes.ToArray());
            }
            Unlock();
        }

        /// <summary>
        /// Each call builds and starts a new worker, and StopBinaryData cancels only the one most
        /// recently created.
        /// </summary>
        private void StartBinaryData()
        {
            _dataGenerator = new BackgroundWorker();
            _dataGenerator.WorkerReportsProgress = true;
            _dataGenerator.WorkerSupportsCancellation = true;
            _dataGenerator.DoWork += new DoWorkEventHandler(dataGenerator_DoWork);
            _dataGenerator.ProgressChanged += new ProgressChangedEventHandler(dataGenerator_ProgressChanged);
            _dataGenerator.RunWorkerCompleted += new RunWorkerCompletedEventHandler(dataGenerator_RunWorkerCompleted);
            _dataGenerator.RunWorkerAsync();
        }

        private void dataGenerator_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

        }
        private void dataGenerator_DoWork(object sender, DoWorkEventArgs e)
        {
            float volVal = 0;
            float curVal = 0;
            float fMaxVoltage = 1f;
            float fMaxCurrent = 2f;

            int iCur = 0;
            int iVol = 0;
            while (true)
            {
                // Frames are produced about every 200 ms until cancellation. The check follows the
                // sleep, so one more pause may pass before the loop stops.
                Thread.Sleep(200);
                if (_dataGenerator.CancellationPending)
                {
                    break;
                }

                // curVal follows iCur over 0 to 100 and volVal follows iVol over 0 to 200.
                // Example: at step 50, curVal = 1.0 and volVal = 0.25.
                curVal = fMaxCurrent * (iCur / 100.0f);
                volVal = fMaxVoltage * (iVol / 200.0f);
                iCur++;
                iVol++;
                // The counters wrap once they pass their top, so current ramps from 0 to 2 over
                // 101 steps and voltage from 0 to 1 over 201 steps.
                if (iCur > 100)
                {
                    iCur = 0;
                }
                if (iVol > 200)
                {
                    iVol = 0;
                }
                CreateFrame(curVal, volVal);
            }
        }

        private void dataGenerator_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

        }

        private void StopBinaryData()
        {
            if (_dataGenerator != null)
            {
                _dataGenerator.CancelAsync();
            }
        }

        private void commander_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {

        }

        /// <summary>
        /// Returns a fixed value equal to the generator's current maximum; GetVoltage does the same
        /// with the voltage maximum of 1.0.
        /// </summary>
        private float GetCurrent()
        {

            return 2.0F;
        }


        private float GetVoltage()
        {

            return 1.0F;
        }

        /// <summary>
        /// Queues two entries. The first is the six-byte header (FRAMEMARKER, body size 16 as four
        /// bytes in machine order, checksum) plus CR LF. The second is a 24-byte body with the
        /// current float at bytes 8 to 11, the voltage float at 12 to 15, and zeros elsewhere.
        /// </summary>
        private void CreateFrame(float current, float voltage)
        {
            int dataSize = 16;
            int curPos = 8;
            int volPos = 12;

            byte[] header = new byte[6];
            header[0] = FRAMEMARKER;

            // The checksum starts at SEED and adds header bytes 0 to 4 with byte wraparound, the
            // same sum IsBDPHeader recomputes.
            byte textSum = SEED;

            byte[] bytes = BitConverter.GetBytes(dataSize);

            for (int i = 0; i < 4; ++i)
            {
                header[i + 1] = bytes[i];
            }

            for (int i = 0; i < 5; ++i)
            {
                textSum += header[i];
            }

            header[5] = textSum;

            List<byte> headerBytes = new List<byte>();
            headerBytes.AddRange(header);
            headerBytes.Add(CR);
            headerBytes.Add(LF);

            List<byte> dataBytes = new List<byte>();
            // The body is dataSize + 8 bytes, the same length IsBDPHeader reports for this header.
            int length = dataSize + 8;
            byte[] frameBytes = new byte[length];
            byte[] currentBytes = BitConverter.GetBytes(current);
            byte[] voltageBytes = BitConverter.GetBytes(voltage);

            for (int i = 0; i < 4; ++i)
            {
                frameBytes[curPos + i] = currentBytes[i];
                frameBytes[volPos + i] = voltageBytes[i];
            }

            for (int i = 0; i < length; ++i)
            {
                dataBytes.Add(frameBytes[i]);
            }

            // Both entries are queued under one lock hold, so a reader never finds the header
            // queued without its body behind it.
            Lock();
            m_dataBuffer.Enqueue(headerBytes);
            m_dataBuffer.Enqueue(dataBytes);
            if (DebugManager != null)
            {
                DebugManager.AddData(headerBytes.ToArray());
                DebugManager.AddData(dataBytes.ToArray());
            }
            Unlock();
        }

        /// <summary>
        /// Enqueues a prepared entry under the data lock, without sending a copy to the debug
        /// manager.
        /// </summary>
        private void AddToDataBuffer(List<byte> dataBytes)
        {

            Lock();
            m_dataBuffer.Enqueue(dataBytes);
            Unlock();
        }
    }
}
