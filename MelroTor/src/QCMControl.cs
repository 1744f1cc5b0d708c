/*
 * Abstract base for QCM controls, deriving from LabAction with only a protected constructor.
 */
using System.Windows.Forms;
using System.Net.Sockets;
using System.Resources;

using BelraBex;


namespace MelroTor
{
    public abstract class QCMControl: LabAction
    {
        protected QCMControl()
        {
        }
    }
}
