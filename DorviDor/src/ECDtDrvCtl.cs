using System;
using BelraBex;

namespace DorviDor
{
    /// <summary>
    /// Base of the data-driven controls: actions that work on data already taken instead of
    /// driving the cell. A derived class does its work in Run.
    /// </summary>
    [Serializable]
    public abstract class ECDtDrvCtl : LabAction
    {
    }
}
