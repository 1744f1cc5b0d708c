/*
 * Talks to a GPIB instrument through a VisaNS message-based session. In threaded mode, the
 * default, Connect starts a polling loop on a thread-pool thread. That loop repeatedly reads a
 * session-sized block and appends its bytes to a shared byte queue. ReadBytes then drains the
 * queue within a deadline, and WaitForBytes pulls out text up to a delimiter; without threading,
 * ReadBytes reads the session directly. Session reads and writes are serialised by ComLink's write
 * lock, and the queue by its buffer lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Threading;
using ECUtilLib;

namespace BelraBex
{
	public class GPIBVisaLink : ComLink
	{

		public delegate bool ReadData_Delegate();

		private NationalInstruments.VisaNS.MessageBasedSession mbSession;

		private int BoardID { get; set; }
		private int Sad { get; set; }
		private int Pad { get; set; }

		/// <summary>
		/// Communication timeout value in milliseconds.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		public int timeout { 
			get { return _timeout; }
			set { _timeout = value; }
		}

		private bool _bDone;
		private bool bThread = true;

		private IAsyncResult _asyncResult;
		private ReadData_Delegate _task;

		/// <summary>
		/// Filled only by CollectBytes and drained by ReadBytes, WaitForBytes and ClearBuffer, each
		/// under the buffer lock.
		/// </summary>
		private Queue<byte> m_queue = new Queue<byte>();
		/// <summary>
		/// Communication timeout interval.
		/// </summary>
		private int _timeout = 1000;

		public GPIBVisaLink(int _boardID, byte _pad, byte _sad, bool _bThread = true)
		{
			BoardID = _boardID;
			Sad = _sad;
			Pad = _pad;
			bThread = _bThread;
		}

		public override int ReadBytes(int len, byte[] bdbuff)
		{
			if (bThread)
			{
				return ReadBytes(len, bdbuff, timeout);
			}

			byte[] data;
			try
			{
				data = mbSession.ReadByteArray(len);
			}
			catch (Exception ex)
			{
				return 0;
			}
			if (bdbuff != null)
			{
				// Copies at most bdbuff.Length bytes but returns the count actually read, which
				// can be larger.
				Array.Copy(data, bdbuff, Math.Min(data.Length, bdbuff.Length));
			}
			return data.Length;
		}


		///
		///<summary>
		///	Reads a number of bytes from the receive buffer
		///</summary>
		///<param name="nSizes">number of bytes to read</param>
		public override int ReadBytes(int nSizes, byte[] bt, int timeout)
		{
			// The deadline comes from the timeout argument. Each pass moves what is queued, up to
			// the remaining need, into bt after the bytes already copied, and polls without
			// sleeping. Example: asking for 10 with 4 queued copies 4, then needs 6 more; it
			// returns 10 if they arrive in time, otherwise the partial count.
			long nTicks;
			int l_nReadBytes;

			DateTime dtNow = System.DateTime.Now;
			dtNow = dtNow.AddMilliseconds(timeout);

			nTicks = dtNow.Ticks;
			l_nReadBytes = 0;

			do
			{
				LockBuffer();

				int size = m_queue.Count;
				if (size >= nSizes)
				{
					for (int i = 0; i < nSizes; i++)
					{
						bt[l_nReadBytes + i] = m_queue.Dequeue();
					}
					l_nReadBytes = l_nReadBytes + nSizes;
					UnlockBuffer();
					return l_nReadBytes;
				}
				else
				{
					for (int i = 0; i < size; i++)
					{
						bt[l_nReadBytes + i] = m_queue.Dequeue();
					}
					nSizes = nSizes - size;
					l_nReadBytes = l_nReadBytes + size;
				}

				UnlockBuffer();

				dtNow = System.DateTime.Now;
			} while (dtNow.Ticks <= nTicks);

			return l_nReadBytes;

		}

		public override void ClearBuffer()
		{
			LockBuffer();
			m_queue.Clear();
			UnlockBuffer();
		}

		public override bool Connect()
		{
			// Only Pad goes into the resource name; for example, pad 5 gives "GPIB::5::INSTR".
			string inst = "GPIB::" + Pad.ToString() + "::INSTR";
			try
			{
				mbSession = (NationalInstruments.VisaNS.MessageBasedSession)NationalInstruments.VisaNS.ResourceManager.GetLocalManager().Open(inst);
				mbSession.SynchronizeCallbacks = true;
				mbSession.Clear();
			}
			catch (Exception ex)
			{
				return false;
			}

			if (bThread)
			{
				_task = OnPollingData;
				// BeginInvoke runs OnPollingData on a thread-pool thread, which keeps calling
				// CollectBytes while _bDone is false.
				_asyncResult = _task.BeginInvoke(null, null);
			}

			return true;
		}

		public override bool Disconnect()
		{
			// Returns false without touching the session or the polling loop.
			return false;
		}

		/// <summary>
		/// On a match the buffer lock is still held from the loop, so taking the text and removing
		/// it happen without CollectBytes interleaving. Example: queue "12.5" CR LF "7" with
		/// pattern CR LF gives nPos 4, res "12.5", six bytes dequeued and "7" left. Returns 0 on
		/// timeout, or after clearing the queue when IsConnected reports false.
		/// </summary>
		private int WaitForBytes(byte[] DataToWaitFor, ref string res)
		{
			long nTicks;
			int nPos = -1;
			int nCountPattern;
			bool bSuccess = false;
			int nReadBufferPosit;

			DateTime dtNow = System.DateTime.Now;
			dtNow = dtNow.AddMilliseconds(timeout);

			nTicks = dtNow.Ticks;
			nPos = -1;
			nCountPattern = DataToWaitFor.Length;
			bSuccess = false;


			while (bSuccess == false)
			{
				LockBuffer();
				byte[] receivedBytes = m_queue.ToArray();
				nPos = ECUtilLib.Utils.SearchBytePattern(DataToWaitFor, receivedBytes);

				// A match at index 0 counts too, so a pattern at the very front of the queue is
				// consumed.
				if (nPos >= 0)
				{
					bSuccess = true;
					break;
				}
				else
				{
					UnlockBuffer();
					dtNow = System.DateTime.Now;
					if (dtNow.Ticks > nTicks)
					{
						//timed out, exit with nothing found
						return 0;
					}
					else if (IsConnected() == false)
					{
						LockBuffer();
						m_queue.Clear();
						UnlockBuffer();
						return 0;
					}

					System.Threading.Thread.Sleep(1);
				}
			}

			nReadBufferPosit = nPos + nCountPattern;

			res = ECUtilLib.Utils.GetString(m_queue.ToArray(), 0, nPos);

			for (int i = 0; i < nReadBufferPosit; i++)
			{
				m_queue.Dequeue();
			}

			UnlockBuffer();
			return res.Length;

		}

		public override void Write(string data, bool bConsole)
		{

			// The write lock keeps this write from overlapping a polling read on the same session.
			// Failures are swallowed, and the command reaches the debug manager only after a
			// successful write.
			LockWrite();
			try
			{
				mbSession.Write(data);
				if (DebugManager != null)
				{
					DebugManager.AddCommand(data);
				}
			}
			catch (Exception e)
			{
			}
			finally
			{
				UnlockWrite();
			}

		}

		private bool OnPollingData()
		{
			while (!_bDone)
			{
				CollectBytes();
			}
			return true;
		}
		private int CollectBytes()
		{
			byte[] val = null;

			try
			{
				// The read blocks up to the session timeout while holding the write lock. A
				// timeout throws, the catch releases the lock, and 0 is returned with nothing
				// queued.
				LockWrite();

				int nSize = mbSession.DefaultBufferSize;
				val = mbSession.ReadByteArray(nSize);

				UnlockWrite();
			}
			catch (Exception e)
			{
				UnlockWrite();
				return 0;		// No data returned. Timed out or ABORTed

			}

			// The whole block is appended under the buffer lock, so readers never see part of it.
			LockBuffer();

			int nValCount = val.Length;
			for (int i = 0; i < nValCount; i++)
			{
				m_queue.Enqueue(val[i]);
			}

			if (DebugManager != null)
			{
				DebugManager.AddData(val,nValCount,0);
			}

			UnlockBuffer();
			return nValCount;
		}
	}
}
