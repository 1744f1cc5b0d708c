/*
 * Holds a named numeric value as a brown token; the value is set by the constructor and can later
 * be read or replaced through Number.
 */
using System;
using System.Media;
using System.Drawing;
using System.Windows.Forms;

namespace BelraBex
{
    // A token representing a number.
    public class CNumberToken : CToken
    {
        double number;

        public override Color Color { get { return Color.Brown; } }

        public double Number
        {
            get { return number; }
            set { number = value; }
        }

        public CNumberToken(String _name, double _number)
            : base(_name)
        {
            number = _number;
        }
    }
}
