/*
 * Reads the instrument's pending error code with one query and, when the code is nonzero, fetches
 * its text with a second query. The text is kept in ErrorMessage for callers to read after
 * QueryError returns.
 */
using System;
using System.Windows.Forms;

namespace DorviDor
{
	internal class CErrorHandler
	{
		private static string ERRLIST = "errlst?";
		private static string ERRDCD  = "errdcd?";
        private string[] table = new string[] { "", "", "Query Error", "Device Error", "Command Error", "User request", "Power", "", "" };

		private string _errorMessage = "";
		public string ErrorMessage
		{
			get 
			{
				return _errorMessage;
			}
		}


		private ECInstrument _instrument;

		public ECInstrument Instrument
		{
			set 
			{
				_instrument = value;
			}
		}
		private static int[] Bits = new int[] {1,2,4,8,16,32,64,128};

		public CErrorHandler()
		{
		}

		/// <summary>
		/// Returns 0 when there is no instrument or link, or when the first query fails. Returns
		/// -1, with the exception text as the message, if anything throws, such as a non-numeric
		/// reply. ErrorMessage is cleared before any decode is tried.
		/// </summary>
		public int QueryError()
		{
			if (_instrument == null || _instrument.ActiveLink == null)
			{
				return 0;
			}
			try
			{
				string s = string.Empty;
				int result = 0;
				if (_instrument.QueryCommand(ERRLIST + RemoteCommands.TERMINATOR, ref s, 3000 ))
				{
					result = int.Parse(s);
				}
				_errorMessage = string.Empty;
				if (result  != 0)
				{
					if (_instrument.QueryCommand(ERRDCD + " " + result.ToString( ) + RemoteCommands.TERMINATOR , ref s, 3000 ))
					{
						_errorMessage = s;
					}
					else
					{
						_errorMessage = "Couldn't to decode error message:" + result.ToString( );
					}
				}
				return result;
			}
			catch (Exception e)
			{
				_errorMessage = (e.Message);
				return -1;
			}
		}
	}
}
