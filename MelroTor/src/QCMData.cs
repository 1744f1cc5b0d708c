using System;
using System.Runtime.Serialization;

namespace MelroTor
{
    //***********************************************/
    [Serializable]
    public class QCMData : BelraBex.LabData
    {
        //****Constructor
        public QCMData(BelraBex.LabAtomicStep parent) : base(parent) { }

        //****Define how each field is serialized (saved to a file)
        //You need this because BelraBex.LabData implements ISerializable
        protected QCMData(SerializationInfo info, StreamingContext context) : base(info, context) { }
        /// <summary>
        /// Only base-class data is written; a field added to QCMData must be saved here and read
        /// back in the protected constructor.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context); 
        }
    }//publicclass QCMData
}
