/*
 * Packs bits most-significant-first into a list holding one byte per int, adding an element each
 * time a new group of eight starts, and reads single bits back by index.
 */
using System;
using System.Collections.Generic;

namespace QRCode4CS
{
    public class QRBitBuffer
    {
        internal List<int> m_buffer = new List<int>();
        private int m_length;

        public bool Get(int index)
        {
            var bufIndex = Convert.ToInt32(Math.Floor(index/8f));
            // Bit index 10 reads element 1 shifted right by 7 - 2 = 5, which is its third bit from
            // the top.
            return ((Convert.ToUInt32(m_buffer[bufIndex]) >> (7 - index%8)) & 1) == 1;
        }

        public void Put(int num, int length)
        {
            for (int i = 0; i < length; i++)
            {
                PutBit(((Convert.ToUInt32(num) >> (length - i - 1)) & 1) == 1);
            }
        }

        public int GetLengthInBits()
        {
            return m_length;
        }

        public void PutBit(bool bit)
        {
            int bufIndex = (int) Math.Floor((m_length / 8f));
            if (m_buffer.Count <= bufIndex)
                m_buffer.Add(0);

            if (bit)
                m_buffer[bufIndex] |= (int) (Convert.ToUInt32(0x80) >> (m_length%8));

            m_length++;
        }
    }
}
