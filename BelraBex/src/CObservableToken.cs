/*
 * Ties a name to an ObservableInfo object as a green token; the object is stored as given and can
 * be swapped through Info.
 */
using System;
using System.Media;
using System.Drawing;
using System.Windows.Forms;

namespace BelraBex
{
    public class CObservableToken : CToken
    {
        private ObservableInfo _info;

        public override Color Color { get { return Color.Green; } }

        public ObservableInfo Info
        {
            get { return _info; }
            set { _info = value; }
        }

        public CObservableToken(String _name, ObservableInfo info)
            : base(_name)
        {
            _info = info;
        }
    }
}
