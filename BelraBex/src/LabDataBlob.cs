using System;
using System.Collections.Generic;
using System.Linq;

using ECUtilLib;

namespace BelraBex
{
  /// <summary>
  /// Represents a "blob" made up of LabObservables that come from different instruments.  Represents one data point.
  /// </summary>
  public class LabDataBlob
  {
    private List<LabObservable> DataBlob = new List<LabObservable>();

    public LabDataBlob()
    {
    }

    public void AddObservable(LabObservable ob)
    {
      this.DataBlob.Add(ob);
    }

    public void InsertObservable(int index, LabObservable ob)
    {
      this.DataBlob.Insert(index, ob);
    }

    public void RemoveAll()
    {
      this.DataBlob.Clear();
    }

    public bool RemoveObservable(LabObservable ob)
    {
      return this.DataBlob.Remove(ob);
    }

    public LabObservable this[int ind]
    {
      get { return this.DataBlob[ind]; }
      set { this.DataBlob[ind] = value; }
    }

    public int Size
    {
      get { return this.DataBlob.Count; }
    }
  }

  /// <summary>
  /// Every BLOB should have a timestamp.  This class allows us to order the BLOB.
  /// </summary>
  public class LabDataBlobComparer : IComparer<LabDataBlob>
  {
    #region IComparer<LabDataBlob> Members

    /// <summary>
    /// The first element of each blob must be a TimeObservable; otherwise this throws
    /// ArgumentException.
    /// </summary>
    public int Compare(LabDataBlob b1, LabDataBlob b2)
    {
      if (b1[0] is TimeObservable && b2[0] is TimeObservable)
      {
        // The timestamps are compared directly, so small and large gaps both order correctly.
        return ((TimeObservable)b1[0]).Value.CompareTo(((TimeObservable)b2[0]).Value);
      }
      else
      {
        throw new ArgumentException();
      }
    }
    #endregion
  }
}
