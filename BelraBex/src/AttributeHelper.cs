/*
 * Changes PropertyGrid-related metadata at run time and moves around grid categories. SetReadOnly
 * and SetBrowsable look up a property's descriptor by the object's type. They take its
 * ReadOnlyAttribute or BrowsableAttribute instance and overwrite that attribute's private field by
 * reflection. GetName reads a property name, and ExpandGroup opens a named top-level category.
 */
using System;
using System.Linq;
using System.Reflection;
using System.ComponentModel;

using System.Windows.Forms;

namespace BelraBex
{
    public class AttributeHelper
    {
        public static void SetReadOnly(object parent, string ParameterName, bool bRead)
        {
            
            // The descriptor is looked up by parent's type, not by the instance; an unknown
            // ParameterName makes the indexer return null, and the next dereference throws.
            ReadOnlyAttribute attr=  (ReadOnlyAttribute) TypeDescriptor.GetProperties(parent.GetType())[ParameterName].Attributes[typeof(ReadOnlyAttribute)];
            // Fails with a null reference if the property has no ReadOnlyAttribute or the private
            // field name differs on the running framework.
            // Mono keeps the value in the auto-property's backing field instead.
            FieldInfo field = attr.GetType().GetField("isReadOnly", BindingFlags.NonPublic | BindingFlags.Instance)
                ?? attr.GetType().GetField("<IsReadOnly>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
            field.SetValue(attr, bRead);
            

        }

        public static void SetBrowsable(object parent,string ParameterName, bool bBrowsable)
        {
            BrowsableAttribute attr = (BrowsableAttribute)TypeDescriptor.GetProperties(parent.GetType())
                [ParameterName].Attributes[typeof(BrowsableAttribute)];

            FieldInfo field = attr.GetType().GetField("browsable", BindingFlags.NonPublic | BindingFlags.Instance)
                ?? attr.GetType().GetField("<Browsable>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
            // Unlike SetReadOnly, a missing field is reported with an explicit exception instead
            // of a null reference.
            if (field == null)
            {
                throw new Exception("browsable attribute is not defined!");
                
            }
            field.SetValue(attr, bBrowsable);
        }
        /// <summary>
        /// Returns the name of the first element of typeof(T).GetProperties(), or an empty string
        /// when T has no public properties; the value of item is never read.
        /// </summary>
        public static string GetName<T>(T item) where T:struct
        {
            PropertyInfo[] props = typeof(T).GetProperties();

            if (props.Count() == 0)
            {
                return String.Empty;
            }
            return props[0].Name;
        }
        public static void ExpandGroup(PropertyGrid propertyGrid, string groupName)
        {
            GridItem item = propertyGrid.SelectedGridItem;

            // Climbs to the root item so the search covers top-level categories; the grid must
            // have a selected item to start from.
            while (item.Parent != null)
            {
                item = item.Parent;
            }

            if (item != null)
            {
                foreach (GridItem child in item.GridItems)
                {
                    if (child.GridItemType == GridItemType.Category
                        && child.Label == groupName)
                    {
                        child.Expanded = true;
                        break;
                    }
                }
            }
        }
    }
}
