/*
 * An int list whose sized constructor fills it with that many zeros, so those indexes can be
 * assigned at once.
 */
using System.Collections.Generic;
namespace QRCode4CS
{
    class DataCache : List<int>
    {
        public DataCache(int capacity)
        {
            for (int i = 0; i < capacity; i++)
            {
                Add(0);
            }
        }

        public DataCache()
            : base()
        {
        }

    }
}
