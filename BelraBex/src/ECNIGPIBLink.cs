/*
 * Connects to a GPIB instrument at a board, primary and secondary address and exposes it as a
 * ComLink. In threaded mode, Connect starts a delegate loop that serial-polls the device and moves
 * each message into m_queue. ReadBytes, ReadLine and WaitForBytes then drain that queue until they
 * have enough bytes, find a terminator or reach a deadline. Device calls are guarded by
 * LockWrite/UnlockWrite and the queue by LockBuffer/UnlockBuffer. Close stops the loop and waits
 * for it before dropping the device. Without the thread, ReadBytes reads from the device directly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ECUtilLib;
using NationalInstruments.NI4882;

namespace BelraBex
{
	[Serializable()]
	public class ECNIGPIBLink : ComLink, IDisposable
	{
		/// <summary>
		/// Read from the stream; a stream without this key counts as version 1, which restores no
		/// addresses.
		/// </summary>
		private int _localSerializationVersion_ECNIGPIBLink;

		/// <summary>
		/// Given this link and started by ExtraStartInit, stopped by ExtraStopInit.
		/// </summary>
		CGpibPollMaster pollMaster = new CGpibPollMaster();

		/// <summary>
		/// Selects between queue-based reads fed by the polling loop and direct device reads in
		/// ReadBytes(int, byte[]).
		/// </summary>
		private bool _bThread = true;

		private int _boardID;
		private byte _pad;
		private byte _sad;

		private Device _device;
 
		private bool _disposed;
		private NationalInstruments.NI4882.TimeoutValue _timeout = NationalInstruments.NI4882.TimeoutValue.T1s;

		/// <summary>
		/// Filled only by CollectBytes and emptied by the read methods and ClearBuffer, always
		/// under LockBuffer.
		/// </summary>
		private Queue<byte> m_queue = new Queue<byte>();
		/// <summary>
		/// Loop condition of OnPollingData: Close sets it to end polling and Connect clears it
		/// before starting a new loop.
		/// </summary>
		private bool _bDone;

		// IEEE 488.2 status byte bit 4: message available.
		private const NationalInstruments.NI4882.SerialPollFlags MessageAvailable = (NationalInstruments.NI4882.SerialPollFlags)0x10;

		public int BoardID
		{
			get
			{
				return this._boardID;
			}
			set
			{
				this._boardID = value;
			}
		}

		public byte Pad
		{
			get
			{
				return this._pad;
			}
			set
			{
				this._pad = value;
			}
		}

		public byte Sad
		{
			get
			{
				return this._sad;
			}
			set
			{
				this._sad = value;
			}
		}

		[System.ComponentModel.Browsable(false)]
		public NationalInstruments.NI4882.TimeoutValue timeout
		{
			get
			{
				return this._timeout;
			}
			set
			{
				this._timeout = value;
			}
		}

		/// <summary>
		/// Return the time out value in msec
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		private int GetTimeOutInMSec(TimeoutValue value)
		{
			// Maps the enum to milliseconds, e.g. T100s gives 100 * 1000 = 100000; None and any
			// unlisted value give 1000.
			int retValue=0;
			switch(value)
			{
				case TimeoutValue.T1000s:
					retValue = 1* 1000 * 1000;
					break;
				case TimeoutValue.T100s:
					retValue = 1*100 * 1000;
					break;
				case TimeoutValue.T10s:
					retValue = 1*10 * 1000;
					break;
				case TimeoutValue.T1s:
					retValue = 1 * 1000;
					break;
				case TimeoutValue.T100ms:
					retValue = 100;
				break;
				case TimeoutValue.T10ms:
					retValue = 10;
				break;
				case TimeoutValue.T1ms:
					retValue = 1;
				break;
				case TimeoutValue.None:
					retValue = 1000;
					break;
				default:
					retValue = 1000;
					break;

			}
			return retValue;
		}

		public bool Connected
		{
			get
			{
				return (this._device!=null);
			}
		}

		public ECNIGPIBLink(int boardID,byte pad,byte sad, bool bThread=true)
		{
			this._boardID = boardID;
			this._pad = pad;
			this._sad = sad;
			this.READBLOCK_SIZE = 2048;
			this._bDone = false;
			this._bThread = bThread;
		}

		protected ECNIGPIBLink(SerializationInfo info,StreamingContext context):base(info,context)
		{
			try
			{
				this._localSerializationVersion_ECNIGPIBLink = info.GetInt32("localSerializationVersion_ECNIGPIBLink");
			}
			catch(System.Exception)
			{
				this._localSerializationVersion_ECNIGPIBLink=1;
			}

			// Version 1 data leaves pad, sad and board ID at 0.
			if(this._localSerializationVersion_ECNIGPIBLink>=2)
			{
				this._pad = (byte)info.GetValue("pad",typeof(byte));
				this._sad = (byte)info.GetValue("sad",typeof(byte));
				this._boardID = (int)info.GetValue("boardID",typeof(int));
			}

		}

		public override void GetObjectData (SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info,context);

			// The version is written first so the deserializing constructor knows whether the
			// address values follow.
			info.AddValue("localSerializationVersion_ECNIGPIBLink",ECNIGPIBLink.currentSerializationVersion_ECNIGPIBLink);
			info.AddValue("pad",this._pad);
			info.AddValue("sad",this._sad);
			info.AddValue("boardID",this._boardID);
		}

		private static int currentSerializationVersion_ECNIGPIBLink = 2;

		public override void ClearBuffer()
		{
			this.LockBuffer();
			this.m_queue.Clear();
			this.UnlockBuffer();
		}

		public override int ReadBytes(int len, byte[] bdbuff)
		{
			int retInt=0;
			if(this._bThread)
			{
				// Threaded mode reads from the queue, using the timeout property converted to
				// milliseconds as the deadline.
				return this.ReadBytes(len,bdbuff,this.GetTimeOutInMSec(this.timeout));
			}
			else
			{
 			try
			{
				// Direct mode blocks on the device; any exception is reported as 0 bytes read.
				byte[] data = this._device.ReadByteArray(len);

				Buffer.BlockCopy(data,0,bdbuff,0,data.Length);
				retInt = data.Length;
			}
			catch(System.Exception ex)
			{
				return 0;
			}
			}
			return retInt;
		}
		
		public override int ReadBytes(int nSizes, byte[] bt, int timeout)
		{

			// The deadline is fixed once, and each pass takes whatever is queued. For example,
			// with nSizes 10 and 4 bytes queued, the first pass copies 4 and leaves nSizes 6 with
			// len 4; a later pass with 6 queued returns 10.
			DateTime startTime = DateTime.Now;
			startTime = startTime.AddMilliseconds(timeout);

			long waittill = startTime.Ticks;
			int len=0;
			do
			{
				LockBuffer();
				int nCnt = this.m_queue.Count;
				if(nCnt>=nSizes)
				{
					for(int i=0; i<nSizes; i++)
					{
						bt[len+i] = this.m_queue.Dequeue();
					}
					len+=nSizes;
					UnlockBuffer();
					return len;
				}
				else
				{
					for(int i=0; i<nCnt; i++)
					{
						bt[len+i] = this.m_queue.Dequeue();
					}
					nSizes-=nCnt;
					len+=nCnt;
				}
				UnlockBuffer();
				startTime = DateTime.Now;
			}while(startTime.Ticks <= waittill);
			// On deadline the partial count is returned, so callers must compare it with the
			// requested size. The do-while makes even a zero timeout copy what is already queued.
			return len;
		}


		public override bool Connect()
		{
			// Clearing the flag lets a later Dispose dispose the new device after a previous
			// Dispose.
			if (_disposed)
			{
				_disposed = false;
			}
			this._device = new Device(this._boardID,this._pad,this._sad);
			// Reads do not stop at an end-of-string byte. Clear resets the device, and the device
			// I/O timeout is fixed at 1 s whatever the timeout property holds.
			this._device.TerminateReadOnEndOfString = false;
			this._device.Clear();
			this._device.IOTimeout = NationalInstruments.NI4882.TimeoutValue.T1s;
			if( DebugManager != null )
				DebugManager.FireEvent();
			this._bDone = false;
			if(this._bThread)
			{
				// The loop runs via BeginInvoke; asyncResult is kept so Close can wait for it.
				task = new ReadData_Delegate(this.OnPollingData);
				asyncResult = task.BeginInvoke(null, null);
			}
			return true;
		}

		public bool isDataAvalaible()
		{
			LockWrite();
			// This is exact equality, so it is true only when the status byte is exactly 0x10;
			// queued bytes also count as data available.
			bool res = (MessageAvailable == _device.SerialPoll());
			int len = this.m_queue.Count;
			UnlockWrite();
			return (res||len>0);
		}

		#region Polling Thread
		private bool OnPollingData()
		{
			// One CollectBytes call per pass until _bDone is set.
			while (!_bDone)
			{
				CollectBytes();
			}

			return true;
		}

		#endregion

		public delegate bool ReadData_Delegate();
		private ReadData_Delegate task;
		IAsyncResult asyncResult;

		private int CollectBytes()
		{
			int n = 2048;
			byte[] buffer = null;
			int nReadCount;
			try
			{
				this.LockWrite();
				int defaultBufferSize = _device.DefaultBufferSize;
				// A device read happens only when status bit 4 is set, which keeps ReadByteArray
				// from blocking on an idle device; up to 2048 bytes are requested.
				if( (_device.SerialPoll() & MessageAvailable) == MessageAvailable)
				{
					buffer = _device.ReadByteArray(n);
				}
				this.UnlockWrite();
				if(buffer==null || buffer.Length==0)
					return 0;
			}
			catch(System.Exception ex)
			{
				// Releases the device lock on failure; any poll or read exception becomes a 0-byte
				// result.
				this.UnlockWrite();
				return 0;
			}
			// Bytes are appended in arrival order and passed to DebugManager under the queue lock,
			// so readers never see half a message.
			this.LockBuffer();
			nReadCount =buffer.Length;
			for (int z=0; z< nReadCount; z++)
				this.m_queue.Enqueue(buffer[z]);
			if( DebugManager != null )
				DebugManager.AddData(buffer,nReadCount,0);
			this.UnlockBuffer();
			return nReadCount;
		}
		
		public override bool IsConnected()
		{
			return (this._device!=null);
		}

		public override string GetDeviceName()
		{
			return "GPIB (Address="+this._pad+")";
		}

		public override bool Disconnect()
		{
			Close();
			if( DebugManager != null )
				DebugManager.FireEvent();
			OnMonitorEvent(System.EventArgs.Empty);
			return true;
		}

		public override void Close()
		{
			// _bDone is set before EndInvoke so the loop can finish its current CollectBytes and
			// exit; only then is the device reference cleared.
			this._bDone=true;

			if(asyncResult != null)
				if(!asyncResult.IsCompleted)
					task.EndInvoke(asyncResult);

			this._device=null;
		}

		public override int ReadLine(ref System.Text.StringBuilder buff,int nMilliseconds)
		{
			string res="";
			byte[] data={CR};
			TimeoutValue orgTimeout = this.timeout;
			int retVal =this.WaitForBytes( data ,ref res);
			// Returns 0 on timeout, and also when the CR is the first byte; in that case the empty
			// line is consumed but nothing is appended.
			if( retVal!=0)
				buff.Append(res);
			else
				return 0;
			this.timeout = orgTimeout;
			// Returns the whole builder length, including text it held before the call.
			return buff.Length;
		}

		public override int ReadLine(ref System.Text.StringBuilder buff,int nMilliseconds, byte[] waitbytes)
		{
			string res="";
			TimeoutValue orgTimeout = this.timeout;
			int retVal =this.WaitForBytes(waitbytes,ref res);
			if( retVal!=0)
				buff.Append(res);
			else
				return 0;
			this.timeout = orgTimeout;
			return buff.Length;
		}

		/// <summary>
		/// Waits until the buffered data contains DataToWaitFor and returns the text before it.
		/// The wait time is determined by the timeout property.
		/// </summary>
		/// <param name="DataToWaitFor"></param>
		/// <param name="res"></param>
		/// <returns></returns>
		private int WaitForBytes(byte[] DataToWaitFor, ref string res)
		{
			// Each pass snapshots the queue under the lock and searches it. On a match the lock
			// stays held through extraction, so no bytes are added between search and dequeue.
			DateTime startTime = DateTime.Now;
			startTime = startTime.AddMilliseconds(this.GetTimeOutInMSec(this.timeout));
			
			long waittill = startTime.Ticks;
			 
			int n = -1;
			int len = DataToWaitFor.Length;
			bool bFound = false;
			while(!bFound)
			{
				LockBuffer();
				byte[] data = m_queue.ToArray();
				n = Utils.SearchBytePattern(DataToWaitFor,data);
				if(n >= 0)
				{
					bFound=true;
				}
				else
				{
					UnlockBuffer();
					startTime = DateTime.Now;
					if(startTime.Ticks > waittill)
					{
						return 0;
					}
					// A lost device discards the queue and ends the wait.
					if(!IsConnected())
					{
						// There is no connection to the link.
						// Quit the data collection.
						this.LockBuffer();
						m_queue.Clear();
						UnlockBuffer();
						return 0;
					}
				}
			}

			// Example: for queue "OK\rX" and pattern CR, n is 2 and xs is 3; res becomes "OK", the
			// CR is removed with it and "X" stays queued.
			int xs = n+len;
			res = Utils.GetString(m_queue.ToArray(),0,n);

			for(int i=0; i<xs; i++)
				m_queue.Dequeue();


			UnlockBuffer();
			return res.Length;
		}


		public override void Write(string data,bool bConsole)
		{
			// Writes share the lock used by the polling loop, so a write never interleaves with a
			// serial poll or read. Write exceptions are discarded and the command is not logged.
			this.LockWrite();
			try
			{
				this._device.Write(data);
				if( DebugManager != null )
					DebugManager.AddCommand(data);
			}
			catch(System.Exception ex)
			{
			}
			finally
			{
				this.UnlockWrite();
			}
		}

		public void Dispose()
		{
			if (!_disposed)
			{
				// Disposes the device only while Close has not yet cleared the reference.
				if(this._device != null )this._device.Dispose();
				_disposed = true;
			}
		}

		public override void ExtraStartInit()
		{
			// The poll master needs the link reference before it starts.
			this.pollMaster.link = this;
			this.pollMaster.Start();
		}
		public override void ExtraStopInit()
		{
			this.pollMaster.Stop();
		}
	}
}
