/*
 * Each converter overrides only the conversion of its own link type to a string. Every other case
 * is left to ExpandableObjectConverter: other target types, a null value, or a value of another
 * class. That base converter still supplies the expandable child properties.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace BelraBex
{
    /// <summary>
    /// Property grid converters of the links: each link expands into its own settings, and its
    /// collapsed line shows where it connects.
    /// </summary>
    public class ECSerialLinkConverter : ExpandableObjectConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // The as cast gives null for any other type, which sends the call on to the base
            // converter.
            ECSerialLink link = value as ECSerialLink;
            if (destinationType == typeof(string) && link != null)
            {
                // For example, a port named COM1 at 9600 baud shows as "COM1, 9600 baud".
                return link.PortName + ", " + link.BaudRate + " baud";
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }

    public class ECTCPLinkConverter : ExpandableObjectConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            ECTCPLink link = value as ECTCPLink;
            if (destinationType == typeof(string) && link != null)
            {
                // The IP and the port are joined with a colon, with no spaces.
                return link.IP + ":" + link.Port;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }

    public class ECVirtualLinkConverter : ExpandableObjectConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            ECVirtualLink link = value as ECVirtualLink;
            if (destinationType == typeof(string) && link != null)
            {
                // The delay value is appended in its default string form.
                return "Time Delay: " + link.BTimeDelay;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
