using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;

using ECUtilLib;

namespace BelraBex
{
	/// <summary>    
	/// LabAtomicSteps are the lowest level action in a labexperimental data acquisition.
   /// They are grouped together as LabControl objects.
	/// </summary>
	[Serializable()]
	public abstract class LabAtomicStep : LabAction
	{
		#region publics
		protected bool _bRunSuccesfully = true;
		#endregion

		#region protecteds
		protected LabData _dataNew = null;
		#endregion

		#region privates
		/// <summary>
		/// Only writer locks are ever taken on this lock, so callers exclude one another.
		/// Writers can be taken again on the same thread, which lets RegisterObservable call
		/// CreateObservableStorage while already holding it.
		/// </summary>
		private ReaderWriterLock poolLock = new ReaderWriterLock();
		private CSettings _settings = null;
		#endregion
		
		public LabAtomicStep()
			: base() { }
		
		protected LabAtomicStep(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{}

		/// <summary>
		/// Return the instrument settings object for this step. This method must be implemented in the child classes.
		/// </summary>
		public virtual CSettings GetInstrumentSettings()
		{
			return null;
		}

		public void RegisterObservable(ObservableInfo info)
		{
			LockPool();
			info.ParentAction = this;
			
         // Storage is created only for visible, directly recorded observables. Calculated and
         // user-defined values are worked out from T when they are read.
         if (info.ObsState == ObservableState.Visible 
            && info.ObservableInfoType != ObservableInfoType.Calculated
            && info.ObservableInfoType != ObservableInfoType.UserDefined )
			{
				CreateObservableStorage(info);
			}

			// Overwrites any existing Description with the units text.
			info.Description = info.Units.ToString();
			AddObservable(info);
			UnlockPool();
		}

		protected virtual bool CreateObservableStorage(ObservableInfo info)
		{
			LockPool();
			bool rv = false;
			if (_dataNew != null)
			{
				rv = (_dataNew.CreateObservableStorage(info, info.StorageType));
			}
			UnlockPool();
			return rv;
		}


		public void UnRegisterObservable(String name)
		{
			LockPool();
			if (_dataNew != null)
			{
				_dataNew.UnregisterObservable(name);
			}
			RemoveObservable(name);
			UnlockPool();
		}

		/// <summary>
		/// Hides the base lookup. Unlike the base version, it throws when _list is null.
		/// </summary>
		public ObservableInfo GetObservableInfo(string tag)
		{
			foreach (ObservableInfo d in _list)
			{
				if (d.Tag == tag)
				{
					return d;
				}
			}
			return null;
		}

		private void LockPool()
		{
			// Timeout -1 waits with no limit.
			poolLock.AcquireWriterLock(-1);
		}

		private void UnlockPool()
		{
			poolLock.ReleaseWriterLock();
		}

		/// <summary>
		/// Throws if _dataNew has not been assigned.
		/// </summary>
		public void LockStepData() { _dataNew.LockData(); }
		public void UnlockStepData() { _dataNew.UnlockData(); }

      /// <summary>
      /// Gets a List<LabObservables> that contains all of the information from a BLOB.
      /// </summary>
      /// <param name="info"></param>
      public List<LabObservable> getObservableList(ObservableInfo info)
      {
         // A pending clear hides all data: callers get null rather than stale points.
         if (_dataNew == null || _dataNew.ClearFlag)
         {
            return null;
         }

         // Derived observables produce one value for each stored T sample, using that sample's
         // index.
         if (info.ObservableInfoType == ObservableInfoType.Calculated
            || info.ObservableInfoType == ObservableInfoType.UserDefined)
         {
            List<LabObservable> calcList = new List<LabObservable>();
            List<LabObservable> abcissaList = _dataNew.GetObservableList(ObservableTag.T);
            ObservableInfo abcissaInfo = this.GetObservableInfo(ObservableTag.T);
            if (abcissaList != null)
            {
               for (int i = 0; i < abcissaList.Count; i++)
               {
                  LabObservable calcObservable = GetObservable(abcissaInfo, info, abcissaList[i], i);
                  calcList.Add(calcObservable);
               }
               // When T has no storage, control falls through to a direct lookup by tag, which
               // returns null if no set exists.
               return calcList;
            }
         }

         string tag;

         tag = info.Tag;

         if (_dataNew == null || _dataNew.ClearFlag == true)
         {
            return null;
         }
         else
         {
            return _dataNew.GetObservableList(tag);
         }
      }

      /// <summary>
      /// This method returns the value of the LabObservable. It requires that the prerequisite LabObservable TimeStamp
      /// has been set.
      /// </summary>
      /// <param name="info"></param>
      public double GetObservableValue(ObservableInfo info)
      {
         if (info.ObservableInfoType == ObservableInfoType.Sampled)
         {
            // Throws if there is no sample at the timestamp, because getObservable returns null
            // then.
            return _dataNew.getObservable(info.Tag, (LabObservable)info.TimeStamp).Value;
         }
         return 0.0;
      }

      /// <summary>
      /// This method gets a time ordered list of the time stamps used for each observable in this object.
      /// </summary>
		public List<LabObservable> getTimeStampList()
		{
			if (_dataNew == null)
			{
				return null;
			}

			return _dataNew.GetObservableList(ObservableTag.T);
		}

		/// <summary>
		/// This method gets the list of time stamps used to sample info.
		/// </summary>
		/// <param name="info"></param>
		public List<LabObservable> getTimeStampList(ObservableInfo info)
		{
			if (_dataNew == null)
			{
				return null;
			}

			if (info.ObservableInfoType == ObservableInfoType.Calculated
				|| info.ObservableInfoType == ObservableInfoType.UserDefined)
			{
				return _dataNew.GetObservableList(ObservableTag.T);
			}

			return _dataNew.getTimeStampList(info.Tag);
		}

      /// <summary>
      /// This method return a list of LabObservable objects for the desired pair of abcissa and ordinate.
      /// </summary>
      /// <param name="abcissaInfo"></param>
      /// <param name="ordinateInfo"></param>
      /// <param name="timeObservable"></param>
      /// <param name="index"></param>
      public virtual LabObservable GetObservable(ObservableInfo abcissaInfo, ObservableInfo ordinateInfo, 
         LabObservable timeObservable, int index = -1)
      {
         if (_dataNew == null)
         {
            return null;
         }
         // Index -1 means the lookup is done by time. Matching by index is used only when both
         // axes are sampled.
         if (index == -1)
         {
            return _dataNew.getObservable(ordinateInfo.Tag, timeObservable);
         }
         else
         {
            if (abcissaInfo.ObservableInfoType == ObservableInfoType.Sampled && ordinateInfo.ObservableInfoType == ObservableInfoType.Sampled)
            {
               return _dataNew.getObservable(ordinateInfo.Tag, index);
            }
            else
            {
               return _dataNew.getObservable(ordinateInfo.Tag, timeObservable);
            }
         }
      }

      public override void StoreObservable(LabObservable ob1, LabObservable ob2)
      {
        // Mutex-guarded so that writes from an acquisition thread do not interleave. Throws if
        // _dataNew is null.
        _dataNew.LockData();
        _dataNew.StoreObservable(ob1, ob2);
        _dataNew.UnlockData();
      }

      public override void StoreObservable(LabObservable ob1)
      {
        _dataNew.LockData();
        _dataNew.StoreObservable(ob1);
        _dataNew.UnlockData();
      }
	}
}
