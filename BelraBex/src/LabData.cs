/*
 * Data pool of one step that maps each observable tag to a LabDataSet holding its samples.
 * CreateObservableStorage picks the set type, and StoreObservable and the getters find the set by
 * tag. A value at a given time in a plain, non-timestamp set is found through the index of that
 * time in the shared T set. Only the map is serialized, and the mutex behind LockData and
 * UnlockData is rebuilt on demand.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Runtime.Serialization;

using ECUtilLib;

namespace BelraBex
{
  [Serializable()]
	public class LabData : ISerializable
	{
    /// <summary>
    /// Not serialized, so it is null after deserialization until LockData creates it. A Mutex is
    /// owned by the thread that waited on it, so each LockData must be matched by an UnlockData on
    /// the same thread.
    /// </summary>
    [NonSerialized]
    private Mutex _mutex;

    /// <summary>
    /// ClearData resets this to false. While it is set, LabAtomicStep's getObservableList returns
    /// null.
    /// </summary>
    private bool _ClearFlag = false;

		public bool ClearFlag
		{
      get { return _ClearFlag; }
      set { _ClearFlag = value; }
		}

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

    public LabData(LabAtomicStep parent)
    {
      _map = new SerializableDictionary<string, LabDataSet>();

      _parent = parent;
    }

    protected LabAtomicStep _parent;
    protected SerializableDictionary<string, LabDataSet> _map;

    /// <summary>
    /// Only the map is restored; _parent is not in the stream and stays null.
    /// </summary>
    protected LabData(SerializationInfo info, StreamingContext context)
		{
			this._map = (SerializableDictionary<string, LabDataSet>)info.GetValue("datamap", typeof(SerializableDictionary<string, LabDataSet>));
		}

		#region ISerializable Members

		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("datamap", _map);
		}

		#endregion

    /// <summary>
    /// An existing tag returns true without checking its set type. Sampled observables always get a
    /// LabTimeStampDataSet whatever StorageType says. Otherwise double, float and Int16 choose the
    /// set, and any other type, such as int, returns false with nothing added.
    /// </summary>
    public virtual bool CreateObservableStorage(ObservableInfo info, Type StorageType)
		{
			string tag = info.Tag;
			ObservableType obType = info.Type;
			LabUnits units = info.Units;
			
			LabDataSet DS = null;

			if (_map.ContainsKey(tag))
			{
				return true;
			}

			if ( info.ObservableInfoType == ObservableInfoType.Sampled )
			{
				DS = new LabTimeStampDataSet(tag, units, obType);
				_map.Add(tag, DS);
				return true;
			}

			if (StorageType == typeof(double))
			{
				LabDoubleDataSet pDS = new LabDoubleDataSet(tag, units, obType);
				_map.Add(tag, pDS);
				return true;
			}
			else if (StorageType == typeof(float))
			{
				LabFloatDataSet pDS = new LabFloatDataSet(tag, units, obType);
				_map.Add(tag, pDS);
				return true;
			}
			else if (StorageType == typeof(Int16))
			{
				LabInt16DataSet pDS = new LabInt16DataSet(tag, units, obType);
				_map.Add(tag, pDS);
				return true;
			}
			
			return false;
		}

		public bool UnregisterObservable(string tag)
		{
			if (_map.ContainsKey(tag))
			{
        // Points are cleared before the set leaves the map; an unknown tag returns false.
        _map[tag].ClearAllPoints();
				return _map.Remove(tag);
			}
			return false;
		}

		public bool StoreObservable(LabObservable ob)
		{
			// An unregistered tag returns false, and the value is dropped.
			LabDataSet set = GetSet(ob.Tag);
			if (set == null) 
			{
				return false;
			}
			set.StoreObservable(ob);
			return true;
		}

		public bool StoreObservable(LabObservable ob, LabObservable time)
		{
			LabDataSet set = this.GetSet(ob.Tag);
			if (set == null)
			{
				return false;
			}
			set.StoreObservable(ob, time);
			return true;
		}

		public LabDataSet GetSet(string tag)
		{
			if (!_map.ContainsKey(tag))
			{
				return null;
			}
			return _map[tag];
		}

		public List<LabObservable> GetObservableList(string tag)
		{
			LabDataSet set = this.GetSet(tag);
			if (set == null)
			{
				return null;
			}
			return set.MakeObservableList();
		}

		public List<LabObservable> getTimeStampList(string tag)
		{
			LabDataSet set = this.GetSet(tag);
			if (set == null)
			{
				return null;
			}

			if (set as LabTimeStampDataSet != null)
			{
				return set.getTimeStampList();
			}

			set = GetSet(ObservableTag.T);
			if (set == null)
			{
				return null;
			}
			return set.MakeObservableList();
		}

      /// <summary>
      /// Gets the value of the desired obeservable at the observed timestamp.
      /// Returns null if this tag of this observable is not contained in this 
      /// data pool.
      /// </summary>
      /// <param name="tag"></param>
      /// <param name="timeObservable"></param>
       public LabObservable getObservable(string tag, LabObservable timeObservable)
       {
         LabDataSet set = GetSet(tag);
         if (set == null)
         {
           return null;
         }

         // For a plain set, the time is turned into an index in the T set and that index is read
         // here, so both sets must hold their samples in the same order. The T set must exist for
         // this path.
         if ((set as LabTimeStampDataSet) == null && tag != ObservableTag.T)
         {
           int index = GetSet(ObservableTag.T).getIndex(timeObservable);
           return set.getObservable(index);
         }
         else
         {
           return set.getObservable(timeObservable);
         }
       }

       public LabObservable getObservable(string tag, int index)
       {
         LabDataSet set = GetSet(tag);
         if (set == null)
         {
           return null;
         }
         return set.getObservable(index);
       }

		/// <summary>
      /// This method clears out all of the set points for the observables but it does not
      /// remove the observables themselves. But this function does clear the clear flag.
		/// </summary>
		public void ClearData()
		{
			// Keeps every tag, empties the points, skips null sets and then resets ClearFlag.
			foreach (KeyValuePair<string, LabDataSet> set in _map)
			{
				if (set.Value != null)
				{
					set.Value.ClearAllPoints();
				}
			}
			ClearFlag = false;
		}

      /// <summary>
      /// This method clears out all of the information in the data pool including all of the tag-observables map.
      /// It does not clear the clear flag.
      /// </summary>
		public void ClearMap()
		{
			// Unlike ClearData, this has no null check, removes every tag and leaves ClearFlag
			// unchanged.
			foreach (KeyValuePair<string, LabDataSet> set in _map)
			{
				set.Value.ClearAllPoints();
			}
			_map.Clear();
		}
	}
}
