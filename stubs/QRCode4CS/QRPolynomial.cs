/*
 * Polynomial arithmetic on QRMath log and exponent tables, with XOR as addition. The constructor
 * strips leading zero coefficients and pads shift zeros; Multiply convolves coefficients, and Mod
 * reduces recursively by the divisor.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace QRCode4CS
{
    struct QRPolynomial
    {
        private int[] m_num;

        public QRPolynomial(DataCache num, int shift)
        { this = new QRPolynomial();

            if (num == null)
            {
                throw new Error();
            }

            int offset = 0;

            while (offset < num.Count && num[offset] == 0)
            {
                offset++;
            }

            m_num = new int[num.Count - offset + shift];
            
            for (int i = 0; i < num.Count - offset; i++)
            {
                m_num[i] = num[i + offset];
            }
        }

        public int Get(int index)
        {
            return m_num[index];
        }

        public int GetLength()
        {
            return m_num.Length;
        }

        public QRPolynomial Multiply(QRPolynomial e)
        {
            DataCache num = new DataCache(GetLength() + e.GetLength() - 1);

            for (int i = 0; i < GetLength(); i++)
            {
                for (int j = 0; j < e.GetLength(); j++)
                {
                    num[i + j] ^= QRMath.GExp(QRMath.GLog(Get(i)) + QRMath.GLog(e.Get(j)));
                }
            }

            return new QRPolynomial(num, 0);
        }

        public QRPolynomial Mod(QRPolynomial e)
        {
            if (Convert.ToInt64(GetLength()) - Convert.ToInt64(e.GetLength()) < 0)
            {
                return this;
            }

            int ratio = QRMath.GLog(Get(0)) - QRMath.GLog(e.Get(0));

            DataCache num = new DataCache(GetLength());

            for (int i = 0; i < GetLength(); i++)
            {
                num[i] = Get(i);
            }

            for (int i = 0; i < e.GetLength(); i++)
            {
                num[i] ^= QRMath.GExp(QRMath.GLog(e.Get(i)) + ratio);
            }

            // recursive call
            return new QRPolynomial(num, 0).Mod(e);
        }
    }
}
