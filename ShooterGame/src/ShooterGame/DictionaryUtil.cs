/*
 * Picks dictionary keys by position or at random: GetRandomKey draws an index from GameUtil.RANDOM
 * and GetKeyByIndex walks the keys to it, and GetRandomValue then looks that key up.
 */
using System;   
using System.Linq;
using System.Collections.Generic;

namespace ShooterGame
{
    /// <summary>
    /// Dictionary extension helper
    /// </summary>
    public static class DictionaryUtil<KeyT, ValueT>
    {     
        public static KeyT GetKeyByIndex(Dictionary<KeyT, ValueT> dict, int index)
        { 
            // Keys are counted in enumeration order, so index 2 returns the third key; a null
            // dictionary or an out-of-range index gives default(KeyT).
            if (index >= 0 && dict != null && index < dict.Keys.Count)
            {
                foreach (KeyT key in dict.Keys)
                    if (index-- <= 0) return key;
            }
            return default(KeyT);
        }

        public static KeyT GetRandomKey(Dictionary<KeyT, ValueT> dict)
        {
            if (dict != null && dict.Keys.Count > 0)
            {
                int index = GameUtil.RANDOM.Next(0, dict.Keys.Count);
                return GetKeyByIndex(dict, index);
            }
            return default(KeyT);
        }

        public static ValueT GetRandomValue(Dictionary<KeyT, ValueT> dict)
        { 
            return dict[GetRandomKey(dict)];
        }
    }
}
