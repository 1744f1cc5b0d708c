using System;
using System.Drawing;

namespace BelraBex
{
    /// <summary>
    /// A token of the expression parser, known by its name; Color is how it shows in the equation
    /// editor.
    /// </summary>
    public abstract class CToken
    {
        private string _name;

        public string Name
        {
            get { return _name; }
        }

        public virtual Color Color
        {
            get { return Color.Black; }
        }

        protected CToken(String name)
        {
            _name = name;
        }
    }
}
