/*
 * Container action that keeps an ordered list of child actions and serializes it under
 * "labactions" after the base entries. AddAction and RemoveAction change the list and then call
 * the UpdateLabControl hook. The running, display and observable-list methods do nothing here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Threading;

using ECUtilLib;

namespace BelraBex
{
   /// <summary>
   /// This class is the container for multiple actions.  This class extends LabAction.
   /// </summary>
   [Serializable()]
   public class LabControl : LabAction
   {
      
      /// <summary>
      /// Created unsignaled and never set or reset in this class; getSyncEvent hands out this same
      /// instance.
      /// </summary>
      private ManualResetEvent SyncEvent = new ManualResetEvent(false);

      public ManualResetEvent getSyncEvent()
      {
         return SyncEvent;
      }

      protected List<LabAction> _labactions;

      #region Constructors
      public LabControl()
        : base()
      {
        _labactions = new List<LabAction>();
      }

      /// <summary>
      /// This read has no fallback, so GetValue throws SerializationException when the stream has
      /// no "labactions" entry.
      /// </summary>
      protected LabControl(SerializationInfo info, StreamingContext context)
        : base(info, context)
      {
        _labactions = (List<LabAction>)info.GetValue("labactions", typeof(List<LabAction>));
      }
      #endregion


      #region properties
      private bool _bSync = false;

      [Browsable(false)]
      public bool BSync
      {
        get { return _bSync; }
        set { _bSync = value; }
      }
      
      [Browsable(false)]
      public List<LabAction> ECActions
      {
        get { return _labactions; }
      }
      #endregion

      #region overrides

      public override void GetObjectData(SerializationInfo info, StreamingContext context)
      {
        base.GetObjectData(info, context);
        info.AddValue("labactions", _labactions);
      }

      public override TimeObservable GetTotalStepTime()
      {
        return null;
      }
      # endregion

      # region methods
      
      public void AddAction(LabAction action)
      {
        _labactions.Add(action);
        UpdateLabControl();
      }

      public bool RemoveAction(LabAction action)
      {
        // UpdateLabControl runs even when Remove found nothing, and rv is false in that case.
        bool rv = _labactions.Remove(action);
        UpdateLabControl();
        return rv;
      }

      protected virtual void UpdateLabControl()
      {
      }
      #endregion

      public virtual void UpdateObservableList()
      {
      }

      public virtual bool IsRunning()
      {
        return false;
      }

      public virtual void Redisplay(LabAction action, bool bData = true)
      {
      }
  }
}
