namespace ECHostApp
{
	using System;
	using System.Globalization;
	using System.Windows.Forms;

	public class NumericTextBox : TextBox
	{
		private bool allowSpace;

		/// <summary>
		/// Accepts only digits, the current culture's separators and negative sign, backspace, and
		/// space when AllowSpace is set. Position and count are not checked, so "1-2.3" can be
		/// typed.
		/// </summary>
		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			// Allows only digits, the decimal and group separators, the negative sign and backspace.
			base.OnKeyPress(e);
			string keyInput = e.KeyChar.ToString();
			if(Char.IsDigit(e.KeyChar))
			{
				// Digits are OK
			}
			else
			{
				NumberFormatInfo numberFormatInfo = CultureInfo.CurrentCulture.NumberFormat;
				string decimalSeparator = numberFormatInfo.NumberDecimalSeparator;
				string groupSeparator = numberFormatInfo.NumberGroupSeparator;
				string negativeSign = numberFormatInfo.NegativeSign;
				if ( keyInput.Equals(decimalSeparator) || keyInput.Equals(groupSeparator) ||
					keyInput.Equals(negativeSign) )
				{
					// Separators and negative sign are OK
				}
				else if (e.KeyChar == '\b')
				{
					// Backspace key is OK
				}
				else if (allowSpace && e.KeyChar == ' ')
				{
					//Space key is OK
				}
				else
				{
					// Swallow this invalid key
					e.Handled = true;
				}
			}
		}

		public int IntValue
		{
			get
			{
				// Throws FormatException on empty text or any text that int.Parse rejects, such as
				// a group separator.
				return int.Parse(this.Text);
			}
		}

		public decimal DecimalValue
		{
			get
			{
				return decimal.Parse(this.Text);
			}
		}

		public bool AllowSpace
		{
			set
			{
				allowSpace = value;
			}
			get
			{
				return allowSpace;
			}
		}
	}
}
