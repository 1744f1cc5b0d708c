/*
 * A CustomProperty is a name fixed at construction with a value that can be replaced.
 * CustomPropertyDescriptor wraps one instance, so every read and write the property grid makes
 * goes to that instance's Value whatever component the grid passes. The property type the grid
 * sees follows the runtime type of the current value.
 */
using System;
using System.ComponentModel;

namespace BelraBex
{
    /// <summary>
    /// A named value added at run time to the properties an object shows in the property grid.
    /// </summary>
    [Serializable]
    public class CustomProperty
    {
        private string _name;
        private object _value;

        public CustomProperty(string name, object value)
        {
            _name = name;
            _value = value;
        }

        public string Name
        {
            get { return _name; }
        }

        public object Value
        {
            get { return _value; }
            set { _value = value; }
        }
    }

    /// <summary>
    /// Shows a CustomProperty in the property grid and edits its value.
    /// </summary>
    public class CustomPropertyDescriptor : PropertyDescriptor
    {
        private CustomProperty _property;

        /// <summary>
        /// The descriptor keeps the same CustomProperty object, so edits made in the grid show up
        /// in the caller's instance.
        /// </summary>
        public CustomPropertyDescriptor(ref CustomProperty property, Attribute[] attributes)
            : base(property.Name, attributes)
        {
            _property = property;
        }

        public override Type ComponentType
        {
            get { return typeof(CustomProperty); }
        }

        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override Type PropertyType
        {
            // A null value reports object; a double value reports double, and the type changes if
            // a value of another type is set later.
            get { return _property.Value != null ? _property.Value.GetType() : typeof(object); }
        }

        public override object GetValue(object component)
        {
            return _property.Value;
        }

        public override void SetValue(object component, object value)
        {
            _property.Value = value;
            // Listeners registered through AddValueChanged hear of every edit.
            OnValueChanged(component, EventArgs.Empty);
        }

        public override bool CanResetValue(object component)
        {
            return false;
        }

        public override void ResetValue(object component)
        {
        }

        public override bool ShouldSerializeValue(object component)
        {
            // Returning false here and from CanResetValue means the grid offers no reset and never
            // treats the value as changed from a default.
            return false;
        }
    }
}
