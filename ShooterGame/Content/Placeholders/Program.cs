using System;
using System.IO;

namespace Placeholders
{
    /// <summary>
    /// Placeholders CONTENT_DIR OUTPUT_DIR: the effects of CONTENT_DIR/Shaders/*.xml and the audio banks of
    /// CONTENT_DIR/Audio/Cues.txt, written into OUTPUT_DIR as the game loads them.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var content = args[0];
            var output = args[1];
            foreach (var description in Directory.GetFiles(Path.Combine(content, "Shaders"), "*.xml"))
                EffectWriter.Write(description, Path.Combine(output, "Shaders", Path.GetFileNameWithoutExtension(description) + ".xnb"));

            XactWriter.Write(Path.Combine(content, "Audio", "Cues.txt"), Path.Combine(output, "Audio"), "ttog.xgs", "Wave Bank.xwb", "Sound Bank.xsb");
            return 0;
        }
    }
}
