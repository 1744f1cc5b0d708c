/*
 * Pairs a name with a single character as a black token; the character is set at construction and
 * stays writable through Symbol.
 */
using System;
using System.Media;
using System.Drawing;
using System.Windows.Forms;

namespace BelraBex
{
    public class CPunctuationToken : CToken
    {
        char symbol;

        public override Color Color { get { return Color.Black; } }

        public char Symbol
        {
            get { return symbol; }
            set { symbol = value; }
        }

        public CPunctuationToken(String _name, char _symbol)
            : base(_name)
        {
            symbol = _symbol;
        }
    }
}
