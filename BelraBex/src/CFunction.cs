/*
 * Wraps named one- and two-argument numeric functions as blue tokens. Each Calc passes its
 * arguments straight to the delegate given at construction and returns that delegate's result.
 */
using System;
using System.Media;
using System.Drawing;
using System.Windows.Forms;

namespace BelraBex
{
    public class CFunctionToken : CToken
    {
        /// <summary>
        /// Invoked on every Calc call. A null delegate makes Calc throw NullReferenceException.
        /// </summary>
        FuncDelegate func;

        public override Color Color { get { return Color.Blue; } }

        public CFunctionToken(String _name, FuncDelegate _func)
            : base(_name)
        {
            func = _func;
        }

        public double Calc(double x)
        {
            return func(x);
        }
    }
    public class CFunction2Token : CToken
    {
        Func2Delegate func;

        public override Color Color { get { return Color.Blue; } }

        public CFunction2Token(String _name, Func2Delegate _func)
            : base(_name)
        {
            func = _func;
        }

        public double Calc(double x, double y)
        {
            return func(x, y);
        }
    }
}
