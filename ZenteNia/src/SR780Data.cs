using System;
using System.Runtime.Serialization;
using BelraBex;

namespace ZenteNia
{
    /// <summary>
    /// Data holder of an SR780 step; all storage comes from LabData.
    /// </summary>
    [Serializable]
    public class SR780Data : LabData
    {
        public SR780Data(LabAtomicStep parent) : base(parent) { }

        protected SR780Data(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
