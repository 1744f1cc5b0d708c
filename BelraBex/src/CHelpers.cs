/*
 * Returns the first public property name of T, or an empty string for a null obj.
 */
using System;

namespace BelraBex
{
    public class CHelpers
    {
        public static string getNameFromObject<T>(T obj)
        {
            if (obj == null)
            {
                return String.Empty;
            }

            return typeof(T).GetProperties()[0].Name;
        }
    }
}
