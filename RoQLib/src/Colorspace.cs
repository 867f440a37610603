/*
 * Converts one full-range YCbCr sample into an opaque XNA Color using the BT.601 weights.
 */
using Microsoft.Xna.Framework;

namespace RoQLib
{
    internal static class Colorspace
    {
        /// <summary>
        /// Full range BT.601 YCbCr to opaque RGB.
        /// </summary>
        public static Color yuv_to_rgb24(byte y, byte u, byte v)
        {
            // Centres both chroma values on zero, so 128 means no colour and gives pure grey.
            float cb = u - 128, cr = v - 128;

            return new Color(Clamp(y + 1.402f*cr), Clamp(y - 0.344136f*cb - 0.714136f*cr), Clamp(y + 1.772f*cb));
        }

        private static int Clamp(float value)
        {
            // Rounds to the nearest integer only inside 0..255; values outside that range are
            // pinned to the nearest end.
            return value < 0 ? 0 : value > 255 ? 255 : (int) (value + 0.5f);
        }
    }
}
