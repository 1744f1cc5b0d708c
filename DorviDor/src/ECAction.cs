using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using BelraBex;

namespace DorviDor
{
    /// <summary>
    /// Base of the EC301 experiments: parameter checks, feedback mode changes and the run entry.
    /// </summary>
    [Serializable]
    public abstract class ECAction : LabAtomicStep
    {
        public ECAction()
        {
        }

        protected ECAction(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Checks every parameter of the experiment and gathers the messages of those that fail.
        /// </summary>
        public virtual bool CheckParametersValidity(out string str)
        {
            str = string.Empty;
            return true;
        }

        /// <summary>
        /// Checks one parameter, named as its property.
        /// </summary>
        public virtual bool CheckParameterValidity(object param, string paramName, out string str)
        {
            str = string.Empty;
            return true;
        }

        public virtual void UpdateFeedbackMode(eFeedbackType feedbackType)
        {
        }

        /// <summary>
        /// Uses the first ECInstrument in the list and returns false only when there is none. A
        /// virtual link runs VirtualRun; any other link clears the data before Run.
        /// </summary>
        public override bool GeneralRun(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker, CallBackDelegate callback)
        {
            ECInstrument ecInstrument = null;
            foreach (ILabInstrument anInstrument in instrumentList)
            {
                if (anInstrument is ECInstrument)
                {
                    ecInstrument = (ECInstrument)anInstrument;
                    break;
                }
            }

            if (ecInstrument == null)
                return false;

            if (ecInstrument.ActiveLink is ECVirtualLink)
            {
                this.VirtualRun((ECVirtualLink)ecInstrument.ActiveLink, instrumentList, parentCtl, worker);
            }
            else
            {
                this.ClearData();
                this.Run(instrumentList, parentCtl, worker);
            }

            return true;
        }
    }
}
