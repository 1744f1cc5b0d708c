using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using ECUtilLib;

namespace BelraBex
{
  [Serializable]
  public class LabDoubleDataSet : LabGenericDataSet<double>
  {
    public LabDoubleDataSet(string tag, LabUnits units, ObservableType type)
        : base(tag, units, type)
    {
    }

    protected LabDoubleDataSet(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {}

    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      base.GetObjectData(info, context);
    }

    public override void StoreObservable(LabObservable ob, object param = null)
    {
      // The value is converted to this set's units before it is stored.
      double o = ob.getValue(this.Units);
      this.AddDataPoint(o);
    }

    public override List<LabObservable> MakeObservableList()
    {
      double[] doubleArray = data.ToArray();
      List<LabObservable> list = new List<LabObservable>();
      for (int i = 0; i < data.Count; i++)
      {
        LabObservable ob = MakeObservable(_tag, _units, _obType, doubleArray[i]);
        list.Add(ob);
      }
      return list;
    }

    public override LabObservable getObservable(int index)
    {
      if (data.Count == 0)
      {
        return null;
      }
      return MakeObservable(_tag, _units, _obType, data[index]);
    }

    public override LabObservable getObservable(LabObservable timestamp)
    {
      if (data == null || data.Count == 0)
      {
        return null;
      }
      // Times are searched in usec, also in a wrapped buffer, and a missing exact match returns
      // null.
      double time = (timestamp as TimeObservable).getValue(TimeUnits.usec);
      int index = BinarySearch(time);
      if (index >= 0)
      {
        return MakeObservable(_tag, _units, _obType, data[index]);
      }
      return null;
    }

    public override int getIndex(LabObservable timeStamp)
    {
      if (data == null || data.Count == 0)
      {
        return -1;
      }
      double time = (timeStamp as TimeObservable).getValue(TimeUnits.usec);
      return BinarySearch(time);
    }

    public int BinarySearch(double val)
    {
      int startIndex = data.GetStartIndex();
      int stopIndex = data.GetStopIndex();
      // When stop is not before start, the buffer is treated as one sorted run.
      if (stopIndex >= startIndex)
      {
        return data.Data.BinarySearch(val);
      }
      else
      {
        // Otherwise the buffer has wrapped. Values at or above Data[0] lie in the front part,
        // 0..stop, and a hit there is moved past the older tail. Example: Count 10, start 6, a hit
        // at raw index 2 gives 2+10-6=6; a miss stays negative. Lower values are searched in
        // start..end and shifted down by start.
        if (val >= data.Data[0])
        {
          int index = data.Data.BinarySearch(0, stopIndex + 1, val, Comparer<double>.Default);
          return index < 0 ? index : index + data.Data.Count() - startIndex;
        }
        else
        {
          return data.Data.BinarySearch(startIndex, data.Data.Count() - startIndex, val, Comparer<double>.Default) - startIndex;
        }
      }
    }
  }

  [Serializable]
  public class LabFloatDataSet : LabGenericDataSet<float>
  {
    public LabFloatDataSet(string tag, LabUnits units, ObservableType type)
        : base(tag, units, type)
    {
    }

    protected LabFloatDataSet(SerializationInfo info, StreamingContext context)
      : base(info, context)
    { }

    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      base.GetObjectData(info, context);
    }

    public override void StoreObservable(LabObservable ob, object param = null)
    {
      float o = (float)ob.getValue(this.Units);
      this.AddDataPoint(o);
    }

    public override List<LabObservable> MakeObservableList()
    {
      float[] floatArray = data.ToArray();
      List<LabObservable> list = new List<LabObservable>();
      for (int i = 0; i < data.Count; i++)
      {
        LabObservable ob = MakeObservable(_tag, _units, _obType, (double)floatArray[i]);
        list.Add(ob);
      }
      return list;
    }


    public override LabObservable getObservable(int index)
    {
      // There is no empty check here, so an out-of-range index throws.
      return  MakeObservable(_tag, _units, _obType, (double)data[index]);
    }
  }

  public class TimeStampComparer : IComparer<ValueTimeStampInfo>
  {
    #region IComparer<ValueTimeStampInfo> Members

    public int Compare(ValueTimeStampInfo i1, ValueTimeStampInfo i2)
    {
      // Timestamps are rounded to whole units before they are compared.
      return ((ulong)(i1.timestamp + 0.5)).CompareTo((ulong)(i2.timestamp + 0.5));
    }

    #endregion
  }
}
