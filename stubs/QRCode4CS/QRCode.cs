// Stand-in for the missing core of the QRCode4CS library (QRCode, Options, QRMath, Error): the QR matrix is made by the
// NuGet package QRCoder; QRMath keeps the Galois field arithmetic that the library's QRPolynomial calls.
using System;
using QRCoder;

namespace QRCode4CS
{
    public class Error : Exception
    {
    }

    public class Options
    {
        public Options(string text)
        {
            Text = text;
            TypeNumber = -1;
            CorrectLevel = QRErrorCorrectLevel.M;
        }

        public string Text { get; set; }

        /// <summary>The QR version (size) to use, 1 to 40.</summary>
        public int TypeNumber { get; set; }

        public QRErrorCorrectLevel CorrectLevel { get; set; }
    }

    public class QRCode
    {
        private readonly Options options;
        private QRCodeData data;
        private int quietZone;

        public QRCode(Options options)
        {
            this.options = options;
        }

        /// <summary>Encodes the text; throws when it is too long for the chosen version.</summary>
        public void Make()
        {
            QRCodeGenerator.ECCLevel level;
            switch (options.CorrectLevel)
            {
                case QRErrorCorrectLevel.L: level = QRCodeGenerator.ECCLevel.L; break;
                case QRErrorCorrectLevel.Q: level = QRCodeGenerator.ECCLevel.Q; break;
                case QRErrorCorrectLevel.H: level = QRCodeGenerator.ECCLevel.H; break;
                default: level = QRCodeGenerator.ECCLevel.M; break;
            }
            using (var generator = new QRCodeGenerator())
                data = generator.CreateQrCode(options.Text, level, false, false, QRCodeGenerator.EciMode.Default, options.TypeNumber);
            quietZone = (data.ModuleMatrix.Count - GetModuleCount())/2;
        }

        public int GetModuleCount()
        {
            return data.Version*4 + 17;
        }

        public bool IsDark(int row, int col)
        {
            return data.ModuleMatrix[row + quietZone][col + quietZone];
        }
    }

    /// <summary>Exponents and logarithms in GF(256) with the QR polynomial x^8+x^4+x^3+x^2+1.</summary>
    public static class QRMath
    {
        private static readonly int[] expTable = new int[256];
        private static readonly int[] logTable = new int[256];

        static QRMath()
        {
            var value = 1;
            for (var i = 0; i < 255; i++)
            {
                expTable[i] = value;
                logTable[value] = i;
                value <<= 1;
                if (value > 255) value ^= 0x11d;
            }
            expTable[255] = expTable[0];
        }

        public static int GLog(int n)
        {
            if (n < 1) throw new Error();
            return logTable[n];
        }

        public static int GExp(int n)
        {
            n %= 255;
            return expTable[n < 0 ? n + 255 : n];
        }
    }
}
