/*
 * Pairs a QCM instrument with a BackgroundWorker in one object.
 */
using BelraBex;
using System.ComponentModel;
namespace MelroTor
{
    public class ThreadingObjectState
    {
        public QCMInstrument _instrument;
        public BackgroundWorker _worker;

        public ThreadingObjectState()
        {
        }
    }
        
}
