using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;

namespace ShooterGame
{
    /// <summary>
    /// This is a short helper class to parse Enums.
    /// </summary>
    public static class EnumUtil
    {
        /// <summary>
        /// This will take the given Enum type and parse its values
        /// into a List.
        /// </summary>
        /// <typeparam name="T">Must be an Enum type.</typeparam>
        /// <returns>A List of items contained in the Enum type</returns>
        public static List<T> GetValues<T>()
        {
            return new List<T>(
           typeof(T).GetFields(BindingFlags.Static | BindingFlags.Public)
                    .Select(x => (T)x.GetValue(null)));
        }
    }
}
