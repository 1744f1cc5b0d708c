/*
 * Subclasses ECDtDrvCtl with a Run override that ignores its instrument list, parent and
 * background worker, and returns false.
 */
using System.Collections.Generic;
using System.ComponentModel;
using BelraBex;

namespace DorviDor
{
    class EdgeVoltageSubtractionFilter: ECDtDrvCtl
    {
        protected override bool Run(List<LabInstrument> instrumentList, LabControl parent, BackgroundWorker worker)
        {
            return false;
        }
    }
}
