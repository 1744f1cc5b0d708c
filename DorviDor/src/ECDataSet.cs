using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using BelraBex;

namespace DorviDor
{
    /// <summary>
    /// Base class for a tagged set of data points.
    /// </summary>
    [Serializable]
    public class ECBaseDataSet
    {

        /// <summary>
        /// Spectrum data tag
        /// </summary>
        private string tag;

        public string Tag
        {
            get
            {
                return tag;
            }
            set
            {
                tag = value;
            }
        }

        private string description;
        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                this.description = value;
            }
        }

		/// <summary>
		/// Data
		/// </summary>
		private List<LabDataPoint> data;
		public int Size
		{
			get
			{
				if (data == null)
				{
					// -1 means no list; an empty list gives 0.
					return -1;
				}
				return data.Count;
			}
		}

		public void AddArray(LabDataPoint[] array)
		{
			for (int i = 0; i < array.Count(); i++ )
			{
				data.Add(array[i]);
			}
		}

		public LabDataPoint[] ToArray()
		{
			return data.ToArray();
		}

        public ECBaseDataSet()
        {
            this.data = new List<LabDataPoint>();
            tag = "";
        }

        /// <summary>
        /// Create a basedataset with the semantic tag provided
        /// </summary>
        public ECBaseDataSet(string _tag)
        {
            this.data = new List<LabDataPoint>();
            this.tag = _tag;
        }

        /// <summary>
        /// Sets the data description
        /// </summary>
        private void SetDescription(string _description)
        {
            this.description = _description;
        }

                   
        
        /// <summary>
        /// Remove all the data in this spectrum
        /// </summary>
        public virtual void RemoveAll()
        {
        }

        public void AddDataPoint(LabDataPoint pt)
        {
            this.data.Add(pt);
        }

		public LabDataPoint this[int index]
		{
			get
			{
				return data[index];
			}
			set
			{
				data[index] = value;
			}
		}

        public void ClearAllPoints()
        {
            data.Clear();
        }
        /// <summary>
        /// Add the spectrum to this set.
        /// </summary>
        public virtual bool addSet(ECBaseDataSet set)
        {
            return false;
        }

        /// <summary>
        /// Remove the spectrum from this spectrum set.
        /// </summary>
        public virtual bool removeSet(ECBaseDataSet set)
        {
            return false;
        }

        /// <summary>
        /// Remove the spectrum from this spectrum set
        /// </summary>
        public virtual bool removeSet(string _tag)
        {
            return false;
        }


    }


    /// <summary>
    /// This class is not used for impedance, it's used for all general form spectra.
    /// So it does not contain frequency points.
    /// </summary>
    [Serializable]
    public class ECDataSet : ECBaseDataSet
    {
		private List<ECBaseDataSet> setList;
		[NonSerializedAttribute]
		private Mutex _mutex;
		private int nCount;

        #region Constructor
        public ECDataSet()
        {
        }

        /// <summary>
        /// This constructor is used to create a spectrum set of the tag provided
        /// </summary>
        public ECDataSet(string _tag) : base(_tag)
        {
        }

        #endregion

        public int getSize()
        {
            if (this.setList == null)
                return 0;
            return this.setList.Count;
        }

        public ECBaseDataSet getSet(int i)
        {
            return this.setList[i];
        }

        public override bool addSet(ECBaseDataSet _set)
        {
            if (this.setList == null)
                this.setList = new List<ECBaseDataSet>();

            this.setList.Add(_set);
            return true;
        }

        /// <summary>
        /// Get the spectrum using the tag provided.
        /// </summary>
        public ECBaseDataSet getSet(string _tag)
        {
            if (this.setList == null)
                return null;

            ECBaseDataSet retVal = null;

            for (int i = 0; i < this.setList.Count; i++)
            {
                // Returns the first set with a matching tag under ordinal string comparison; a set
                // with a null tag throws here.
                if (this.setList[i].Tag.CompareTo(_tag) == 0)
                {
                    retVal = this.setList[i];
                    break;
                }
            }

            return retVal;
        }

        public override bool removeSet(ECBaseDataSet _set)
        {
            if (this.setList == null)
                return false;

            return this.setList.Remove(_set);
        }

        public override bool removeSet(string _tag)
        {
            ECBaseDataSet _set = this.getSet(_tag);

            bool bRetVal = true;

            if (_set == null)
                return false;

            bRetVal = this.setList.Remove(_set);

            return bRetVal;
        }


        /// <summary>
        /// Remove all the data in this spectrum.
        /// </summary>
        public override void RemoveAll()
        {
            if(this.setList != null)
            {
                this.setList.RemoveRange(0, this.setList.Count);
            }
        }

		public void LockData()
		{
			if (_mutex == null)
			{
				Mutex newMutex = new Mutex(false);
				if (Interlocked.CompareExchange(ref _mutex, newMutex, null) != null)
				{
					newMutex.Close();
				}
			}
			int nAppId = System.AppDomain.GetCurrentThreadId();
			int nThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
			// The wait with timeout 0 only tests the mutex; if it is held, the thread blocks until
			// it is released. The mutex is reentrant, so each lock needs its own unlock.
			bool bStatus = _mutex.WaitOne(0);

			if (!bStatus)
			{
				_mutex.WaitOne();
			}
			nCount++;
		}

		public void UnlockData()
		{
			try
			{
				if (_mutex == null)
				{
					_mutex = new Mutex(false);
				}

				// nCount counts the locks held; UnlockData lowers it even when the release then
				// fails.
				nCount--;

				int nAppId = System.AppDomain.GetCurrentThreadId();
				int nThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
				_mutex.ReleaseMutex();
			}
			catch (AbandonedMutexException)
			{
			}
			catch (ApplicationException)
			{
			}
			catch (SynchronizationLockException)
			{
			}
		}
    }
}
