/*
 * Base class for one experiment action: it holds a title, repeat count, duration, sampling rate,
 * user units and a list of observable descriptors, and saves title, list, units and repeat through
 * ISerializable. On deserialization each observable is linked back to its action, and user-defined
 * ones get a parser whose tokens GetParser builds lazily from the list. The run hooks do nothing
 * or return false here. StartBackgroundThread runs Go, which calls Run, on a new thread. The
 * ICustomTypeDescriptor members feed a PropertyGrid with custom properties followed by the type's
 * reflected ones.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Windows.Forms;
using System.Reflection;
using System.Data;

using ECUtilLib;

namespace BelraBex
{
  [Serializable()]
  public abstract class LabAction : ISerializable, ICustomTypeDescriptor, ICloneable
  {
    public delegate void RunDelegate();
    /// <summary>
    /// Backing value for LocalSerializationVersion, starting at 1; AddVersion writes it under the
    /// key "localSerializationVersion".
    /// </summary>
    private int _localSerializationVersion_LabAction = 1;

    protected bool _isModified = false;
    [Browsable(false)]
    protected virtual int LocalSerializationVersion
    {
      get { return _localSerializationVersion_LabAction; }
      set { _localSerializationVersion_LabAction = value; }
    }

    [Browsable(false)]
    public virtual bool IsModified
    {
      get { return _isModified; }
      set { _isModified = value; }
    }

    public virtual Object Clone()
    {
      return Utils.DeepClone<LabAction>(this);
    }

    private CDataLogger _dataLogger = null;

    [Browsable(false)]
    public CDataLogger DataLogger
    {
      get { return _dataLogger; }
      set { _dataLogger = value; }
    }

    private bool _bDebugOption = true;
    [Browsable(false)]
    public bool bDebugOption
    {
      get { return _bDebugOption; }
      set { _bDebugOption = value; }
    }

    [Description("Number of times to repeat this experiment")]
    [Category("General")]
    public virtual int Repeat
    {
      get { return _repeat; }
      // Values of zero or below are stored as 1, so Repeat = 0 and Repeat = -3 both leave 1. The
      // inequality test only skips a redundant write.
      set
      {
        if (value <= 0)
        {
          value = 1;
        }
        if (_repeat != value)
        {
          _repeat = value;
        }
      }
    }

    /// <summary>
    /// CParser to be used to to parse user defined functions.
    /// </summary>
    public virtual CParser GetParser()
    {
      // The parser is built once and cached in _parser. While no usable observable exists it stays
      // null, so each call rescans the list. Observables added after the parser exists are not
      // added as tokens.
      if (_parser == null)
      {
        foreach (ObservableInfo i in getObservableInfoList())
        {
          // Each token is keyed by the observable's Tag; user-defined observables are left out,
          // and so are State and StateBit observables.
          if ((i.Type != ObservableType.StateBit && i.Type != ObservableType.State)
            && i.ObservableInfoType != ObservableInfoType.UserDefined)
          {
            // The parser is created only when a usable observable exists. With no such observable
            // this returns null.
            if (_parser == null)
            {
              _parser = new CParser();
            }
            _parser.AddToken(new CObservableToken(i.Tag, i));
          }
        }
      }
      return _parser;
    }

    LabControl _parent;
    [Browsable(false)]
    public LabControl Parent
    {
      get { return _parent; }
      set { _parent = value; }
    }

    [ReadOnly(true)]
    [Description("Time duration of this experiment")]
    [Category("EC Parameters")]
    public virtual TimeObservable Duration
    {
      get { return _duration; }
      set
      {
        if (_duration != value)
        {
          _duration = value;
        }
      }
    }

    [Browsable(false)]
    public virtual TimeObservable SamplingRate
    {
      get { return _samplingRate; }
      set
      {
        if (_samplingRate != value)
        {
          _samplingRate = value;
        }
      }
    }

    /// <summary>
    /// Starts as an empty UserDefinedUnits, but the deserialization constructor can leave it null.
    /// </summary>
    private UserDefinedUnits _userUnits = new UserDefinedUnits();

    [Browsable(false)]
    public UserDefinedUnits UserUnits
    {
      get { return _userUnits; }
      set
      {
        if (_userUnits != value)
        {
          _userUnits = value;
        }
      }
    }

    /// <summary>
    /// Observable descriptors of this action; null until AddObservable, RegisterObservables or
    /// deserialization creates it. GetObservableInfo and ClearObservables check for null, while
    /// RemoveObservable(string) expects a list.
    /// </summary>
    protected List<ObservableInfo> _list;
    /// <summary>
    /// Cache of this type's reflected property descriptors, filled on the first
    /// GetProperties(Attribute[]) call and reused afterwards.
    /// </summary>
    protected PropertyDescriptorCollection origList = null;

    protected List<LabInstrument> _instrumentList = null;
    protected Mutex _mutexObject = null;

    [Browsable(false)]
    public Mutex MutexObject
    {
      get { return _mutexObject; }
      set { _mutexObject = value; }
    }

    private PropertyGrid _grid = null;

    protected LabControl _parentProject;

    protected string _title = string.Empty;

    protected int _repeat = 1;

    /// <summary>
    /// Defaults are a duration of 10 s and a SamplingRate of 1024 usec, and any setter overwrites
    /// them.
    /// </summary>
    protected TimeObservable _duration = new TimeObservable(10.0, TimeUnits.sec);
    protected TimeObservable _samplingRate = new TimeObservable(1024.0, TimeUnits.usec);

    protected List<CustomProperty> _propertyList = new List<CustomProperty>();

    protected string _shortName = string.Empty;

    public LabAction()
    {
    }

    public virtual void ClearData()
    {
    }

    public virtual void MarkToClear()
    {
    }

    /// <summary>
    /// Reads the entries that GetObjectData writes. Title, list and units are read in one try
    /// block, so if any of them fails, all three are reset together: title empty, list null and
    /// units null, even when earlier reads succeeded. Repeat is read separately and defaults to 1
    /// when the stream has no usable value.
    /// </summary>
    protected LabAction(SerializationInfo info, StreamingContext context)
    {
      int localSerializationVersion = CommonPoolSettings.Instance.CurrentClassSerializationVersion;

      try
      {
        _title = (string)info.GetValue("actiontitle", typeof(string));
        _list = (List<ObservableInfo>)info.GetValue("observableList", typeof(List<ObservableInfo>));
        _userUnits = (UserDefinedUnits)info.GetValue("userUnits", typeof(UserDefinedUnits));
      }
      catch (Exception)
      {
        _title = string.Empty;
        _list = null;
        _userUnits = null;
      }

      try
      {
        _repeat = (int)info.GetValue("repeat", typeof(int));
      }
      catch (Exception)
      {
        _repeat = 1;
      }

      // Runs last because it needs _list already restored; it links each observable to this action
      // and sets up parsers.
      InitObservables(_list);
    }

    public virtual void PreInitObjectSelection()
    {
    }
    
    /// <summary>
    /// Initialize class so that a Parser Object is shared among all observables of type UserDefined.
    /// </summary>
    /// <param name="infoList"></param>
    private void InitObservables(List<ObservableInfo> infoList)
    {
      // A null list, such as after a failed read in the constructor, leaves nothing to link.
      if (infoList == null)
      {
        return;
      }

      foreach (ObservableInfo i in infoList)
      {
        if (i.ObservableInfoType == ObservableInfoType.UserDefined)
        {
          // The cast requires every UserDefined info to be a UserDefinedObservableInfo, or it
          // throws InvalidCastException. When GetParser returns null, each user-defined observable
          // gets its own new CParser instead of a shared one.
          UserDefinedObservableInfo info = (UserDefinedObservableInfo)i;
          // All user-defined observables share the single cached parser when one exists. Each one
          // sets Line on it in turn, so the last equation assigned stays loaded.
          info.Parser = GetParser() ?? new CParser();
          info.Parser.Line = info.StrEquation;
          info.ParentAction = this;
        }
        else
        {
          i.ParentAction = this;
        }
      }
    }
    /// <summary>
    /// The action argument is not used, and this instance is always passed up. Without a parent
    /// project nothing happens.
    /// </summary>
    protected virtual void UpdateParentControl(LabAction action)
    {
      if (_parentProject != null)
      {
        _parentProject.UpdateParentControl(this);
      }
    }

    /// <summary>
    /// Setting SelectedObject makes the grid read this object's properties through the
    /// ICustomTypeDescriptor members below. The grid is not stored in _grid here.
    /// </summary>
    public virtual void SetPropertyGrid(PropertyGrid grid)
    {
      grid.SelectedObject = this;
    }

    public virtual List<string> GetCollapsedCategoryList()
    {
      return null;
    }
    [Browsable(false)]
    public PropertyGrid Grid
    {
      get { return _grid; }
      set { _grid = value; }
    }
    /// <summary>
    /// Writes four entries whose keys must match those read by the deserialization constructor. The
    /// version entry is written only by AddVersion, which a caller must invoke separately.
    /// </summary>
    public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      info.AddValue("actiontitle", _title);
      info.AddValue("observableList", _list);
      info.AddValue("userUnits", _userUnits);
      info.AddValue("repeat", _repeat);
    }

    public virtual void AddVersion(SerializationInfo info, StreamingContext context)
    {
      info.AddValue("localSerializationVersion", LocalSerializationVersion);
    }

    /// <summary>
    /// Gets or sets the short name of this action.
    /// </summary>
    [Browsable(false)]
    [Description("The title of the current action.")]
    [Category("General")]
    public virtual string ShortName
    {
      get { return _shortName; }
      set
      {
        _shortName = value;
      }
    }

    [Description("The title of the current action.")]
    [Category("General")]
    public virtual string Title
    {
      get { return _title; }
      set
      {
        _title = value;
      }
    }

    public virtual void Prerun()
    {
    }

    /// <summary>
    /// The base returns false, and Go calls this and discards the result.
    /// </summary>
    protected virtual bool Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
    {
      return false;
    }

    /// <summary>
    /// Logic for experiment.
    ///  The method that does the actual experiment.  It should do the following three things:
    ///  1. initialize instruments
    ///  2. setup and collect observables
    ///  3. de-initialize instruments
    /// </summary>
    /// <param name="instrumentList">A List<> of all <LabInstrument> associated with this experiment.</param>
    /// <param name="parentCtl">The overall control program LabProject</param>
    /// <param name="worker">The background thread for this experiment.  Can be used to send progress</param>
    /// <param name="callback">General callback.</param>
    public virtual bool GeneralRun(List<LabInstrument> instrumentList, LabControl parentCtl,
      BackgroundWorker worker, CallBackDelegate callback )
    {
      return false;
    }

    /// <summary>
    /// This method is called after "GeneralRun"; it is mostly used to store other 
    /// observables calculcated from observables recorded in "GeneralRun."
    /// </summary>
    public virtual void AfterRun(List<LabInstrument> instrumentList, 
      LabControl parentCtl, BackgroundWorker worker)
    {
    }

    public virtual void SetupObservables()
    {
    }

    public virtual string getSettingsString()
    {
      return string.Empty;
    }

    /// <summary>
    /// Method to virtually run the experiment.  Used mostly for debugging.  This method assumes 
    /// no hardware or instruments are connected.  It then produces artificial data based solely
    /// on the settings/parameters previously entered into the program.  All observables should be
    /// recorded inside this method as close to the real implentation as possible.
    /// </summary>
    /// <param name="virtLink">ECVirtualLink</param>
    /// <param name="instrumentList">A List<> of all <LabInstruments> associated with this experiment.</param>
    /// <param name="parentCtl">The overall control program, <LabProject></param>
    /// <param name="worker">The background thread for this experiment.  Can be used to send progress</param>
    /// <returns>True if virtual running was successful, false if not.</returns>
    public virtual bool VirtualRun(ECVirtualLink virtLink, List<LabInstrument> instrumentList,
      LabControl parentCtl, BackgroundWorker worker)
    {
      return false;
    }

    public virtual TimeObservable GetTotalStepTime()
    {
      return null;
    }

    public virtual List<ObservableInfo> getObservableInfoList()
    {
      return _list;
    }

    /// <summary>
    /// Linear search by Tag that returns the first match, or null when the list is null or no tag
    /// matches.
    /// </summary>
    public ObservableInfo GetObservableInfo(string tag)
    {
      if (_list == null)
      {
        return null;
      }
      ObservableInfo info = null;
      foreach (ObservableInfo d in _list)
      {
        if (d.Tag == tag)
        {
          info = d;
          break;
        }
      }
      return info;
    }

    /// <summary>
    /// Creates the list on first use. Duplicates are skipped through List.Contains, which uses
    /// ObservableInfo's Equals.
    /// </summary>
    protected void AddObservable(ObservableInfo info)
    {
      if (_list == null)
      {
        _list = new List<ObservableInfo>();
      }
      if (!_list.Contains(info))
      {
        _list.Add(info);
      }
    }
    /// <summary>
    /// Removes only the first observable with the tag. Returning right after Remove stops the
    /// foreach from continuing over the changed list, which would throw. _list must not be null
    /// here.
    /// </summary>
    protected void RemoveObservable(string tag)
    {
      foreach (ObservableInfo d in _list)
      {
        if (d.Tag == tag)
        {
          _list.Remove(d);
          return;
        }
      }
    }
    protected bool GetObservable(string tag, ObservableInfo tInfo)
    {
      bool rv = false;

      foreach (ObservableInfo info in _list)
      {
        if (info.Tag == tag)
        {
          tInfo = (ObservableInfo)info.Clone();
          rv = true;
          break;
        }
      }
      return rv;
    }
    /// <summary>
    /// Removes by instance and, unlike the tag overload, accepts a null list.
    /// </summary>
    private void RemoveObservable(ObservableInfo info)
    {
      if (_list != null)
      {
        _list.Remove(info);
      }
    }
    protected void ClearObservables()
    {
      if (_list != null)
      {
        _list.Clear();
      }
    }

    [Browsable(false)]
    public LabControl ParentProject
    {
      get { return _parentProject; }
      set { _parentProject = value; }
    }

    [Browsable(false)]
    public List<LabInstrument> InstrumentList
    {
      get { return _instrumentList; }
      set { _instrumentList = value; }
    }

    public virtual void RegisterObservables(LabProject project)
    {
      if (_list == null)
      {
        _list = new List<ObservableInfo>();
      }
    }

    public virtual void UnregisterObservables(LabProject project)
    {
    }

    public virtual void StoreObservable(LabObservable ob1, LabObservable ob2)
    {
    }

    public virtual void StoreObservable(LabObservable ob1)
    {
    }

    protected virtual void Go(List<LabInstrument> instrumentList, LabControl parentCtl, 
      BackgroundWorker worker)
    {
      this.Run(instrumentList, parentCtl, worker);
      return;
    }

    /// <summary>
    /// Starts a new thread that calls Go on the given action, which need not be this one, and
    /// returns the started thread so the caller can Join it. The Thread is not marked IsBackground,
    /// so it keeps the process alive until Go returns.
    /// </summary>
    protected Thread StartBackgroundThread(LabAction action, List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker parentWorker)
    {
      Thread backgroundThread = new Thread(
        new ThreadStart(() =>
          {
            action.Go(instrumentList, parentCtl, parentWorker); return;
          }
        ));
      backgroundThread.Start();
      return backgroundThread;
    }

    #region data
    private CParser _parser = null;
    #endregion data


    #region ICustomTypeDescriptor Members

    public virtual String GetClassName()
    {
      return TypeDescriptor.GetClassName(this, true);
    }

    public virtual AttributeCollection GetAttributes()
    {
      return TypeDescriptor.GetAttributes(this, true);
    }

    public virtual String GetComponentName()
    {
      return TypeDescriptor.GetComponentName(this, true);
    }

    public virtual TypeConverter GetConverter()
    {
      return TypeDescriptor.GetConverter(this, true);
    }

    public virtual EventDescriptor GetDefaultEvent()
    {
      return TypeDescriptor.GetDefaultEvent(this, true);
    }

    public virtual PropertyDescriptor GetDefaultProperty()
    {
      return TypeDescriptor.GetDefaultProperty(this, true);
    }

    public virtual Object GetEditor(Type editorBaseType)
    {
      return TypeDescriptor.GetEditor(this, editorBaseType, true);
    }

    public virtual EventDescriptorCollection GetEvents(Attribute[] attributes)
    {
      return TypeDescriptor.GetEvents(this, attributes, true);
    }

    public virtual EventDescriptorCollection GetEvents()
    {
      return TypeDescriptor.GetEvents(this, true);
    }

    /// <summary>
    /// Builds the descriptors the grid shows. First comes one CustomPropertyDescriptor per
    /// _propertyList entry, in order, with the filter attributes passed on, then every reflected
    /// property wrapped in a RangePropertyDescriptor. For example, two custom and five reflected
    /// properties give seven entries, custom first. The reflected set is cached in origList on the
    /// first call, so later attribute arguments do not filter it.
    /// </summary>
    public virtual PropertyDescriptorCollection GetProperties(Attribute[] attributes)
    {
      PropertyDescriptor[] newProps = new PropertyDescriptor[this._propertyList.Count];

      for (int i = 0; i < this._propertyList.Count; i++)
      {
        CustomProperty cp = this._propertyList[i];
        newProps[i] = new CustomPropertyDescriptor(ref cp, attributes);
      }

      if (origList == null)
      {
        // The parameterless overload asks TypeDescriptor with noCustomTypeDesc set to true, so
        // this method is not entered again recursively.
        origList = GetProperties();
      }

      PropertyDescriptorCollection result =
        new PropertyDescriptorCollection(newProps);
      for (int i = 0; i < origList.Count; i++)
      {
        result.Add(new RangePropertyDescriptor(origList[i]));
      }

      return result;
    }

    public virtual PropertyDescriptorCollection GetProperties()
    {
      return TypeDescriptor.GetProperties(this, true);
    }

    /// <summary>
    /// Every descriptor acts on this instance, so the grid edits this action directly.
    /// </summary>
    public virtual Object GetPropertyOwner(PropertyDescriptor pd)
    {
      return this;
    }


    #endregion
  }
}
