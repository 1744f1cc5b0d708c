/*
 * Describes one observable channel: its tag, kind, units, axis and storage types, active state,
 * description, and display and export flags. It also holds runtime links to a current observable,
 * a time stamp, an index and a parent action. The descriptive fields can be copied through Clone
 * and saved and restored through ISerializable, where GetObjectData and the protected constructor
 * must agree on the same ten keys. The processing hooks are empty here and return null or 0, so
 * they only do work in subclasses. IEquatable equality goes by ShortName and hashing goes by the
 * tag, which match in this class because ShortName returns the tag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace BelraBex
{
    [Serializable()]
    public class ObservableInfo : ISerializable, IEquatable<ObservableInfo>, ICloneable
    {
        /// <summary>
        /// Buffer reused by GetUnitList; it is created once on first use and refilled on every
        /// later call.
        /// </summary>
        protected List<LabUnits>  _unitList;
        protected LabObservable _Observable;
        protected TimeObservable _TimeStamp;
        protected int _index;
        public LabObservable Observable
        {
            get { return _Observable; }
            set { _Observable = value; }
        }

        public TimeObservable TimeStamp
        {
            get { return _TimeStamp; }
            set { _TimeStamp = value; }
        }

        public int Index
        {
            get { return _index; }
            set { _index = value; }
        }

        private LabAction parentAction;
        public LabAction ParentAction
        {
            get { return parentAction; }
            set { parentAction = value; }
        }

        private ObservableInfoType _ObservableInfoType;
        private LabUnits _units;
        private string _tag;
        private ObservableType _type;
        private int _id;
        private AxisType _aType;
        private System.Type _storageType;
        private ObservableState _activeState;

        /// <summary>
        /// Full constructor used by Clone; Id, Index, TimeStamp, Observable and ParentAction are not
        /// set here and start at their defaults.
        /// </summary>
        public ObservableInfo(ObservableState activeState, string tag, ObservableType type, LabUnits units, System.Type storageType, AxisType aType, ObservableInfoType obsInfoType, string description = "", bool bVisible = true, bool bExport = true)
        {
            _activeState = activeState;
            _storageType = storageType;
            _aType = aType;
            _type = type;
            _tag = tag;
            _units = units;
            _description = description;
            _bExport = bExport;
            _bVisible = bVisible;
            _ObservableInfoType = obsInfoType;
        }
        /// <summary>
        /// Initializers run before any constructor body, so the three-argument and parameterless
        /// constructors yield a visible, exported info with an empty description, while the full
        /// and deserializing constructors overwrite all three.
        /// </summary>
        private bool _bVisible = true;
        private bool _bExport = true;
        private string _description = string.Empty;

        /// <summary>
        /// The base hooks do nothing: Processing, PostProcessing, MakeBlobList and UpdateObservable
        /// return null and Value returns 0, so callers get null back unless a subclass overrides
        /// them.
        /// </summary>
        public virtual void Preprocessing(LabAction action)
        {

        }

        public virtual LabObservable Processing(LabAction action,LabDataPoint point)
        {
            return null;
        }

        public virtual double Value(LabDataPoint point)
        {
            return 0.0;
        }
        public virtual System.Collections.Generic.List<LabDataBlob> PostProcessing(LabAction action)
        {

            return null;  
        }

        public ObservableInfoType ObservableInfoType { get => _ObservableInfoType; set => _ObservableInfoType = value; }
        /// <summary>
        /// Clears and refills the same _unitList from Units.getSize and getUnit, so every call
        /// returns the same list object and a list obtained earlier changes with it; for a Units of
        /// size 3 the list ends up holding getUnit(0), getUnit(1) and getUnit(2) in that order.
        /// </summary>
        public System.Collections.Generic.List<LabUnits> GetUnitList()
        {
            if (_unitList == null) { _unitList = new List<LabUnits>(); }
            _unitList.Clear();
            for (int i = 0; i < this.Units.getSize(); i++)
            {
                LabUnits op = this.Units.getUnit(i);
                _unitList.Add(op);
            }
            return _unitList;
        }

        /// <summary>
        /// Sets only tag, kind and units; active state, storage type, axis type and info type keep
        /// their default values.
        /// </summary>
        public ObservableInfo(string tag, ObservableType type, LabUnits units) {
            _tag = tag;
            _type = type;
            _units = units;
        }
        public ObservableInfo() { }

        /// <summary>
        /// Reads every key written by GetObjectData; a stream missing any key makes GetValue throw,
        /// so keys must match exactly. Id and Index are not restored.
        /// </summary>
        protected ObservableInfo(SerializationInfo info, StreamingContext context) {

            _tag = (string)info.GetValue("tag", typeof(string));
            _type = (ObservableType)info.GetValue("type", typeof(ObservableType));
            _units = (LabUnits)info.GetValue("units", typeof(LabUnits));
            _activeState = (ObservableState)info.GetValue("activeState", typeof(ObservableState));
            _storageType = (System.Type)info.GetValue("storageType", typeof(System.Type));
            _aType = (AxisType)info.GetValue("aType", typeof(AxisType));
            _description = (string)info.GetValue("description", typeof(string));
            _bExport = (bool)info.GetValue("bExport", typeof(bool));
            _bVisible = (bool)info.GetValue("bVisible", typeof(bool));
            _ObservableInfoType = (ObservableInfoType)info.GetValue("ObservableInfoType",typeof(ObservableInfoType));

        }

        /// <summary>
        /// Writes ten keys that the protected constructor reads back by name; Observable, TimeStamp
        /// and ParentAction are not written, so they are null after deserialization. An override
        /// must call this base version, or the constructor's GetValue calls will throw on the
        /// missing keys.
        /// </summary>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context) {
            info.AddValue("tag", _tag);
            info.AddValue("type", _type);
            info.AddValue("units", _units);
            info.AddValue("activeState", _activeState);
            info.AddValue("storageType", _storageType);
            info.AddValue("aType", _aType);
            info.AddValue("description", _description);
            info.AddValue("bExport", _bExport);
            info.AddValue("bVisible", _bVisible);
            info.AddValue("ObservableInfoType", _ObservableInfoType);
          
        }

        public virtual System.Collections.Generic.List<LabDataBlob> MakeBlobList()
        {
            return null;
        }
        public virtual LabObservable UpdateObservable(LabDataPoint point) {
            return null;
        }

        /// <summary>
        /// Shallow copy: the same Units instance is shared, and Id, Index, TimeStamp, Observable and
        /// ParentAction are not carried over.
        /// </summary>
        public object Clone()
        {
            return new ObservableInfo(this.ActiveState, this.Tag, this.Type, this.Units, this.StorageType,this.AType,this.ObservableInfoType,this.Description,this.BVisible,this.BExport);
        }

        public bool BVisible { get => _bVisible; set => _bVisible = value; }
        public bool BExport { get => _bExport; set => _bExport = value; }

        /// <summary>
        /// Uses string.CompareTo, a culture-sensitive comparison, against ShortName, which a
        /// subclass may override to return something other than the tag.
        /// </summary>
        public virtual bool Equals(ObservableInfo info) {
            return info.ShortName.CompareTo(this.ShortName) == 0;
        }

        public override int GetHashCode() {
            return GetHashFromString(this._tag);
        }

        /// <summary>
        /// Sums the character codes and keeps the remainder modulo 20, so only hashes 0 to 19
        /// occur; e.g. "E" is 69, giving 9, and "CE" is 67 + 69 = 136, giving 16.
        /// </summary>
        private int GetHashFromString(string str) {
            int size = 20;
            int i;
            int k = 0;
            for (i = 0; i < str.Length; i++) {
                k += (int)str[i];
            }
            return k%size;
        }
        

        public string Description
        {
            get
            {
                return _description;;
            }
            set
            {
                _description = value;
            }
        }
        public LabUnits Units
        {
            get
            {
                return _units;
            }
            set
            {
                _units = value;
            }
        }

        // the same state as ActiveState, read under this name by the steps
        public ObservableState ObsState
        {
            get
            {
                return _activeState;
            }
            set
            {
                _activeState = value;
            }
        }

        public Type StorageType
        {
            get
            {
                return _storageType;
            }
            set
            {
                _storageType = value;
            }
        }

        public ObservableState ActiveState
        {
            get
            {
                return _activeState;
            }
            set
            {
                _activeState = value;
            }
        }

        public AxisType AType
        {
            get
            {
                return _aType;
            }
            set
            {
                _aType = value;
            }
        }

        public int Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        public ObservableType Type
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
            }
        }

        public string Tag
        {
            get
            {
                return _tag;
            }
            set
            {
                _tag = value;
            }
        }

        public virtual string ShortName {
            get {
                return _tag;
            }
        }
        /// <summary>
        /// Time observables show only the type name; any other kind shows the type followed by the
        /// tag in parentheses, e.g. Numeric with tag E gives "Numeric (E)".
        /// </summary>
        public virtual string LongName {
            get {
                if (ObservableType.Time==this._type) return _type.ToString();
                else return _type.ToString()+" ("+ _tag+")"; ;
            }
        }

    }
}
