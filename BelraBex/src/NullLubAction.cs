/*
 * A serializable LabAction subclass that adds no state or behavior of its own.
 */
using System;
using System.Runtime.Serialization;

namespace BelraBex {
    [Serializable]
    public class NullLubAction : LabAction {
        public NullLubAction() {}

        #region Serialization
        /// <summary>
        /// Hands all serialized data to the base constructor, since this class has no fields to
        /// restore.
        /// </summary>
        protected NullLubAction(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
        #endregion
    }
}
