/*
 * Holds a string as QR byte-mode data and writes each character into a bit buffer.
 */
namespace QRCode4CS
{
    public struct QR8bitByte
    {
        public QRMode Mode { get; private set; }

        private string m_data { get; set; }

        public QR8bitByte(string data)
            : this()
        {
            m_data = data;
            Mode = QRMode.MODE_8BIT_BYTE;
        }

        public int Length
        {
            get { return m_data.Length; }
        }

        public void Write(QRBitBuffer buffer)
        {
            for (int i = 0; i < m_data.Length; i++)
            {
                // Each char goes in as 8 bits, high bit first; any bits above the lowest 8 are
                // dropped.
                buffer.Put(m_data[i], 8);
            }
        }
    }
}
