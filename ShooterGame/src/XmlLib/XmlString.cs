using System;
using System.Globalization;
using System.Text;
using Microsoft.Xna.Framework;

namespace XmlLib
{
    /// <summary>
    /// Conversions between the strings of the game's XML files and values.
    /// </summary>
    public static class XmlString
    {
        private const string SaveKey = "Retribution";

        public static float StringToFloat(string value)
        {
            return float.Parse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Compares two strings without regard to case.
        /// </summary>
        public static int IStringCompare(string a, string b)
        {
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "r g b a", each from 0 to 1.
        /// </summary>
        public static Color ToColor(string value)
        {
            var v = ToFloats(value, 4);
            return new Color(v[0], v[1], v[2], v[3]);
        }

        public static string ToString(Color color)
        {
            var v = color.ToVector4();
            return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}", v.X, v.Y, v.Z, v.W);
        }

        /// <summary>
        /// "x y z".
        /// </summary>
        public static Vector3 ToVector3(string value)
        {
            var v = ToFloats(value, 3);
            return new Vector3(v[0], v[1], v[2]);
        }

        internal static float[] ToFloats(string value, int count)
        {
            var parts = value.Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var result = new float[count];
            for (var i = 0; i < count && i < parts.Length; i++)
                result[i] = StringToFloat(parts[i]);
            return result;
        }

        /// <summary>
        /// The save file's form of an XML text; DecryptXML gives the text back.
        /// </summary>
        public static string EncryptedXML(string xml)
        {
            return Convert.ToBase64String(Scramble(Encoding.UTF8.GetBytes(xml)));
        }

        public static string DecryptXML(string data)
        {
            return Encoding.UTF8.GetString(Scramble(Convert.FromBase64String(data)));
        }

        private static byte[] Scramble(byte[] data)
        {
            for (var i = 0; i < data.Length; i++)
                data[i] ^= (byte) (SaveKey[i % SaveKey.Length] + i);
            return data;
        }
    }
}
