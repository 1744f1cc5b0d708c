/*
 * Thin wrapper around a TeeChart BaseLine series. Visibility, vertical axis, title, adding points
 * and clearing all pass straight to the wrapped line. An implicit conversion lets a SmartLine be
 * used wherever a BaseLine is expected.
 */
using Steema.TeeChart.Styles;

namespace ECHostApp
{
    public class SmartLine
    {
        #region data members
        private BaseLine      _line;
        /// <summary>
        /// Defaults to 500000 and changes only through the Size property.
        /// </summary>
        private int           _size = 500000;
        #endregion



        #region property accessors
        public bool Active
        {
            get { return _line.Active;}
            set { _line.Active = value;}
        }

        public VerticalAxis VertAxis
        {
            get { return _line.VertAxis; }
            set { _line.VertAxis = value;}
        }

        public string Title
        {
            get { return _line.Title; }
            set { _line.Title = value;}
        }
        #endregion

        #region ctors and destructor
        public SmartLine(BaseLine line)
        {
            // Members that forward to _line need it to be non-null, or they throw a
            // NullReferenceException.
            _line = line;
        }
        #endregion

        #region public members

        public int Size
        {
            get { return _size; }
            set { _size = value; }
        }

        public BaseLine Line
        {
            get { return _line; }
            set{_line = value;}
        }

        public void Add(double x, double y)
        {
            _line.Add(x, y);
        }
        public void Clear()
        {
            _line.Clear();
        }
        #endregion
        
        #region cast operator
        public static implicit operator BaseLine (SmartLine smartline)
        {
            // A null wrapper converts to a null line instead of throwing.
            if (smartline == null)
            {
                return null;
            }

            return smartline._line;
        }
        #endregion
    }
}
