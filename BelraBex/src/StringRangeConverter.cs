using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace BelraBex
{
    /// <summary>
    /// Drop-down of labels for a property that stores the index of the chosen label: the grid
    /// shows _values[index], and a chosen label is turned back into its index.
    /// </summary>
    public class StringRangeConverter : TypeConverter
    {
        protected List<string> _values = new List<string>();

        public void AddValues(string[] values)
        {
            _values.AddRange(values);
        }

        public void AddValue(string value)
        {
            _values.Add(value);
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return true;
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new StandardValuesCollection(_values);
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            int index = _values.IndexOf(value as string);
            if (index < 0)
            {
                return base.ConvertFrom(context, culture, value);
            }
            // an enum property (e.g. the feedback type) takes the member with that index
            if (context != null && context.PropertyDescriptor != null && context.PropertyDescriptor.PropertyType.IsEnum)
            {
                return Enum.ToObject(context.PropertyDescriptor.PropertyType, index);
            }
            return index;
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is int && (int)value >= 0 && (int)value < _values.Count)
            {
                return _values[(int)value];
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }

    /// <summary>
    /// Bounds of a numeric property; the property grid drops values outside them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class RangeValidationAttribute : Attribute
    {
        private double _min;
        private double _max;

        public RangeValidationAttribute(double min, double max)
        {
            _min = min;
            _max = max;
        }

        public bool IsInRange(double value)
        {
            return value >= _min && value <= _max;
        }
    }
}
