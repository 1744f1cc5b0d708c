/*
 * Keeps lab data blobs in a list capped at 10000 entries; callers place each blob at the index
 * BinarySearch yields so that the comparer's order holds.
 */
using System;
using System.Collections.Generic;
using BelraBex;

namespace ECHostApp
{
    public class SmartBlobList
    {
        List<LabDataBlob> blobList;
        /// <summary>
        /// Entry cap, checked after each insert.
        /// </summary>
        private Int32 _size = 10000;
                

        public SmartBlobList()
        {
            blobList = new List<LabDataBlob>();
        }

        public void Clear()
        {
            blobList.Clear();
        }
        /// <summary>
        /// Returns the match index, or the bitwise complement of the insertion point when absent;
        /// valid only while the list is ordered by this same comparer.
        /// </summary>
        public int BinarySearch(BelraBex.LabDataBlob datablob)
        {            
                return blobList.BinarySearch(datablob, new BelraBex.LabDataBlobComparer());
        }

        public void Insert(int ind, BelraBex.LabDataBlob datablob)
        {
                blobList.Insert(ind, datablob);
                // Past the cap the first entry is dropped, so every later index shifts down by
                // one.
                if (blobList.Count > _size)
                    blobList.RemoveAt(0);
            
        }

        public LabDataBlob this[int index]
        {
            get
            {                           
                    return blobList[index];
            }
            set
            {
                blobList[index] = value;
            }
        }
    }
}
