using Microsoft.Xna.Framework;

namespace RoQLib
{
    /// <summary>
    /// The pixels of one decoded frame, row by row.
    /// </summary>
    internal class RoQFrame
    {
        public Color[] data;

        public RoQFrame(int width, int height)
        {
            data = new Color[width*height];
            Reset();
        }

        /// <summary>
        /// Clears the frame to opaque black.
        /// </summary>
        public void Reset()
        {
            for (var i = 0; i < data.Length; i++)
                data[i] = Color.Black;
        }
    }

    /// <summary>
    /// A 2x2 codebook entry: its four pixels.
    /// </summary>
    internal class roq_cell
    {
        public Color c11, c21, c12, c22;
    }

    /// <summary>
    /// A 4x4 codebook entry: four indices into the 2x2 codebook.
    /// </summary>
    internal class roq_qcell
    {
        public byte[] idx = new byte[4];
    }
}
