using System;
using System.Runtime.Serialization;
using BelraBex;

namespace DorviDor
{
    /// <summary>
    /// Data pool of an EC step. Besides the storage LabData makes, it keeps the state word in a
    /// LabStateDataSet.
    /// </summary>
    [Serializable]
    public class ECData : LabData
    {
        public ECData(LabAtomicStep parent) : base(parent) { }

        protected ECData(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public override bool CreateObservableStorage(ObservableInfo info, Type StorageType)
        {
            if (info.Tag == ObservableTag.State && !_map.ContainsKey(info.Tag))
            {
                _map.Add(info.Tag, new LabStateDataSet(info.Tag, info.Units, info.Type));
                return true;
            }
            return base.CreateObservableStorage(info, StorageType);
        }
    }
}
