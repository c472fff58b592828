/*
 * Converts a value with Convert.ChangeType, and null becomes default(T), such as 0 for int.
 */
using System;

namespace Aoc
{
    public static class Unbox
    {
        public static T To<T>(object value, IFormatProvider provider)
        {
            return value == null ? default(T) : (T)Convert.ChangeType(value, typeof(T), provider);
        }
    }
}
