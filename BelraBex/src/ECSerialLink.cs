/*
 * Wraps a CSerialConnector as a ComLink. Port name and baud rate set through the properties go to
 * the connector at once, and connect, disconnect, write and line reads are forwarded to it.
 * Serialization stores the port name and baud rate. The static SearchBytePattern finds the first
 * index of a byte pattern.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Linq;
using System.Text;

using ECUtilLib;

using NationalInstruments.VisaNS;

namespace BelraBex
{
	[Serializable()]
	[TypeConverter(typeof(ECSerialLinkConverter))]
	public class ECSerialLink :  ComLink, IDisposable
	{
		private string _portName;
		private bool _disposed;
		private ECUtilLib.CErrorLogger _errorLogger;

		/// <summary>
		/// The constructors do not pass this default to the connector; only the BaudRate setter
		/// does.
		/// </summary>
		private int _baudRate = 9600;

		private ECUtilLib.CSerialConnector _serialConnector;

		public bool bFirstTime =true;

		[System.ComponentModel.RefreshProperties(System.ComponentModel.RefreshProperties.All)]
		[System.ComponentModel.Description("Serial")]
		public string PortName
		{
			get
			{
				return this._portName;
			}
			set
			{
				// A null name is stored here but not forwarded, so the connector keeps its
				// previous name.
				this._portName = value;
				if(_portName!=null)
					_serialConnector.deviceName=_portName;
			}
		}

		public int BaudRate
		{
			get
			{
				return this._baudRate;
			}
			set
			{
				this._baudRate=value;
				_serialConnector.BaudRate =_baudRate;
			}
		}

		public override LinkType getLinkType()
		{
			return LinkType.Serial;
		}

		[System.ComponentModel.Browsable(false)]
		public ECUtilLib.CErrorLogger errorLogger
		{
			get
			{
				return this._errorLogger;
			}
			set
			{
				this._errorLogger = value;
			}
		}


		private bool _bActivity;
		private int _timeout;

		[System.ComponentModel.Browsable(false)]
		public bool bActivity
		{
			get
			{
				return this._bActivity;
			}
			set
			{
				this._bActivity = value;
			}
		}

		[System.ComponentModel.Browsable(false)]
		public int timeout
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

		public ECSerialLink()
		{
			this.timeout=5;
			_serialConnector = new ECUtilLib.CSerialConnector();
		}

		protected ECSerialLink(SerializationInfo info,StreamingContext context):base(info,context)
		{
			// The connector must exist before PortName and BaudRate are assigned, because both
			// setters write to it.
			_serialConnector = new ECUtilLib.CSerialConnector();
			this.timeout=5;
			this.PortName = (string)info.GetValue("portname",typeof(string));
			this.BaudRate = (int)info.GetValue("baudrate",typeof(int));
		}
		
		public override void GetObjectData (SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info,context);

			info.AddValue("portname",this.PortName);
			info.AddValue("baudrate",this.BaudRate);
		}

		public override bool IsConnected()
		{
			// Passes the current DebugManager to the connector on each connection check.
			this._serialConnector.DebugManager = this.DebugManager;
			return this._serialConnector.bConnected;
		}

		public override bool Connect()
		{
			return this._serialConnector.Connect();
		}

		/// <summary>
		/// Compare 2 com links. They are compared by comparing the com port settings.
		/// </summary>
		/// <param name="link"></param>
		/// <returns></returns>
		public override bool CompareTo(ComLink link)
		{
			// Any non-serial link is unequal. Serial links are equal when port names match,
			// whatever their baud rates.
			if(link.getLinkType()!=LinkType.Serial)
				return false;
			
			ECSerialLink sLink = (ECSerialLink)link;

			return (this._portName == sLink._portName);
		}
		public override string GetDeviceName()
		{
			return this._portName;
		}

		public override bool Disconnect()
		{
			Close();
			if( DebugManager != null )
				DebugManager.FireEvent();
			return true;
		}

		public void Dispose()
		{
			// Close runs at most once; later calls only set the flag again.
			if(!this._disposed)
				Close();
			this._disposed = true;
		}

        public override void Close()
        {
            try
            {
                // Disconnect exceptions are discarded, so Close never throws.
                this._serialConnector.Disconnect();
            }
            catch (System.Exception e){ }
        }

        public override void Write(string cmd, bool bConsole)
        {
            // A command is logged only when the connector reports it was sent.
            bool ret = this._serialConnector.SendCommand(cmd);
            if (null != DebugManager && ret)
                DebugManager.AddCommand(cmd);
        }

		private bool DoSend(string strText)
		{
			return false;
		}

		public override int ReadLine(ref System.Text.StringBuilder buff,int nMilliseconds)
		{
			string str = string.Empty;
			// Reads up to a CR within nMilliseconds. The builder is cleared first, so only the new
			// line remains, and the connector's return value is passed back.
			int retInt = this._serialConnector.ReadLine(ref str, "\r", nMilliseconds);
			buff.Clear();
			buff.Append(str);
			return retInt;
		}

		public override void ClearBuffer()
		{
		}
		public override int ReadBytes(int len, byte[] bdbuff)
		{
			// Passes the timeout property, 5 after construction, as the timeout.
			return this.ReadBytes(len,bdbuff,this.timeout);
		}
		
		public override int ReadBytes(int nSizes, byte[] bt, int timeout)
		{
			return 0;
		}

		public bool SendMessage(string Message,bool SuppressCarriageReturn)
		{
			return false;
		}
		public bool SendMessage(string Message)
		{
			return this.DoSend(Message+"\n\r");
		}

		[System.ComponentModel.Browsable(false)]
		public bool Connected
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Searches a byte array for a specific pattern.
		/// </summary>
		/// <param name="pattern">Pattern to search for.</param>
		/// <param name="bytes">Byte array to search in.</param>
		public static int SearchBytePattern(byte[] pattern, byte[] bytes)
		{
			// Reset variables.
			int found = -1;
			// A negative value means the pattern is longer than the data, so the loop is skipped
			// and -1 returned. Example: pattern {0x0D} in {0x41,0x0D} gives maxLoop 1, and x = 1
			// matches, so 1 is returned. An empty pattern throws at pattern[0].
			int maxLoop = bytes.Length-pattern.Length;

			// Search for pattern.
			for (int x=0; x<=maxLoop; x++)
			{
				// Check first byte.
				if (pattern[0] == bytes[x])
				{
					// Check all bytes using a speed loop.
					bool next = true;
					// Compares the remaining bytes; x + y stays within bytes because x is at most
					// maxLoop.
					for (int y=1; y<pattern.Length; y++)
					{
						// Check not matching bytes.
						if (bytes[x+y]!=pattern[y])
						{
							// Pattern did not match, continue outer loop.
							next=false;
							break;
						}
					}

					// Pattern found.
					if (next)
					{
						// Set index.
						found=x;
						// Stops at the first match, so the earliest index wins.
						break;
					}
				}
			}

			// Return index.
			return found;
		}
	}
}
