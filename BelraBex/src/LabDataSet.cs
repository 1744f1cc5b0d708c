/*
 * Stores a series of measured values for one set of units and turns them back into observables on
 * request. LabDataSet holds the shared fields, the ISerializable plumbing and virtual defaults
 * that return nothing, null or -1. LabGenericDataSet<T> keeps the points in a ListQueue<T> guarded
 * by a lazily created Mutex, and builds typed observables from doubles based on the runtime type
 * of the units. Each subclass turns an incoming observable into its own point type in
 * StoreObservable (value plus microsecond stamp, int, Int16 or UInt32) and hands points out again
 * through MakeObservableList. Serialization runs base first: every reading constructor and
 * GetObjectData calls the base, which handles tag, units, type and description, before the point
 * queue.
 */
using ECUtilLib;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Collections.Concurrent;
using System.Runtime.Serialization;
using System.IO;

namespace BelraBex
{
    /// <summary>
    /// this is a dataset to store observables for a unit
    /// </summary>
    [Serializable]
    abstract public class LabDataSet : ISerializable
    {
        protected LabUnits _units;
        protected string _tag;
        protected Type _obType;
        protected string _description;

        /// <summary>
        /// Reading side of the custom serialization: the keys and types must match what
        /// GetObjectData writes, or GetValue throws SerializationException for a missing key.
        /// </summary>
        protected LabDataSet(SerializationInfo info, StreamingContext context)
        {
            this._tag = (string)info.GetValue("tag", typeof(string));
            this._units = (LabUnits)info.GetValue("units", typeof(LabUnits));
            this._obType = (Type)info.GetValue("obType", typeof(Type));
            this._description = (string)info.GetValue("description", typeof(string));
        }

        /// <summary>
        /// Virtual so subclasses can add their own values; every override shown calls this first.
        /// </summary>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("tag", _tag);
            info.AddValue("units", _units);
            info.AddValue("obType", _obType);
            info.AddValue("description", _description);
        }

        public LabUnits Units { get => _units; set => _units = value; }
        public string Tag { get => _tag; set => _tag = value; }
        public Type ObType { get => _obType; set => _obType = value; }
        public string Description { get => _description; set => _description = value; }

        public LabDataSet(string tag, LabUnits units, ObservableType type)
        {
        }

        public LabDataSet()
        {

        }

        /// <summary>
        /// store observable into data set
        /// </summary>
        /// <param name="ob"></param>
        /// <param name="param"></param>
        public virtual void StoreObservable(LabObservable ob, object param = null)
        {

        }

        /// <summary>
        /// These defaults return null or -1 when a subclass does not override them, so callers must
        /// handle those results.
        /// </summary>
        public virtual List<LabObservable> MakeObservableList()
        {
            return null;
        }

        public virtual List<LabObservable> getTimeStampList()
        {
            return null;
        }

        public virtual void ClearAllPoints()
        {
        }

        public virtual LabObservable getObservable(int index)
        {
            return null;
        }

        public virtual LabObservable getObservable(LabObservable timestamp)
        {
            return null;
        }

        public virtual int getIndex(LabObservable timestamp)
        {
            return -1;
        }

        public virtual LabObservable MakeObservable(string str, LabUnits units, Type obsType, object value)
        {
            return null;
        }
    }

    /// <summary>
    /// generic data set
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [Serializable]
    public class LabGenericDataSet<T> : LabDataSet where T : struct
    {
        /// <summary>
        /// Point storage; Enqueue, Clear and Count go through LockData.
        /// </summary>
        protected ListQueue<T> data;
        /// <summary>
        /// Passed to ListQueue only by the tag/units constructor; the parameterless constructor
        /// uses ListQueue's own default.
        /// </summary>
        private const int _maxBufferSize = 500000;

        /// <summary>
        /// Not serialized, so it is null after deserialization; LockData and UnlockData create it
        /// on first use.
        /// </summary>
        [NonSerialized]
        private Mutex _mutex;

        /// <summary>
        /// Runs the base reader first, then restores the point queue that GetObjectData stored
        /// under "listqueue".
        /// </summary>
        protected LabGenericDataSet(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            data = (ListQueue<T>)info.GetValue("listqueue", typeof(ListQueue<T>));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("listqueue", data);
        }


        /// <summary>
        /// Encodes obj with protobuf-net into a memory buffer and stores the bytes under dataField;
        /// DeserializeBuffer reverses this, so T0 must be the same type on both sides.
        /// </summary>
        private static void SerializeBuffer<T0>(SerializationInfo info, StreamingContext context,
            string dataField, T0 obj)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Serializer.Serialize(ms, obj);
                info.AddValue(dataField, ms.ToArray());
            }

        }


        private static T0 DeserializeBuffer<T0>(SerializationInfo info, StreamingContext context, string dataField)
        {
            using (var ms = new MemoryStream((byte[])info.GetValue(dataField, typeof(byte[]))))
            {
                return Serializer.Deserialize<T0>(ms);
            }
        }

        /// <summary>
        /// Picks the observable class from the runtime type of units, checked in the order written;
        /// the Type argument plays no part. Returns null when the value is not a boxed double (a
        /// boxed int or uint fails the is test) or when the units match none of the eight kinds.
        /// Example: VoltageUnits with 1.5 gives a VoltageObservable of 1.5 carrying tag.
        /// </summary>
        public override LabObservable MakeObservable(string tag, LabUnits units, Type _obType, object dataValue)
        {
            if (dataValue is double == false)
                return null;

            LabObservable ob = null;

            if (units is VoltageUnits)
            {
                ob = new VoltageObservable(tag, (double)dataValue, (VoltageUnits)units);
            }
            else if (units is CurrentUnits)
            {
                ob = new CurrentObservable(tag, (double)dataValue, (CurrentUnits)units);
            }
            else if (units is TemperatureUnits)
            {
                ob = new TemperatureObservable(tag, (double)dataValue, (TemperatureUnits)units);
            }
            else if (units is TimeUnits)
            {
                ob = new TimeObservable(tag, (double)dataValue, (TimeUnits)units);
            }
            else if (units is AreaUnits)
            {
                ob = new AreaObservable(tag, (double)dataValue, (AreaUnits)units);
            }
            else if (units is FrequencyUnits)
            {
                ob = new FrequencyObservable(tag, (double)dataValue, (FrequencyUnits)units);
            }
            else if (units is ResistanceUnits)
            {
                ob = new ResistanceObservable(tag, (double)dataValue, (ResistanceUnits)units);
            }
            else if (units is AngleUnits)
            {
                // AngleUnits map to PhaseObservable.
                ob = new PhaseObservable(tag, (double)dataValue, (AngleUnits)units);
            }

            return ob;
        }

        /// <summary>
        /// A Mutex is reentrant for the thread that owns it, so AddArray can hold it while
        /// AddDataPoint takes it again. Each WaitOne needs a matching UnlockData on the same
        /// thread, or ReleaseMutex throws.
        /// </summary>
        public void LockData()
        {
            if (_mutex == null)
            {
                _mutex = new Mutex(false);
            }
            _mutex.WaitOne();
        }

        public void UnlockData()
        {
            if (_mutex == null)
            {
                _mutex = new Mutex(false);
            }
            _mutex.ReleaseMutex();
        }

        public int Size
        {
            get
            {
                // -1 tells an absent queue apart from an empty one, which reports 0.
                int size = -1;
                LockData();
                if (data != null)
                {
                    size = data.Count;
                }
                UnlockData();
                return size;
            }
        }

        /// <summary>
        /// Holds the lock across the whole loop so the array goes in as one block, with no points
        /// from other AddDataPoint callers in between.
        /// </summary>
        public void AddArray(T[] array)
        {
            LockData();

            for (int i = 0; i < array.Count(); i++)
            {
                AddDataPoint(array[i]);
            }
            UnlockData();
        }

        public T[] ToArray()
        {
            return data.ToArray();
        }

        /// <summary>
        /// constructor
        /// </summary>
        public LabGenericDataSet()
        {
            // No capacity is given here, and units stay null until set through Units.
            data = new ListQueue<T>();
            _tag = string.Empty;
        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="units"></param>
        /// <param name="type"></param>
        public LabGenericDataSet(string tag, LabUnits units, ObservableType type)
        {
            _units = units;
            data = new ListQueue<T>(_maxBufferSize);
            _tag = tag;
        }


        /// <summary>
        /// add data point to data queue
        /// </summary>
        /// <param name="pt"></param>
        protected void AddDataPoint(T pt)
        {
            // Every stored point passes through here under the lock; subclasses call it from
            // StoreObservable.
            LockData();
            data.Enqueue(pt);
            UnlockData();
        }



        /// <summary>
        /// Empties the points only; tag, units and description stay.
        /// </summary>
        public override void ClearAllPoints()
        {
            LockData();
            data.Clear();
            UnlockData();
        }


    }//end class

    /// <summary>
    /// data set to contain time stamp and time sequence value
    /// </summary>
    [Serializable]
    public class LabTimeStampDataSet : LabGenericDataSet<ValueTimeStampInfo>
    {
        /// <summary>
        /// Passes all arguments on to the base constructor that sizes the queue with
        /// _maxBufferSize.
        /// </summary>
        public LabTimeStampDataSet(string tag, LabUnits units, ObservableType type) : base(tag, units, type)
        { }

        protected LabTimeStampDataSet(SerializationInfo info, StreamingContext context) : base(info, context)
        { }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        /// <summary>
        /// param must be a TimeObservable: any other value makes timeStamp null, and the getValue
        /// call on it throws. The value is read in this set's Units and the stamp in microseconds.
        /// </summary>
        public override void StoreObservable(LabObservable ob, object param)
        {
            double dValue = ob.getValue(this.Units);
            TimeObservable timeStamp = param as TimeObservable;
            ValueTimeStampInfo info;
            info.value = dValue;
            info.timestamp = timeStamp.getValue(TimeUnits.usec);

            this.AddDataPoint(info);
        }

        public override List<LabObservable> MakeObservableList()
        {
            // The loop walks the snapshot only; a point added after it is taken waits for the
            // next call.
            ValueTimeStampInfo[] array = data.ToArray();
            List<LabObservable> obList = new List<LabObservable>();
            for (int i = 0; i < array.Length; ++i)
            {
                double dv = array[i].value;
                LabObservable ob = MakeObservable(_tag, _units, _obType, dv);
                obList.Add(ob);
            }

            return obList;
        }

        /// <summary>
        /// Rebuilds each stamp as a TimeObservable in microseconds, in storage order. Index i
        /// therefore lines up with index i of MakeObservableList when no point arrives between the
        /// two calls.
        /// </summary>
        public override List<LabObservable> getTimeStampList()
        {
            List<LabObservable> tsList = new List<LabObservable>();
            for (int i = 0; i < data.Count; ++i)
            {
                TimeObservable ts = new TimeObservable(data[i].timestamp, TimeUnits.usec);
                tsList.Add(ts);
            }

            return tsList;
        }



        /// <summary>
        /// Exact-match lookup by timestamp. The cast throws if timeStamp is not a TimeObservable.
        /// </summary>
        public override LabObservable getObservable(LabObservable timeStamp)
        {
            if (data == null || data.Count == 0)
            {
                return null;
            }

            TimeObservable timeObservable = (TimeObservable)timeStamp;
            ValueTimeStampInfo info;
            info.timestamp = timeObservable.getValue(TimeUnits.usec);
            // Set only because the struct must be fully assigned before it is passed.
            info.value = 0.0;
            int sIndex = BinarySearch(info);
            // The search returns a negative number when no stored stamp equals the key, so a near
            // miss gives null rather than the closest point.
            if (sIndex >= 0)
            {

                return MakeObservable(_tag, _units, _obType, data[sIndex].value);
            }

            return null;
        }

        /// <summary>
        /// Binary search needs the points in ascending order under TimeStampComparer.
        /// StoreObservable appends in call order, so callers must store stamps in increasing time.
        /// </summary>
        private int BinarySearch(ValueTimeStampInfo info)
        {
            return this.data.Data.BinarySearch(info, new TimeStampComparer());
        }

    }//end class


    /// <summary>
    /// data set for 32 bit integer, used for state machine
    /// </summary>
    [Serializable]
    public class LabInt32DataSet : LabGenericDataSet<int>
    {

        public LabInt32DataSet(string tag, LabUnits units, ObservableType type) : base(tag, units, type)
        { }


        protected LabInt32DataSet(SerializationInfo info, StreamingContext context) : base(info, context)
        { }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        public override void StoreObservable(LabObservable ob, object param = null)
        {
            // If the reading has a fraction, the cast truncates toward zero: 3.9 becomes 3 and
            // -3.9 becomes -3.
            int value = (int)ob.getValue(this.Units);
            this.AddDataPoint(value);
        }

        /// <summary>
        /// Each int is widened to double before MakeObservable, which returns null for any value
        /// that is not a boxed double.
        /// </summary>
        public override List<LabObservable> MakeObservableList()
        {
            int[] array = data.ToArray();
            List<LabObservable> obList = new List<LabObservable>();
            for (int i = 0; i < data.Count; ++i)
            {
                double dv = array[i];
                LabObservable ob = MakeObservable(_tag, _units, _obType, dv);
                obList.Add(ob);
            }

            return obList;
        }
    }//end class

    /// <summary>
    /// data set for 16 bit integer
    /// </summary>
    [Serializable]
    public class LabInt16DataSet : LabGenericDataSet<Int16>
    {

        public LabInt16DataSet(string tag, LabUnits units, ObservableType type) : base(tag, units, type)
        { }


        protected LabInt16DataSet(SerializationInfo info, StreamingContext context) : base(info, context)
        { }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        public override void StoreObservable(LabObservable ob, object param = null)
        {
            // The cast to Int16 truncates any fraction, as in the Int32 set.
            Int16 value = (Int16)ob.getValue(this.Units);
            this.AddDataPoint(value);
        }

        public override List<LabObservable> MakeObservableList()
        {
            Int16[] array = data.ToArray();
            List<LabObservable> obList = new List<LabObservable>();
            for (int i = 0; i < data.Count; ++i)
            {
                // Widening to double lets the value pass MakeObservable's double check.
                double dv = array[i];
                LabObservable ob = MakeObservable(_tag, _units, _obType, dv);
                obList.Add(ob);
            }

            return obList;
        }
    }//end class



    /// <summary>
    /// data set for 32 bit unsigned integer, used for state machine
    /// </summary>
    [Serializable]
    public class LabStateDataSet : LabGenericDataSet<UInt32>
    {
        /// <summary>
        /// Pair of UInt16 values kept per tag by AddBitState.
        /// </summary>
        struct bitInfo
        {
            public UInt16 bit;
            public UInt16 bitNumber;
        }
        /// <summary>
        /// Not written by GetObjectData. A deserialized set gets a fresh, empty map from this
        /// initializer, so bit states must be added again.
        /// </summary>
        Dictionary<string, bitInfo> maskMap = new Dictionary<string, bitInfo>();

        public LabStateDataSet(string tag, LabUnits units, ObservableType type) : base(tag, units, type)
        { }


        protected LabStateDataSet(SerializationInfo info, StreamingContext context) : base(info, context)
        { }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        /// <summary>
        /// Sets numberOfBit consecutive bits starting at bitIndex. Example: MakeMask(4, 3) sets
        /// bits 4, 5 and 6, giving 0x70; a numberOfBit of 0 or less gives 0. C# takes a uint shift
        /// count modulo 32, so keep bitIndex + numberOfBit at or below 32.
        /// </summary>
        public static uint MakeMask(int bitIndex, int numberOfBit)
        {
            uint initMask = 0x1;
            uint mask = 0x0;
            for (int i = bitIndex; i < bitIndex + numberOfBit; ++i)
            {
                mask |= initMask << i;
            }
            return mask;
        }

        public override List<LabObservable> MakeObservableList()
        {
            uint[] array = data.ToArray();
            List<LabObservable> obList = new List<LabObservable>();
            for (int i = 0; i < data.Count; ++i)
            {
                // Passes the raw uint boxed, not widened to double; the result comes from this
                // class's MakeObservable override.
                LabObservable ob = MakeObservable(_tag, _units, _obType, array[i]);
                obList.Add(ob);
            }

            return obList;
        }

        public override LabObservable getObservable(int index)
        {

            // The index goes straight to the ListQueue indexer, without taking the lock.
            return MakeObservable(_tag, _units, _obType, data[index]);

        }

        override public LabObservable MakeObservable(string tag, LabUnits units, Type obType, object value)
        {
            return null;
        }

        public void AddBitState(string tag, UInt16 bit, UInt16 bitNumber)
        {
            // Duplicate tags are ignored, so the first registration for a tag wins; call
            // RemoveBitState first to change one.
            if (maskMap.ContainsKey(tag)) { return; }

            bitInfo b;
            b.bit = bit; b.bitNumber = bitNumber;
            maskMap.Add(tag, b);
        }

        public bool RemoveBitState(string tag)
        {
            // Returns false when the tag was not registered.
            return maskMap.Remove(tag);
        }

        public void ClearBitStates()
        {
            maskMap.Clear();
        }

        public override void StoreObservable(LabObservable ob, object param = null)
        {
            // The reading in Units is cast to UInt32, truncating any fraction.
            UInt32 value = (UInt32)ob.getValue(this.Units);
            this.AddDataPoint(value);
        }
    }
}
