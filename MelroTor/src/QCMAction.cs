using BelraBex;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace MelroTor
{
//**********************************QCMAction*************************************/
    public abstract partial class QCMAction : LabAtomicStep
    {
        public QCMAction()
        {
            _title = null;
        }

        /// <summary>
        /// Restores the base fields; QCMStep restores its own saved fields.
        /// </summary>
        protected QCMAction(SerializationInfo info, StreamingContext context)
            :base(info, context)
        {}

        /// <summary>
        /// Uses the first QCMInstrument in the list and returns false only when there is none. A
        /// virtual link runs VirtualRun; any other link clears the data before Run.
        /// </summary>
        public override bool GeneralRun(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker, CallBackDelegate callback)
        {
            QCMInstrument qCMInstrument = null;
            foreach (ILabInstrument anInstrument in instrumentList)
            {
                if (anInstrument is QCMInstrument)
                {
                    qCMInstrument = (QCMInstrument)anInstrument;
                    break;
                }
            }

            if (qCMInstrument is null)
                return false;

            if (qCMInstrument.ActiveLink is ECVirtualLink)
            {
                this.VirtualRun((ECVirtualLink)qCMInstrument.ActiveLink, instrumentList, parentCtl, worker);
            }
            else
            {
                this.ClearData();
                this.Run(instrumentList, parentCtl, worker);
            }

            return true;
        }

        public virtual void RunVirtualExperiment(QCMInstrument instrument)
        {
            
        }


        
    }
}
