/*
 * Base for settings objects whose properties are shown through type descriptors. Its
 * ICustomTypeDescriptor members delegate to TypeDescriptor with noCustomTypeDesc true, which reads
 * the class's own metadata without calling back into these overrides. GetProperties with
 * attributes merges the runtime entries in _propertyList with the class's real properties. In this
 * class the serialization hooks do nothing and UpdateInstrument returns false, for subclasses to
 * override; IsModified is a plain flag.
 */
using System;using System.Collections.Generic;using System.Text;using System.ComponentModel;using System.IO;
using System.Xml.Serialization;

using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Windows.Forms;/*** 
 * Description: 
 * CSettings is a class represents a light weight data structure.
 * 
 * **/namespace BelraBex{[Serializable]public class CSettings:ICustomTypeDescriptor,ISerializable{[Browsable(false)]protected virtual int LocalSerializationVersion{get{return _localSerializationVersion_CSettings;}set{_localSerializationVersion_CSettings=value;}}[Browsable(false)]public virtual bool IsModified{get{return _isModified;}set{_isModified=value;}}private int _localSerializationVersion_CSettings=1;protected List<CustomProperty> _propertyList=new List<CustomProperty>();protected bool _isModified;public CSettings(){}protected CSettings(SerializationInfo info,StreamingContext context){}public virtual void GetObjectData(SerializationInfo info,StreamingContext context){}public virtual bool UpdateInstrument(LabInstrument instrument){return false;}public virtual string GetClassName(){return TypeDescriptor.GetClassName(this,true);}public virtual AttributeCollection GetAttributes(){return TypeDescriptor.GetAttributes(this,true);}public virtual string GetComponentName(){return TypeDescriptor.GetComponentName(this,true);}public virtual TypeConverter GetConverter(){return TypeDescriptor.GetConverter(this,true);}public virtual EventDescriptor GetDefaultEvent(){return TypeDescriptor.GetDefaultEvent(this,true);}public virtual PropertyDescriptor GetDefaultProperty(){return TypeDescriptor.GetDefaultProperty(this,true);}public virtual object GetEditor(Type editorBaseType){return TypeDescriptor.GetEditor(this,editorBaseType,true);}public virtual EventDescriptorCollection GetEvents(Attribute[] attributes){return TypeDescriptor.GetEvents(this,attributes,true);}public virtual EventDescriptorCollection GetEvents(){return TypeDescriptor.GetEvents(this,true);}protected PropertyDescriptorCollection origList=null;public virtual PropertyDescriptorCollection GetProperties(Attribute[] attributes){PropertyDescriptor[] newProps=new PropertyDescriptor[_propertyList.Count];for(int i=0;i<_propertyList.Count;i++){CustomProperty prop=_propertyList[i];newProps[i]=new CustomPropertyDescriptor(ref prop,attributes);}// gets the real properties
// The real properties are fetched once per instance through the virtual GetProperties() and
// cached, so later calls reuse them.
if(origList==null){origList=GetProperties();}
// creates property descriptor collection of this class' properties
PropertyDescriptorCollection pdc=new PropertyDescriptorCollection(newProps);
// put original props on value list
for(int i=0;i<origList.Count;i++){
// Each real property is wrapped in a RangePropertyDescriptor and appended after the custom ones,
// which are rebuilt on every call. GetPropertyOwner makes this object the owner of every
// descriptor.
pdc.Add(new RangePropertyDescriptor(origList[i]));}return pdc;}public virtual PropertyDescriptorCollection GetProperties(){return TypeDescriptor.GetProperties(this,true);}public virtual object GetPropertyOwner(PropertyDescriptor pd){return this;}}}
