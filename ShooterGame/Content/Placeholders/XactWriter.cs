/*
 * Builds placeholder XACT files from a plain-text cue list. Write reads the list into ordered
 * categories and cues, then writes the global settings, wave bank and sound bank in turn. These
 * files share one index space: cue i uses sound i, which plays wave i of the single wave bank. The
 * sound bank finds that wave bank through the WaveBankName written into both files.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Placeholders
{
    /// <summary>
    /// Writes XACT global settings, a wave bank and a sound bank: every cue plays its own short silent wave.
    /// </summary>
    internal static class XactWriter
    {
        private const string WaveBankName = "Wave Bank";
        private const byte ZeroDecibels = 180;
        private const int SampleRate = 22050;

        /// <summary>
        /// The cues come one a line, as "Category Name"; the categories are those the cues name, in their order.
        /// </summary>
        public static void Write(string cueList, string folder, string settingsFile, string waveBankFile, string soundBankFile)
        {
            var categories = new List<string>();
            var cues = new List<KeyValuePair<string, int>>();
            foreach (var line in File.ReadAllLines(cueList))
            {
                // Splits on single spaces, so a line with doubled spaces or a third word does not
                // give exactly two parts and is skipped along with blank lines.
                var parts = line.Trim().Split(' ');
                if (parts.Length != 2 || parts[0].StartsWith("#")) continue;
                if (!categories.Contains(parts[0])) categories.Add(parts[0]);
                // Each cue keeps its name and the index of its category in first-seen order.
                // Repeated cue names are kept as separate cues.
                cues.Add(new KeyValuePair<string, int>(parts[1], categories.IndexOf(parts[0])));
            }

            Directory.CreateDirectory(folder);
            WriteSettings(Path.Combine(folder, settingsFile), categories);
            WriteWaveBank(Path.Combine(folder, waveBankFile), cues.Count);
            WriteSoundBank(Path.Combine(folder, soundBankFile), cues);
        }

        private static void WriteSettings(string file, List<string> categories)
        {
            using (var w = new BinaryWriter(File.Create(file)))
            {
                // Counts the fixed header written below: 4 + 6 + 8 + 1 + 14 bytes of short fields
                // and 44 bytes of offsets.
                const int headerSize = 77;
                w.Write(Encoding.ASCII.GetBytes("XGSF"));
                w.Write((ushort) 45);
                w.Write((ushort) 42);
                w.Write((ushort) 0);
                w.Write(0L);
                w.Write((byte) 1);
                w.Write((ushort) categories.Count);
                w.Write((ushort) 0); // variables
                w.Write((ushort) 0);
                w.Write((ushort) 0);
                w.Write((ushort) 0); // curves
                w.Write((ushort) 0); // DSP presets
                w.Write((ushort) 0); // DSP parameters
                var categoriesOffset = headerSize;
                var namesOffset = categoriesOffset + 9*categories.Count;
                w.Write(categoriesOffset);
                w.Write(namesOffset); // variables: none
                w.Write(0);
                w.Write(0);
                w.Write(0);
                w.Write(0);
                w.Write(namesOffset);
                w.Write(namesOffset);
                w.Write(0);
                w.Write(0);
                w.Write(0);

                foreach (var category in categories)
                {
                    w.Write((byte) 255); // no instance limit
                    w.Write((ushort) 0);
                    w.Write((ushort) 0);
                    w.Write((byte) 0);
                    w.Write((ushort) 0);
                    w.Write(ZeroDecibels);
                    w.Write((byte) 2); // public
                }
                // Names are NUL-terminated ASCII strings in the same order as the category
                // entries, so a category's index also selects its name.
                foreach (var category in categories)
                {
                    w.Write(Encoding.ASCII.GetBytes(category));
                    w.Write((byte) 0);
                }
            }
        }

        private static void WriteWaveBank(string file, int count)
        {
            // A tenth of a second of 16 bit mono silence for each cue
            const int waveLength = SampleRate/10*2;
            // The signature, two version fields and five segments, each an offset and a length,
            // make 52 bytes.
            const int headerSize = 4 + 4 + 4 + 5*8;
            // Flags, entry count, the 64-byte name, entry size, a zero field and the alignment of
            // 4 make 84 bytes.
            const int dataSize = 4 + 4 + 64 + 4 + 4 + 4;
            const int entrySize = 24;
            using (var w = new BinaryWriter(File.Create(file)))
            {
                w.Write(Encoding.ASCII.GetBytes("WBND"));
                w.Write(46);
                w.Write(44);
                var entriesOffset = headerSize + dataSize;
                // Entries start at 136. With 3 cues the waves start at 136 + 72 = 208 and take
                // 3*4410 = 13230 bytes.
                var wavesOffset = entriesOffset + entrySize*count;
                w.Write(headerSize);
                w.Write(dataSize);
                w.Write(entriesOffset);
                w.Write(entrySize*count);
                w.Write(0);
                w.Write(0);
                w.Write(0);
                w.Write(0);
                w.Write(wavesOffset);
                w.Write(waveLength*count);

                w.Write(0); // in memory
                w.Write(count);
                var name = new byte[64];
                Encoding.ASCII.GetBytes(WaveBankName).CopyTo(name, 0);
                w.Write(name);
                w.Write(entrySize);
                w.Write(0);
                w.Write(4);

                // PCM, one channel, the rate, two bytes a sample
                const int format = 0 | (1 << 2) | (SampleRate << 5) | (2 << 23);
                // Each 24-byte entry points wave i at waveLength*i inside the wave segment, so the
                // waves lie end to end.
                for (var i = 0; i < count; i++)
                {
                    w.Write(0);
                    w.Write(format);
                    w.Write(waveLength*i);
                    w.Write(waveLength);
                    w.Write(0);
                    w.Write(0);
                }
                // Zero bytes are silence for signed 16-bit PCM.
                w.Write(new byte[waveLength*count]);
            }
        }

        private static void WriteSoundBank(string file, List<KeyValuePair<string, int>> cues)
        {
            // Counts the fixed header written below: 4 + 6 + 8 + 1 + 8 + 1 + 6 bytes of fields and
            // 40 bytes of offsets.
            const int headerSize = 74;
            const int soundSize = 12;
            // Cue names are gathered first because their total length fixes every offset after
            // them.
            var names = new MemoryStream();
            foreach (var cue in cues)
            {
                var bytes = Encoding.ASCII.GetBytes(cue.Key);
                names.Write(bytes, 0, bytes.Length);
                names.WriteByte(0);
            }

            using (var w = new BinaryWriter(File.Create(file)))
            {
                var waveBanksOffset = headerSize;
                var namesOffset = waveBanksOffset + 64;
                var cuesOffset = namesOffset + (int) names.Length;
                // For example, the cues Fire and Title give 5 + 6 = 11 name bytes. The names start
                // at 138, the cues at 149, the sounds at 159, and sound 1 at 171.
                var soundsOffset = cuesOffset + 5*cues.Count;

                w.Write(Encoding.ASCII.GetBytes("SDBK"));
                w.Write((ushort) 46);
                w.Write((ushort) 43);
                w.Write((ushort) 0);
                w.Write(0L);
                w.Write((byte) 1);
                w.Write((ushort) cues.Count); // simple cues
                w.Write((ushort) 0); // complex cues
                w.Write((ushort) 0);
                w.Write((ushort) 0);
                w.Write((byte) 1); // wave banks
                w.Write((ushort) cues.Count); // sounds
                w.Write((ushort) names.Length);
                w.Write((ushort) 0);
                w.Write(cuesOffset);
                w.Write(0);
                w.Write(namesOffset);
                w.Write(0);
                w.Write(0);
                w.Write(0);
                w.Write(waveBanksOffset);
                w.Write(0);
                w.Write(0);
                w.Write(0);

                var name = new byte[64];
                Encoding.ASCII.GetBytes(WaveBankName).CopyTo(name, 0);
                w.Write(name);
                w.Write(names.ToArray());
                for (var i = 0; i < cues.Count; i++)
                {
                    // Each simple cue is a flag byte and the absolute offset of its sound, 5 bytes
                    // a cue, which is what soundsOffset allows for.
                    w.Write((byte) 0);
                    w.Write(soundsOffset + soundSize*i);
                }
                for (var i = 0; i < cues.Count; i++)
                {
                    w.Write((byte) 0); // one wave, no curves, no reverb
                    // The sound takes the category index from the cue list, which matches the
                    // category order in the settings file.
                    w.Write((ushort) cues[i].Value);
                    w.Write(ZeroDecibels);
                    w.Write((short) 0);
                    w.Write((byte) 0);
                    // The length fields of each sound add up to soundSize, 12 bytes, so sound i
                    // starts at soundsOffset + 12*i.
                    w.Write((ushort) soundSize);
                    // The track plays wave i from wave bank 0, the only bank listed.
                    w.Write((ushort) i);
                    w.Write((byte) 0);
                }
            }
        }
    }
}
